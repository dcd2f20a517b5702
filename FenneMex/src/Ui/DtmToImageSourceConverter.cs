/*
 * Turns the first binding value, which may be a live document, an extended document or a single
 * area of either kind, into a bitmap drawn with the color table from the second value, or with a
 * default table when that value is not one. Whole documents are drawn using AreaOverviewSize,
 * while a single area is drawn using its own width. Both buffers are kept between calls and handed
 * to every renderer.
 */
using FenneMex.Dtm;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace FenneMex.Ui
{
    [ValueConversion(typeof(DocumentLive), typeof(BitmapSource))]
    [ValueConversion(typeof(Area), typeof(BitmapSource))]
    public class DtmToImageSourceConverter : IMultiValueConverter
    {
        public int AreaOverviewSize { get; set; } = 1;

        /// <summary>
        /// Passed by reference to each renderer, so whatever array a renderer leaves here is used
        /// again on the next conversion.
        /// </summary>
        private byte[] _PixelBuffer = null;
        private DtmEx.MatrixBuffer _MatrixBuffer = null;

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Each input is tried against four types in turn; the first match decides which
            // renderer draws it.
            var dtmExArea = values[0] as DtmEx.Area;
            // Index 1 is read before any type test, so values needs at least two entries even when
            // the first matches nothing.
            var colorTable = values[1] as ColorTable ?? ColorTable.CreateDefault();

            var dtmDocument = values[0] as DocumentLive;
            if (dtmDocument != null)
                return Area.ToWriteableBitmap(ref _PixelBuffer, dtmDocument.Areas, AreaOverviewSize, colorTable);

            var dtmArea = values[0] as Area;
            if (dtmArea != null)
                return Area.ToWriteableBitmap(ref _PixelBuffer, new[] { dtmArea }, dtmArea.Width, colorTable);


            var dtmExDocument = values[0] as DtmEx.Document;
            // The matrix buffer is created lazily and then reused across conversions, like the
            // pixel buffer.
            if (_MatrixBuffer == null)
                _MatrixBuffer = new DtmEx.MatrixBuffer();
            if (dtmExDocument != null)
                return DtmEx.Area.ToWriteableBitmap(ref _PixelBuffer, _MatrixBuffer, dtmExDocument.Areas, AreaOverviewSize, colorTable);
            if (dtmExArea != null)
                return DtmEx.Area.ToWriteableBitmap(ref _PixelBuffer, _MatrixBuffer, new[] { dtmExArea }, dtmExArea.Width, colorTable);

            // Any other input, including null, yields no image.
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("DtmToImageSourceConverter.ConvertBack");
        }
    }
}
