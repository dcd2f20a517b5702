/*
 * Loads a DTM file for live use: it opens the file for shared read/write access, scans every
 * top-level section once, then builds the area list from that scan. The first pass records the
 * `rtta` settings section and any special-info list. The second pass pairs each area section with
 * a special-info entry by position and grows `IndexBounds` to cover every area. `Grid` and
 * `AreaSize` are taken from the settings section before the second pass, because each area's
 * drawing rectangle is sized with `AreaSize`. The file handle stays open until `Dispose`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenneMex.Ui;
using System.Windows;
using System.Collections.ObjectModel;
namespace FenneMex.Dtm
{
    public class DocumentLive : PropertyChangedNotifier, IDisposable
    {
        /// <summary>
        /// Held open for the object's lifetime; `Dispose` sets it to null.
        /// </summary>
        private FileStream _File;
        private readonly DtmReader _Reader;
        private readonly List<Section> _Sections;
        private readonly string _FileMagic;
        /// <summary>
        /// Builds a square `AreaSize` cells wide at the area's grid origin, so it depends on
        /// `AreaSize` already being set.
        /// </summary>
        private Int32Rect DrawingRectangleOfArea(Area a) => new Int32Rect(a.Xgrid, a.Ygrid, AreaSize, AreaSize);



        /* C Original : Area * areas; */
        private System.Collections.ObjectModel.ObservableCollection<Area> _Areas;
        public System.Collections.ObjectModel.ObservableCollection<Area> Areas
        {
            get => _Areas;
            set => SetPropertyAndNotifyIfNeeded(ref _Areas, value, nameof(Areas));
        }

        private double _Grid;
        public double Grid
        {
            get => _Grid;
            private set => SetPropertyAndNotifyIfNeeded(ref _Grid, value, nameof(Grid));
        }

        private int _AreaSize;
        public int AreaSize
        {
            get => _AreaSize;
            private set => SetPropertyAndNotifyIfNeeded(ref _AreaSize, value, nameof(AreaSize));
        }
        /// <summary>
        /// Starts empty; the constructor replaces it with the first area's rectangle and then
        /// widens it for each later area.
        /// </summary>
        private Int32Rect _IndexBounds = Int32Rect.Empty;
        public Int32Rect IndexBounds
        {
            get => _IndexBounds;
            set => SetPropertyAndNotifyIfNeeded(ref _IndexBounds, value, nameof(IndexBounds));
        }

        public DocumentLive(string filename)
        {
            // The share flags let other handles read, write or delete the file while this one
            // keeps it open for read/write.
            _File = new FileStream(
                 filename,
                FileMode.Open,
                    FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            _Reader = new DtmReader(_File, DtmReader.Options.NONE);

            List<AreaInfo> areaInfos = null;
            Section infoSection = null;
            var areas = new ObservableCollection<Area>();
            // Opened with `Options.NONE`, so disposing this reader at the end of the block leaves
            // `_File` open for the rest of the object's life.
            using (var rdr = new DtmReader(_File, DtmReader.Options.NONE))
            {
                // The header is a zero-terminated ASCII string; `ReadStringAsciiZ` throws if no
                // terminator appears within 100 bytes.
                _FileMagic = rdr.ReadStringAsciiZ(100);

                _Sections = new List<Section>();
                while (rdr.Position < rdr.Length)
                {
                    var s = rdr.ReadSection(DtmReader.ReadOptions.LAZY);
                    // `ReadSection` returns null when no header bytes could be read, which ends
                    // the scan.
                    if (s == null) break;
                    _Sections.Add(s);
                    switch (s.Header.Name)
                    {
                        case Document.SECTIONNAME_rtta:
                            infoSection = s;
                            break;
                        case Document.SECTIONNAME_SPECIALINFO:
                            if (s.SpecialInfos != null)
                            {
                                // A later special-info section with data replaces an earlier one,
                                // so after this pass the last non-null list wins.
                                areaInfos = s.SpecialInfos;
                            }
                            break;
                    }
                }
            }
            // Without the settings section there is no grid or area size, so the file is closed
            // before throwing to avoid leaking the handle.
            if (infoSection == null)
            {
                _File.Dispose();
                throw new ApplicationException($"No settings section (rtta) in the DTM file {filename}");
            }
            Grid = infoSection.ChildByName(Document.SECTIONNAME_zisc).Floats[0];
            AreaSize = infoSection.ChildByName(Document.SECTIONNAME_zisa).Int32s[0];

            foreach (var s in _Sections)
            {
                switch (s.Header.Name)
                {
                    case Document.SECTIONNAME_AREA:
                        AreaInfo specialInfo = null;
                        // Areas are matched to special-info entries by order: the n-th area
                        // section gets entry n. Areas beyond the end of the list, or all areas
                        // when there is no list, get null.
                        if (areaInfos != null && areas.Count < areaInfos.Count)
                        {
                            specialInfo = areaInfos[areas.Count];
                        }
                        var area = new Area(s, specialInfo, AreaSize, Grid);
                        var areaRect = DrawingRectangleOfArea(area);
                        // This writes the field directly, so no change notification is raised for
                        // each area during construction.
                        _IndexBounds = areas.Count == 0 ? areaRect : _IndexBounds.Union(areaRect);
                        areas.Add(area);
                        break;
                    case Document.SECTIONNAME_SPECIALINFO:
                        if (s.SpecialInfos != null)
                        {
                            areaInfos = s.SpecialInfos;
                        }
                        break;
                }
            }
            // Assigned once through the property, after the collection is complete.
            Areas = areas;
        }
        /// <summary>
        /// The field is cleared before disposing, so a second call finds null and does nothing.
        /// </summary>
        public void Dispose()
        {
            var f = _File;
            _File = null;
            f?.Dispose();
        }
    }
}
