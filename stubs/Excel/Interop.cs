// Stand-in for Excel's COM interop (My.Excel9.Interop). There is no Excel and no COM here: the
// workbook file (.xls or .xlsx) is read through ExcelDataReader when it is opened, and only the
// members that the program calls are offered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExcelDataReader;

namespace My.Excel9.Interop
{
    public class ApplicationClass
    {
        private readonly Workbooks _oWorkbooks = new Workbooks();

        public Workbooks Workbooks { get { return _oWorkbooks; } }
    }

    public class Workbooks
    {
        /// <summary>
        /// Reads every sheet of the file; the arguments after the path are Excel's options and are
        /// ignored.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter,
            object Editable, object Notify, object Converter, object AddToMru)
        {
            Sheets oSheets = new Sheets();
            using (FileStream oStream = File.Open(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IExcelDataReader oReader = ExcelReaderFactory.CreateReader(oStream))
            {
                do
                {
                    Worksheet oSheet = new Worksheet();
                    while (oReader.Read())
                    {
                        object[] aRow = new object[oReader.FieldCount];
                        for (int i = 0; i < aRow.Length; i++)
                            aRow[i] = oReader.GetValue(i);
                        // Depth is the row's 0-based index in the sheet.
                        oSheet.Rows[oReader.Depth] = aRow;
                    }
                    oSheets.Add(oSheet);
                } while (oReader.NextResult());
            }
            return new Workbook(oSheets);
        }
    }

    public class Workbook
    {
        private readonly Sheets _oSheets;

        internal Workbook(Sheets oSheets)
        {
            _oSheets = oSheets;
        }

        public Sheets Sheets { get { return _oSheets; } }

        /// <summary>
        /// The file was read whole by Open, so there is nothing left to release or save.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
        }
    }

    public class Sheets : List<Worksheet>
    {
        /// <summary>
        /// 1-based, as in Excel.
        /// </summary>
        public object get_Item(object Index)
        {
            return this[Convert.ToInt32(Index) - 1];
        }
    }

    public class Worksheet
    {
        /// <summary>
        /// Rows read from the file, by their 0-based index.
        /// </summary>
        internal readonly Dictionary<int, object[]> Rows = new Dictionary<int, object[]>();

        /// <summary>
        /// Cell1 is a cell such as "F2" or a block such as "A9:BZ9"; Cell2 is not used.
        /// </summary>
        public Range get_Range(object Cell1, object Cell2)
        {
            string[] aCorners = Convert.ToString(Cell1).Split(':');
            int iFirstRow, iFirstColumn, iLastRow, iLastColumn;
            parseCell(aCorners[0], out iFirstRow, out iFirstColumn);
            parseCell(aCorners[aCorners.Length - 1], out iLastRow, out iLastColumn);
            return new Range(this, iFirstRow, iFirstColumn, iLastRow, iLastColumn);
        }

        /// <summary>
        /// The value of a cell, by 1-based row and column, or null when the cell is empty.
        /// </summary>
        internal object getValue(int iRow, int iColumn)
        {
            object[] aRow;
            if (!Rows.TryGetValue(iRow - 1, out aRow) || iColumn > aRow.Length) return null;
            return aRow[iColumn - 1];
        }

        private static void parseCell(string sCell, out int iRow, out int iColumn)
        {
            iColumn = 0;
            int i = 0;
            for (; i < sCell.Length && char.IsLetter(sCell[i]); i++)
                iColumn = iColumn * 26 + (char.ToUpperInvariant(sCell[i]) - 'A' + 1);
            iRow = int.Parse(sCell.Substring(i), CultureInfo.InvariantCulture);
        }
    }

    public class Range
    {
        private readonly Worksheet _oSheet;
        private readonly int _iFirstRow, _iFirstColumn, _iLastRow, _iLastColumn;

        internal Range(Worksheet oSheet, int iFirstRow, int iFirstColumn, int iLastRow, int iLastColumn)
        {
            _oSheet = oSheet;
            _iFirstRow = iFirstRow;
            _iFirstColumn = iFirstColumn;
            _iLastRow = iLastRow;
            _iLastColumn = iLastColumn;
        }

        /// <summary>
        /// The text that Excel shows in the (first) cell: a string as it is, a date as dd/MM/yyyy,
        /// a number as its plain text, "" for an empty cell.
        /// </summary>
        public object Text
        {
            get
            {
                object oValue = _oSheet.getValue(_iFirstRow, _iFirstColumn);
                if (oValue == null) return "";
                if (oValue is DateTime) return ((DateTime)oValue).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                if (oValue is IFormattable) return ((IFormattable)oValue).ToString(null, CultureInfo.InvariantCulture);
                return oValue.ToString();
            }
        }

        /// <summary>
        /// The range's cells, each as a one-cell Range, row by row and left to right.
        /// </summary>
        public List<Range> Cells
        {
            get
            {
                List<Range> oCells = new List<Range>();
                for (int iRow = _iFirstRow; iRow <= _iLastRow; iRow++)
                    for (int iColumn = _iFirstColumn; iColumn <= _iLastColumn; iColumn++)
                        oCells.Add(new Range(_oSheet, iRow, iColumn, iRow, iColumn));
                return oCells;
            }
        }
    }
}
