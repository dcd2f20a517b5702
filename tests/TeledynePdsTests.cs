/*
 * Draws shapes on a white 100 by 80 bitmap and checks FindArrow's result for a triangle and for a
 * square.
 */
using System.Drawing;
using FenneMex.TeledynePDS;
using Xunit;

namespace Tests
{
    public class TeledynePdsTests
    {
        static Bitmap Blank()
        {
            var bitmap = new Bitmap(100, 80);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
            return bitmap;
        }

        [Fact]
        public void FindArrowGivesTheCentreOfATriangleAndMinusOneWithout()
        {
            using (var bitmap = Blank())
            {
                // A right-pointing arrow 19 pixels long and 19 high at (40..58, 30..48).
                for (var k = 0; k < 19; k++)
                    for (var y = 30 + (k + 1) / 2; y <= 48 - k / 2; y++)
                        bitmap.SetPixel(40 + k, y, Color.Black);
                Assert.Equal(new Point(49, 39), ScreenshotProcessor.FindArrow(bitmap));
            }
            using (var bitmap = Blank())
            {
                using (var g = Graphics.FromImage(bitmap)) g.FillRectangle(Brushes.Black, 40, 30, 16, 16);
                Assert.Equal(new Point(-1, -1), ScreenshotProcessor.FindArrow(bitmap));
            }
        }
    }
}
