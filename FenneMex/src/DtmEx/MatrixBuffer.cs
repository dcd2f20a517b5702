/*
 * Holds one area's LAVd values in memory as a square array of doubles stored row by row. Load
 * fills it from an Area, and the indexer reads or writes single points. IsDirty turns on at any
 * indexed write and off at Load; nothing here writes values back to the file.
 */
using System;

namespace FenneMex.DtmEx
{
    /// <summary>
    /// An in-memory buffer of the contents of a LAV/d section buffer.
    /// </summary>
    public class MatrixBuffer
    {
        private double[] _Values;
        public bool IsDirty { get; private set; }

        private int _Width;
        public int Width
        {
            get { return _Width; }
        }

        public MatrixBuffer(int width) { _Values = new double[width * width]; _Width = width; }
        public MatrixBuffer() { _Values = null; _Width = 0; }

        private int IndexOf(int x, int y) { return y * _Width + x; }

        public double this[System.Drawing.Point point]
        {
            get
            {
                // Both coordinates must lie in [0, Width), so a width-0 buffer rejects every
                // point.
                if (0 > point.Y || point.Y >= _Width)
                    throw new ArgumentOutOfRangeException(nameof(point.Y), point.Y, $"Expected range [0 ... {_Width})");
                if (0 > point.X || point.X >= _Width)
                    throw new ArgumentOutOfRangeException(nameof(point.X), point.X, $"Expected range [0 ... {_Width})");
                int i = IndexOf(point.X, point.Y);
                return _Values[i];
            }
            set
            {
                if (0 > point.Y || point.Y >= _Width)
                    throw new ArgumentOutOfRangeException(nameof(point.Y), point.Y, $"Expected range [0 ... {_Width})");
                if (0 > point.X || point.X >= _Width)
                    throw new ArgumentOutOfRangeException(nameof(point.X), point.X, $"Expected range [0 ... {_Width})");
                int i = IndexOf(point.X, point.Y);
                _Values[i] = value;
                IsDirty = true;
            }
        }
        public void Load(Area a)
        {
            // A null area fills the existing storage with NaN and keeps the width; a buffer that
            // never held values is left untouched.
            if (a == null)
            {
                if (_Values != null)
                {
                    for (int i = 0; i < _Values.Length; i++)
                    {
                        _Values[i] = Document.Double_NaN;
                    }
                }
            }
            else
            {
                int n = a.Width * a.Width;
                // The array is reused when big enough, so it may be longer than Width²; only the
                // first n values are filled and indexed.
                if (_Values == null || _Values.Length < n) _Values = new double[n];
                _Width = a.Width;
                a.GetContent(SectionName.LAVd, _Values, 0, n);
            }
            IsDirty = false;
        }
    }
}
