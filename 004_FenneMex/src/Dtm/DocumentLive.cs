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
        private FileStream _File;
        private readonly DtmReader _Reader;
        private readonly List<Section> _Sections;
        private readonly string _FileMagic;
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
        private Int32Rect _IndexBounds = Int32Rect.Empty;
        public Int32Rect IndexBounds
        {
            get => _IndexBounds;
            set => SetPropertyAndNotifyIfNeeded(ref _IndexBounds, value, nameof(IndexBounds));
        }

        public DocumentLive(string filename)
        {
            FileMode filemode = FileMode.Open;

            _File = new FileStream(
                 filename,
                filemode,
                    FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            _Reader = new DtmReader(_File, DtmReader.Options.NONE);

            List<AreaInfo> context_specialInfos = null;
            Section infoSection = null;
            var localList = new ObservableCollection<Area>();
            using (var rdr = new DtmReader(_File, DtmReader.Options.NONE))
            {
                _FileMagic = rdr.ReadStringAsciiZ(100);

                _Sections = new List<Section>();
                while (rdr.Position < rdr.Length)
                {
                    var s = rdr.ReadSection(DtmReader.ReadOptions.LAZY);
                    if (s == null) break;
                    _Sections.Add(s);
                    switch (s.Header.Name)
                    {
                        case "rtta":
                            infoSection = s;
                            break;
                        case "d3ni":
                            if (s.SpecialInfos != null)
                            {
                                context_specialInfos = s.SpecialInfos;
                            }
                            break;
                    }
                }
            }
            if (infoSection == null)
            {
                _File.Dispose();
                throw new ApplicationException($"No settings section (rtta) in the DTM file {filename}");
            }
            Grid = infoSection.ChildByName("zisc").Floats[0];
            AreaSize = infoSection.ChildByName("zisa").Int32s[0];

            foreach (var s in _Sections)
            {
                switch (s.Header.Name)
                {
                    case "aera":
                        AreaInfo specialInfo = null;
                        if (context_specialInfos != null && localList.Count < context_specialInfos.Count)
                        {
                            specialInfo = context_specialInfos[localList.Count];
                        }
                        var nwarea = new Area(s, specialInfo, AreaSize, Grid);
                        var areaRect = DrawingRectangleOfArea(nwarea);
                        _IndexBounds = localList.Count == 0 ? areaRect : _IndexBounds.Union(areaRect);
                        localList.Add(nwarea);
                        break;
                    case "d3ni":
                        if (s.SpecialInfos != null)
                        {
                            context_specialInfos = s.SpecialInfos;
                        }
                        break;
                }
            }
            Areas = localList;
        }
        public void Dispose()
        {
            var f = _File;
            _File = null;
            f?.Dispose();
        }
    }
}
