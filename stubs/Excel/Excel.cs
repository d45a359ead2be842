// Stand-in for the Excel COM interop (Microsoft.Office.Interop.Excel): Excel is a host program that
// the program drives over COM, and its interop assembly is not served by any registry here. Only
// the members that the program calls are here; workbooks are really read and written through
// ClosedXML. Excel shows a workbook once the application is made visible; here making it visible
// saves every workbook still open through it to its file instead.
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        private bool visible;

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                if (value)
                    foreach (Workbook book in Workbooks.Opened.ToArray())
                        book.Save();
            }
        }

        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit() { }
    }

    public class Workbooks
    {
        internal readonly List<Workbook> Opened = new List<Workbook>();

        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
            object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
            object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            Workbook book = new Workbook(Filename, this);
            Opened.Add(book);
            return book;
        }
    }

    public class Workbook
    {
        private readonly string path;
        private readonly XLWorkbook book;
        private readonly Workbooks owner;

        internal Workbook(string path, Workbooks owner)
        {
            this.path = path;
            this.owner = owner;
            // Read from a copy in memory: the templates end in .em3r/.em3rp, not .xlsx, and the
            // file is written again on Save.
            book = new XLWorkbook(new MemoryStream(File.ReadAllBytes(path)));
        }

        public Sheets Worksheets => new Sheets(book);

        public void Save()
        {
            // Saved through a fresh stream each time and only then written, so every save writes
            // the whole workbook and a failed save leaves the file as it was.
            MemoryStream stream = new MemoryStream();
            book.SaveAs(stream);
            File.WriteAllBytes(path, stream.ToArray());
        }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (SaveChanges is bool save && save)
                Save();
            owner.Opened.Remove(this);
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
