// Stand-in for Excel's interop assembly (Excel is a Windows program; the package is not served).
// Only what ExcelManagementUnit calls: one sheet's cells kept in memory, read and written as tab-separated text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlRangeValueDataType
    {
        xlRangeValueDefault = 10
    }

    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();
        public _Worksheet ActiveSheet => Workbooks.Active?.Sheets[1];

        /// <summary>
        /// This does nothing, where Excel's Quit closes the application.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        internal Workbook Active { get; private set; }

        /// <summary>
        /// The file is read as plain text, one row per line with cells split on tabs. Every cell is
        /// kept as a string, where Excel gives numeric cells as double.
        /// </summary>
        public Workbook Open(string path)
        {
            Workbook workbook = Add();
            string[] lines = File.ReadAllLines(path);
            for (int row = 0; row < lines.Length; row++)
            {
                string[] cells = lines[row].Split('\t');
                for (int col = 0; col < cells.Length; col++)
                {
                    workbook.Sheets[1].Cells[row + 1, col + 1] = cells[col];
                }
            }
            return workbook;
        }

        public Workbook Add()
        {
            return Active = new Workbook();
        }
    }

    public class Workbook
    {
        public Dictionary<int, _Worksheet> Sheets { get; } = new Dictionary<int, _Worksheet> { { 1, new _Worksheet() } };

        public void Close()
        {
        }
    }

    public class _Worksheet
    {
        internal readonly Dictionary<(int Row, int Column), object> _Cells = new Dictionary<(int Row, int Column), object>();

        internal int RowCount => _Cells.Keys.Select(k => k.Row).DefaultIfEmpty().Max();
        internal int ColumnCount => _Cells.Keys.Select(k => k.Column).DefaultIfEmpty().Max();

        public Range Cells => new Range(this, 0);
        public Range UsedRange => new Range(this, 0);

        /// <summary>
        /// This writes tab-separated text whatever the extension, with empty cells as empty fields,
        /// where Excel saves in its workbook format by default.
        /// </summary>
        public void SaveAs(string path)
        {
            File.WriteAllLines(path, Enumerable.Range(1, RowCount).Select(row =>
                string.Join("\t", Enumerable.Range(1, ColumnCount).Select(col => Cells[row, col]))));
        }
    }

    public class Range
    {
        private readonly _Worksheet _Sheet;

        internal Range(_Worksheet sheet, int count)
        {
            _Sheet = sheet;
            Count = count;
        }

        public int Count { get; }
        public Range Rows => new Range(_Sheet, _Sheet.RowCount);
        public Range Columns => new Range(_Sheet, _Sheet.ColumnCount);

        public object this[int row, int column]
        {
            get => _Sheet._Cells.TryGetValue((row, column), out object value) ? value : null;
            set => _Sheet._Cells[(row, column)] = value;
        }

        // a 1-based array of the used cells, as Excel hands it out
        public object get_Value(XlRangeValueDataType type)
        {
            var values = (object[,])Array.CreateInstance(typeof(object), new[] { _Sheet.RowCount, _Sheet.ColumnCount }, new[] { 1, 1 });
            foreach (var cell in _Sheet._Cells)
            {
                values[cell.Key.Row, cell.Key.Column] = cell.Value;
            }
            return values;
        }
    }
}
