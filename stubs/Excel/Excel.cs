// Stand-in for the Excel COM interop (Microsoft.Office.Interop.Excel): Excel is a host program that
// the program drives over COM, and its interop assembly is not served by any registry here. Only
// the members that the program calls are here; workbooks are really read and written through
// ClosedXML. Where Excel is installed, its real interop assembly takes this project's place.
using System;
using System.IO;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public bool Visible { get; set; }

        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
            object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
            object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            return new Workbook(Filename);
        }
    }

    public class Workbook
    {
        private readonly string path;
        private readonly XLWorkbook book;

        internal Workbook(string path)
        {
            this.path = path;
            // Read from a copy in memory: the templates end in .em3r/.em3rp, not .xlsx, and the
            // file is written again on Save.
            book = new XLWorkbook(new MemoryStream(File.ReadAllBytes(path)));
        }

        public Sheets Worksheets => new Sheets(book);

        public void Save()
        {
            using (FileStream stream = File.Create(path))
                book.SaveAs(stream);
        }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (SaveChanges is bool save && save)
                Save();
            book.Dispose();
        }
    }

    public class Sheets
    {
        private readonly XLWorkbook book;

        internal Sheets(XLWorkbook book) { this.book = book; }

        public dynamic this[object index] => new Worksheet(book.Worksheet(Convert.ToInt32(index)));
    }

    public class Worksheet
    {
        private readonly IXLWorksheet sheet;

        internal Worksheet(IXLWorksheet sheet) { this.sheet = sheet; }

        public Range Cells => new Range(sheet, null);
    }

    public class Range
    {
        private readonly IXLWorksheet sheet;
        private readonly IXLCell cell;

        internal Range(IXLWorksheet sheet, IXLCell cell)
        {
            this.sheet = sheet;
            this.cell = cell;
        }

        public dynamic this[object row, object column] => new Range(sheet, sheet.Cell(Convert.ToInt32(row), Convert.ToInt32(column)));

        public int Row => cell.Address.RowNumber;

        public int Column => cell.Address.ColumnNumber;

        public object NumberFormat
        {
            get { return cell.Style.NumberFormat.Format; }
            set { cell.Style.NumberFormat.Format = Convert.ToString(value); }
        }

        public dynamic Text => cell.GetFormattedString();

        public dynamic Value2
        {
            get
            {
                XLCellValue v = cell.Value;
                switch (v.Type)
                {
                    case XLDataType.Blank: return null;
                    case XLDataType.Boolean: return v.GetBoolean();
                    case XLDataType.Number: return v.GetNumber();
                    case XLDataType.DateTime: return v.GetDateTime().ToOADate();
                    case XLDataType.TimeSpan: return v.GetTimeSpan().TotalDays;
                    default: return v.ToString();
                }
            }
            set { cell.Value = XLCellValue.FromObject(value); }
        }

        public dynamic Value
        {
            get { return Value2; }
            set { Value2 = value; }
        }

        public void set_Value(object RangeValueDataType, object value)
        {
            Value2 = value;
        }
    }
}
