using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FenneMex.Ui
{
    public class AutoGrid : Grid
    {
        public int Columns { get; set; }

        public bool AutoSizeLastRow { get; set; }

        public bool AutoSizeLastColumn { get; set; }

        public AutoGrid()
        {
            this.LayoutUpdated += AutoGrid_LayoutUpdated;
        }

        /// <summary>
        /// Advances by inc columns; any overflow past Columns wraps to column 0 of the next row,
        /// discarding the remainder.
        /// </summary>
        private void _IncrementPosition(ref int row, ref int col, int inc)
        {
            col += inc;
            if (col >= Columns)
            {
                ++row;
                col = 0;
            }
        }

        /// <summary>
        /// Runs on every layout pass; row and column definitions are only ever added, never
        /// removed.
        /// </summary>
        private void AutoGrid_LayoutUpdated(object sender, EventArgs e)
        {
            int maxRow = 0;
            int maxCol = 0;
            foreach (FrameworkElement c in this.Children.OfType<FrameworkElement>())
            {
                maxCol = Math.Max(Grid.GetColumn(c), maxCol);
                maxRow = Math.Max(Grid.GetRow(c), maxRow);
            }

            // Auto-placement runs only while no child has an explicit row or column; after the
            // first placement, later passes see positions set and keep them.
            if (Columns != 0 && maxCol == 0 && maxRow == 0)
            {
                // place each child
                int col = 0;
                int row = 0;
                var occupied = new List<KeyValuePair<int, int>>();
                foreach (FrameworkElement c in this.Children.OfType<FrameworkElement>())
                {
                    // Skips cells claimed by an earlier child's row span.
                    while (occupied.Contains(new KeyValuePair<int, int>(row, col)))
                        _IncrementPosition(ref row, ref col, 1);

                    // found a free position
                    Grid.SetColumn(c, col);
                    Grid.SetRow(c, row);

                    // mark rows as occupied
                    var rowSpan = c.GetValue(Grid.RowSpanProperty);
                    if (rowSpan != null)
                    {
                        int rs = (int)rowSpan;
                        // Cells below the first row of the span are reserved across the column
                        // span; the first row is handled by the advance below.
                        for (int i = 1; i < rs; ++i)
                            for (int j = 0; j < Grid.GetColumnSpan(c); ++j)
                                occupied.Add(new KeyValuePair<int, int>(row + i, col + j));
                    }

                    // proceed to next position
                    var colSpan = c.GetValue(Grid.ColumnSpanProperty);
                    _IncrementPosition(ref row, ref col, colSpan == null || (int)colSpan <= 0 ? 1 : (int)colSpan);
                }
                // After placement a partly filled last row counts as used; a filled row leaves row
                // pointing at a next row, which counts only when a row span reaches it.
                maxCol = Columns - 1;
                maxRow = col == 0 && row > 0 && !occupied.Any(o => o.Key == row) ? row - 1 : row;
            }

            // add col defs
            for (int i = this.ColumnDefinitions.Count; i <= maxCol; ++i)
                this.ColumnDefinitions.Add(new ColumnDefinition() { Width = i == maxCol && AutoSizeLastColumn ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

            // add row defs
            for (int i = this.RowDefinitions.Count; i <= maxRow; ++i)
                this.RowDefinitions.Add(new RowDefinition() { Height = i == maxRow && AutoSizeLastRow ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        }
    }
}
