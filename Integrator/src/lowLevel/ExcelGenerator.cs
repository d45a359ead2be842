/*
 * Fills an Excel workbook through Office Interop with values taken from a dictionary of elements
 * keyed by integer id. AnalyzeExcelTemplate must run first: it opens the workbook in a hidden
 * Excel instance. In the placeholder mode it also scans worksheet 1 for "$<id>" cells and keeps
 * them in cellsToWrite. SetElementsExport then supplies the elements, and StartExport either
 * exports once and calls EndExport, or starts timers that export repeatedly until
 * FreezeNumberToExport exports have run. EndExport shows Excel, saves and raises done, while
 * Dispose saves and closes a workbook that was never shown.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;

namespace Integrator.lowLevel
{
    public class ExcelGenerator : IDisposable
    {
        /// <summary>
        /// Number of exports that reached the end of ExportDataToExcell without an exception, in
        /// either mode; the periodic tick compares it with FreezeNumberToExport.
        /// </summary>
        public int countUpload { get { return _countUpload; } }
        private int _countUpload;

        /// <summary>
        /// Пусть до шаблона
        /// </summary>
        public string TemplatePath { get; }
        /// <summary>
        /// Путь сохранения эксель шаблона 
        /// </summary>
        public string SaveTo { get; }
        /// <summary>
        /// True when the constructor got a positive period; that period becomes the interval, in
        /// milliseconds, of timerPeriodical.
        /// </summary>
        public bool IsPeriodical { get; }
        /// <summary>
        /// After _countUpload ==  FreezeNumberToExport -> export freezed
        /// </summary>
        public int FreezeNumberToExport { get; }

        /// <summary>
        /// Raised by EndExport after the workbook is saved and Excel is made visible.
        /// </summary>
        public event EventHandler done;
        /// <summary>
        /// Raised after every periodic export, once the placeholder cells have moved one row down.
        /// </summary>
        public event EventHandler freezeExported;

        /// <summary>
        /// Target cells: filled by ProceedExcelSheet with every "$&lt;id&gt;" cell found
        /// (duplicates of an id included), then replaced each periodic tick by the cells one row
        /// below.
        /// </summary>
        List<Microsoft.Office.Interop.Excel.Range> cellsToWrite = new List<Microsoft.Office.Interop.Excel.Range>();

        private string _templatePath = "";
        private string _saveTo = "";

        private Microsoft.Office.Interop.Excel.Application excelApp;
        private Microsoft.Office.Interop.Excel.Workbook excelBook;
        private Microsoft.Office.Interop.Excel.Worksheet excelSheet;

        /// <summary>
        /// Limit used by AnalyzeExcelTemplate for both consecutive empty cells in a row and
        /// consecutive fully empty rows.
        /// </summary>
        private const int MAX_EMPTY_ROWS = 15;

        // Periodical
        private Timer timerPeriodicalSave;
        /// <summary>
        /// timerPeriodical drives each periodic export; timerPeriodicalSave only sets canSave every
        /// 60 seconds, so the actual Save happens inside the next export.
        /// </summary>
        protected Timer timerPeriodical;

        protected Dictionary<int, Element> elements;
        /// <summary>
        /// Set by the 60-second timer and cleared after ExportDataToExcell saves the workbook.
        /// </summary>
        private bool canSave = false;
        private bool isCompleteExport = false;

        /// <summary>
        /// Конструктор генератора excel 
        /// </summary>
        /// <param name="templatePath"> - путь к шаблону</param>
        /// <param name="saveToPath"> - путь для сохранения результатов заполнения данных оборудования</param>
        /// <param name="isCompleteExport"> - exportován pouze jeden frame. nebo vsechny framy pocinaje 5 texty a conec v posledni dostupne pozici</param>
        /// <param name="period"> - период обновления информации в эксель шаблоне</param>
        /// <param name="freezeCount"> - количество выгрузок, после которого экспорт завершается</param>
        public ExcelGenerator(string templatePath, string saveToPath, bool isCompleteExport, int period = 0, int freezeCount = int.MaxValue)
        {
            // Any period of zero or less gives a single export, and no timers are created, so
            // EndExport and Dispose reach them only through null checks.
            IsPeriodical = period > 0;
            FreezeNumberToExport = freezeCount;

            SaveTo = saveToPath;
            TemplatePath = templatePath;
            this.isCompleteExport = isCompleteExport;

            if (IsPeriodical)
            {
                timerPeriodicalSave = new Timer(60000);
                timerPeriodicalSave.Elapsed += timerPeriodicalSave_Elapsed;
                timerPeriodicalSave.Enabled = false;

                timerPeriodical = new Timer(period);
                timerPeriodical.Enabled = false;
                timerPeriodical.Elapsed += timerPeriodical_Elapsed;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread at each interval. With freezeCount 3, the third tick raises
        /// _countUpload to 3 and EndExport stops both timers; the default int.MaxValue keeps
        /// ticking until EndExport is called from outside.
        /// </summary>
        private void timerPeriodical_Elapsed(object sender, ElapsedEventArgs e)
        {
            ExportDataToExcell(elements);
            if (_countUpload == FreezeNumberToExport)
            {
                EndExport();
            }
        }

        /// <summary>
        /// Performs one export. Periodic mode copies each placeholder one row down, fills the
        /// current cells and moves the targets down. The other mode fills once, either as
        /// name/value columns or as placeholders, and ends the export.
        /// </summary>
        private void ExportDataToExcell(Dictionary<int, Element> elements)
        {
            try
            {
                // Timer ticks can overlap, so the Excel instance serves as the lock that keeps
                // exports one at a time.
                lock (excelApp)
                {
                    if (IsPeriodical)
                    {
                        List<Microsoft.Office.Interop.Excel.Range> newTargets = new List<Microsoft.Office.Interop.Excel.Range>();
                        foreach (Microsoft.Office.Interop.Excel.Range range in cellsToWrite)
                        {
                            // Each tick the template cells are duplicated below, so the filled
                            // rows stay behind as a growing log and the "$<id>" text moves down
                            // one row.
                            Microsoft.Office.Interop.Excel.Range cellBelow = excelSheet.Cells[range.Row + 1, range.Column];
                            // Text format keeps the copied placeholder, such as "$12", a string,
                            // so parseReg can read it again on the next tick.
                            cellBelow.NumberFormat = "@";// Text
                            cellBelow.Value = range.Text.ToString();
                            newTargets.Add(cellBelow);
                        }
                        // Fills the cells still holding the placeholders, before the target list
                        // is switched to the copies below.
                        fillCells(elements);
                        cellsToWrite = newTargets;
                        freezeExported?.Invoke(this, null);
                    }
                    else
                    {
                        if (isCompleteExport)
                        {
                            fillCellsForCompleteExport(elements);
                        }
                        else
                        {
                            fillCells(elements);
                        }
                        EndExport();
                    }

                    // The workbook is saved at most once per 60-second window, on the first export
                    // after the save timer fires.
                    if (canSave)
                    {
                        excelBook.Save();
                        canSave = false;
                    }

                    _countUpload++;
                }
            }
            catch (Exception ex)
            {
                // After logging, the workbook is saved so the cells written before the failure are
                // kept.
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message + ": " + ex.Source + " " + ex.StackTrace);
                excelBook.Save();
            }

        }

        /// <summary>
        /// Each complete export takes a new pair of columns. The search starts at column 2 because
        /// of the pre-increment: if columns 2 and 3 of row 1 are filled, the pair becomes columns 4
        /// and 5.
        /// </summary>
        private void fillCellsForCompleteExport(Dictionary<int, Element> elements)
        {
            int timeStampColumn = 1;

            // search for first free column in the first row
            while (excelSheet.Cells[1, ++timeStampColumn].Value2 != null)
                ;

            WriteContainerElementDataToExcel(1, timeStampColumn, elements);

            // An apostrophe goes into row 1 of the column after the value column, which the next
            // call's free-column search tests.
            excelSheet.Cells[1, timeStampColumn + 2].Value2 = "'";
        }

        /// <summary>
        /// Writes one row per value, caption in columnToWrite and value in the column to its right,
        /// starting at rowNum, and returns the first row not written. Graph elements produce no
        /// row.
        /// </summary>
        private int WriteContainerElementDataToExcel(int rowNum, int columnToWrite, Dictionary<int, Element> elements)
        {
            foreach (var data in elements)
            {
                Microsoft.Office.Interop.Excel.Range nameCell = excelSheet.Cells[rowNum, columnToWrite];
                Microsoft.Office.Interop.Excel.Range valueCell = excelSheet.Cells[rowNum, columnToWrite + 1];
                if (!(data.Value is Graph))
                {
                    if (data.Value is Table<s_registr> table)
                    {
                        // Number of values covered by the first register. For example, i_quantity
                        // 8 with 2 registers per value gives 4. With a single register, the two
                        // columns of a frame share it, so 4 values give 2 frames.
                        int countRowInFrame = table.po_registr[0].i_quantity / table.po_registr[0].getCountRegsForValue();

                        if (table.po_registr.Length == 1)
                        {
                            countRowInFrame /= 2;
                        }

                        // l runs up to countRowInFrame, so countRowInFrame frames are written. h
                        // starts at 0 and steps by 2, so the single-register offsets are 0/1, 2/3
                        // and so on.
                        for (int l = 0, h = 0; l < countRowInFrame;
                             l++)
                        {
                            // Each frame writes table.count rows, one per column name, all in the
                            // same two Excel columns.
                            for (int k = 0; k < table.count; k++)
                            {
                                valueCell = excelSheet.Cells[rowNum, columnToWrite + 1];
                                nameCell = excelSheet.Cells[rowNum, columnToWrite];
                                // With several registers, column k reads register k at offset l.
                                // With one register, column 1 reads offset h+1 and every other
                                // column reads offset h, so frame 1 (h = 2) reads values 2 and 3.
                                s_registr valueReg = table.po_registr.Length > 1 ? table.po_registr[k] : table.po_registr[0];
                                int rowOffset = l;
                                if (table.po_registr.Length > 1)
                                {
                                    rowOffset = l;
                                }
                                else if (k == 1)
                                {
                                    rowOffset = h + 1;
                                }
                                else
                                {
                                    rowOffset = h + 0;
                                }

                                // Works on a copy covering exactly one value, so the table's own
                                // register keeps its start and quantity.
                                valueReg = s_registr.Copy(valueReg);
                                valueReg.i_quantity = valueReg.getCountRegsForValue();
                                // Each value is read from a one-register copy whose start is moved
                                // by rowOffset register widths, and the shared register definition is
                                // left unchanged.
                                valueReg.i_start += (ushort)(valueReg.i_quantity * rowOffset);

                                // updateHandler reads the single register and its result is stored
                                // as a double.
                                valueCell.Value2 = (double)table.updateHandler(new s_registr[] { valueReg });
                                // The caption is the column name followed by the frame index, e.g.
                                // a column "P" in frame 2 gives "P2".
                                nameCell.Value2 = table.colNames[k] + l;

                                rowNum++;
                            }

                            h += 2;
                        }
                    }
                    else if (data.Value is SimpleElement<s_registr> simpleElement)
                    {
                        nameCell.Value2 = simpleElement.ps_caption;
                        valueCell.Value2 = simpleElement.getVisualComponentContent();

                        rowNum++;
                    }
                    else
                    {
                        // Elements that are neither tables nor simple elements get only their
                        // caption, with an apostrophe as the value.
                        valueCell.Value2 = "'";
                        nameCell.Value2 = data.Value.ps_caption;

                        rowNum++;
                    }
                }
            }

            return rowNum;
        }

        /// <summary>
        /// Replaces each target cell's placeholder with the element's visual content. Unknown ids
        /// are logged and their cells left untouched, and any exception ends the pass after
        /// logging.
        /// </summary>
        private void fillCells(Dictionary<int, Element> elements)
        {
            int i;
            Microsoft.Office.Interop.Excel.Range cell;
            int regID = default;
            try
            {
                // Cell A1 always receives the program version, overwriting whatever the template
                // has there.
                excelSheet.Cells[1, 1].Value2 = MainWindow.Version;

                for (i = 0; i < cellsToWrite.Count; i++)
                {
                    cell = cellsToWrite[i];
                    // The id comes from the placeholder text still in the cell, e.g. "$12" gives
                    // 12; text that does not parse gives 0.
                    parseReg(cell.Value2, out regID);

                    if (!elements.ContainsKey(regID))
                    {
                        Singleton_Logs.GetInstance().AddAlarmEvent("Идентификатора не существует, проверьте шаблон " + regID);
                        continue;
                    }

                    // Every id found in the template must belong to a SimpleElement<s_registr>,
                    // since the element is cast to that type.
                    cell.Value2 = ((SimpleElement<s_registr>)elements[regID]).getVisualComponentContent();

                    // In periodic mode the current time goes to the right of the last target cell,
                    // stamping the row just filled.
                    if (IsPeriodical && i == cellsToWrite.Count - 1)
                    {
                        excelSheet.Cells[cell.Row, cell.Column + 1].Value2 = System.DateTime.Now.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(e.Message + ": " + e.Source + " " + e.StackTrace);
            }
        }


        /// <summary>
        /// Закрытие и очистка
        /// </summary>
        public void Dispose()
        {
            // The workbook is saved whenever Excel was started, even if the export never ran.
            if (excelApp != null)
            {
                excelBook.Save();
            }
            timerPeriodicalSave?.Dispose();
            timerPeriodical?.Dispose();
            // A workbook still hidden was never shown by EndExport, so nobody will close it: it is
            // closed here and Excel quits, leaving no hidden Excel process behind.
            if (excelApp != null && !excelApp.Visible)
            {
                // A workbook still hidden was never shown by EndExport, so it is closed here
                // without a second save and Excel quits.
                excelBook.Close(false, Type.Missing, Type.Missing);
                excelApp.Quit();
            }
        }

        /// <summary>
        /// Соханить в аналогичный шаблон, и открыть 
        /// </summary>
        public int[] AnalyzeExcelTemplate()
        {
            List<int> Ids = new List<int>();

            if (File.Exists(TemplatePath))
            {
                string workbookPath;
                // Complete export opens SaveTo directly, so that file must already exist; the
                // template is only checked for existence. The other mode overwrites SaveTo with a
                // copy of the template.
                if (isCompleteExport)
                {
                    workbookPath = SaveTo;
                }
                else
                {
                    workbookPath = createXLSFile();
                }

                excelApp = new Microsoft.Office.Interop.Excel.Application();
                excelApp.Visible = false;
                excelBook = excelApp.Workbooks.Open(workbookPath);

                // Only worksheet 1 is used, and in complete-export mode it is not scanned, so the
                // returned array is empty.
                for (int i = 1; i < 2; i++)
                {
                    excelSheet = excelBook.Worksheets[i];

                    int[] sheetIds;
                    if (!isCompleteExport)
                    {
                        sheetIds = ProceedExcelSheet(excelSheet, MAX_EMPTY_ROWS);
                        Ids.AddRange(sheetIds);
                    }
                }
            }
            else
            {
                // Thrown before Excel is started, so Dispose later finds no Excel instance.
                throw new Exception("Template not found");
            }

            return Ids.ToArray();
        }



        /// <summary>
        /// Scans from A1, moving right along a row until maxEmptyCount consecutive empty cells, and
        /// moving down until maxEmptyCount consecutive rows with no value at all. Returns each
        /// placeholder id once.
        /// </summary>
        private int[] ProceedExcelSheet(Microsoft.Office.Interop.Excel.Worksheet sh, int maxEmptyCount = 15)
        {
            int zerosCounter = 0;

            // начиная с 1 строки ищем регистры
            int row = 1;
            List<int> ids = new List<int>();

            while (zerosCounter < maxEmptyCount)
            {
                bool isFullZerosLine = true;

                int col = 1;
                int emptyCellsCounter = 0;
                while (emptyCellsCounter < maxEmptyCount)
                {
                    if (sh.Cells[row, col].Value2 != null)
                    {
                        // Any value resets both counters, so a gap of 14 empty cells or rows does
                        // not stop the scan, but 15 does.
                        zerosCounter = 0;
                        emptyCellsCounter = 0;
                        isFullZerosLine = false;

                        string cellText = sh.Cells[row, col].Value2.ToString();

                        // Only text starting with '$' and followed by an integer counts; the cell
                        // is kept for every occurrence, while its id is listed once.
                        if (cellText[0] == '$' && parseReg(cellText, out int id))
                        {
                            cellsToWrite.Add(sh.Cells[row, col]);

                            if (!ids.Contains(id))
                            {
                                ids.Add(id);
                            }
                        }
                    }
                    else
                    {
                        emptyCellsCounter++;
                    }

                    col++;
                }

                if (isFullZerosLine)
                {
                    zerosCounter++;
                }

                row++;
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Only enables the next save; it does not touch Excel itself, which stays under the export
        /// lock.
        /// </summary>
        private void timerPeriodicalSave_Elapsed(object sender, ElapsedEventArgs e)
        {
            canSave = true;
        }

        private string createXLSFile()
        {
            try
            {
                // Overwrites any existing file at SaveTo, so earlier results there are replaced by
                // the template.
                File.Copy(TemplatePath, SaveTo, true);
                return SaveTo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Обработка закончена
        /// </summary>
        public void EndExport()
        {
            // Excel is shown, the timers are stopped, the workbook is saved, and then done is
            // raised.
            excelApp.Visible = true;

            if (IsPeriodical)
            {
                timerPeriodical.Enabled = false;
                timerPeriodicalSave.Enabled = false;
            }

            excelBook.Save();
            excelApp.Visible = true;
            done?.Invoke(this, null);
        }

        /// <summary>
        /// старт логики
        /// </summary>
        public void StartExport()
        {
            // Periodic mode only arms the timers, so the first export happens one period later;
            // otherwise the export runs at once on the caller's thread.
            if (IsPeriodical)
            {
                timerPeriodical.Enabled = true;
                timerPeriodicalSave.Enabled = true;
            }
            else
            {
                ExportDataToExcell(elements);
            }

        }

        /// <summary>
        /// Must be called before StartExport, since both the timer ticks and the immediate export
        /// read this dictionary.
        /// </summary>
        public void SetElementsExport(Dictionary<int, Element> elems)
        {
            elements = elems;
        }


        /// <summary>
        /// The first character is dropped whatever it is and the rest parsed as an integer; "$abc"
        /// returns false with elId 0.
        /// </summary>
        private bool parseReg(string valueOfString, out int elId)
        {
            bool result;
            string id = valueOfString.Substring(1);

            if (int.TryParse(id, out int parsed))
            {
                elId = parsed;
                result = true;
            }
            else
            {
                elId = 0;
                result = false;
            }

            return result;
        }
    }
}
