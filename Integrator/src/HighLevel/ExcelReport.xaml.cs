/*
 * Fills an Excel workbook with values read through a ModBus controller, either once or repeatedly
 * on a timer. The user picks a template and a destination. OkButton_Click then opens a hidden
 * Excel instance on a copy of the template, or on the chosen file itself for complete export. It
 * collects element ids from the first sheet or from every simple element and asks the controller
 * to fetch them. When the controller raises excelReportPrepared, writeReportData runs on the
 * dispatcher thread and writes the values; in periodic mode a timer repeats that pass and the
 * marker cells move one row down each time. destroyWnd releases the COM objects, timers and event
 * subscription and clears the single shared instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Integrator.lowLevel;
using System.IO;
using System.Timers;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;
using System.Windows.Threading;
using System.IO.Ports;


namespace Integrator.HighLevel
{
    /// <summary>
    /// Логика взаимодействия для ExcelReport.xaml
    /// </summary>

    public partial class ExcelReport : System.Windows.Window
    {
        /// <summary>
        /// The one shared window. getInstance creates it on first use, and destroyWnd sets it back
        /// to null so the next call builds a new one.
        /// </summary>
        private static ExcelReport reportInstance;
        /// <summary>
        /// Private, so windows come only from getInstance. It binds the language resource to the
        /// file the text handler reports and subscribes to the controller event that starts every
        /// write pass.
        /// </summary>
        private ExcelReport(ControllerModBus in_card)
        {
            this.InitializeComponent();
            controller = in_card;
            Singleton_TextHandler s = Singleton_TextHandler.GetInstance();
            ((XmlDataProvider)this.Resources["Lang"]).Source = new System.Uri(s.GetFullPath());
            controller.excelReportPrepared += model_excelReportPrepared;
        }


        /// <summary>
        /// Number of periodic timer ticks so far, shown in sliceBlock.
        /// </summary>
        private int _countUpload = 0;
        public int countUpload
        {
            get { return _countUpload; }
        }

        /// <summary>
        /// When a window already exists, in_card is ignored, so the controller passed first stays
        /// in use until the window is destroyed.
        /// </summary>
        public static ExcelReport getInstance(ControllerModBus in_card)
        {
            if (reportInstance == null)
            {
                reportInstance = new ExcelReport(in_card);
            }
            return reportInstance;
        }
        /// <summary>
        /// Posts the write to the window's dispatcher, so it runs on the UI thread whatever thread
        /// raised the event. The periodic timer reuses this handler for each tick.
        /// </summary>
        private void model_excelReportPrepared(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(writeReportData));
        }
        private void writeReportData()
        {
            // A pass posted before the window was closed finds the workbook released and ends here.
            if (excelBook == null)
                return;
            try
            {
                // Periodic pass: each marker cell's text, such as "$5", is copied as text into the
                // cell below before fillCells overwrites the marker with its value. The next pass
                // therefore uses that lower row. Example: markers in row 3 become values in row 3
                // and markers in row 4.
                if (periodicalyCheckBox.IsChecked.Value)
                {
                    List<Range> nextCells = new List<Range>();
                    foreach (Range cell in cellsToWrite)
                    {
                        Range nextCell = excelSheet.Cells[cell.Row + 1, cell.Column];
                        nextCell.NumberFormat = "@";
                        string text = cell.Text.ToString();
                        nextCell.set_Value(Type.Missing, text);
                        nextCells.Add(nextCell);
                    }
                    fillCells();
                    cellsToWrite = nextCells;
                    // The timers start disabled and are switched on only after the first pass;
                    // later passes set values they already hold.
                    timerPeriodical.Enabled = true;
                    timerPeriodicalSave.Enabled = true;
                }
                else
                {
                    // One-shot pass: after writing and saving, done is set and the window tears
                    // itself down.
                    if (completeExportCheckbox.IsChecked.Value)
                        fillCellsForCompleteExport();
                    else
                        fillCells();
                    excelBook.Save();
                    done = true;
                    destroyWnd();
                }
                // The save timer sets canSave once a minute. The save itself happens here so that
                // it runs on the dispatcher thread with the other workbook calls.
                if (canSave)
                {
                    excelBook.Save();
                    canSave = false;
                }
            }
            catch (Exception e)
            {
                // Any failure is logged, whatever has been written is saved, and the report ends.
                Singleton_Logs.GetInstance().AddAlarmEvent(e.Message + ": " + e.Source + " " + e.StackTrace);
                excelBook.Save();
                destroyWnd();
            }
        }
        /// <summary>
        /// Appends the whole element tree as a new caption/value column pair, starting at row 1
        /// under root container id 0. The search starts at column 2 and stops at the first column
        /// whose row-1 cell is null. Example: with B1 and C1 filled, it writes captions in D and
        /// values in E.
        /// </summary>
        private void fillCellsForCompleteExport()
        {
            int[] a_id = (int[])ids.ToArray(typeof(int));
            int i = 1;
            while (excelSheet.Cells[1, ++i].Value2 != null) { }
            WriteContainer(1, i, 0);
            excelSheet.Cells[1, i + 2].Value2 = "'";
        }
        /// <summary>
        /// Writes the children of container id downward from rowNum, with captions in columnToWrite
        /// and values in the next column. It recurses into nested containers and returns the first
        /// row left unused.
        /// </summary>
        private int WriteContainer(int rowNum, int columnToWrite, int id)
        {
            Element[] children = controller.GetChildForContainerIdFromCard(id);
            for (int i = 0; i < children.Length; i++)
            {
                Range
                       captionCell = excelSheet.Cells[rowNum, columnToWrite],
                       valueCell = excelSheet.Cells[rowNum, columnToWrite + 1];
                // Graphs are skipped without advancing rowNum, so the next child takes the same
                // row.
                if (children[i] is Graph)
                    continue;
                else if (children[i] is Table<s_registr>)
                {
                    Table<s_registr> table = (Table<s_registr>)children[i];
                    // The number of rows is the byte quantity divided by the bytes per register. A
                    // single-register table interleaves its two columns, so the count is halved.
                    // Example: quantity 8 and 2 bytes per register give 4, halved to 2, and the
                    // loop runs 2 times.
                    var count = table.po_registr[0].i_quantity / table.po_registr[0].getCountRegsForValue();
                    if (table.po_registr.Length == 1)
                        count = count / 2;
                    int countTable = 0;
                    // rowI starts at 0 and steps by 2. For a single-register table, column 0
                    // reads offsets 0, 2 and column 1 reads 1, 3.
                    for (int rowI = 0; countTable < count; countTable++, rowI += 2)
                    {
                        // One row per table column, so a table yields count times table.count
                        // rows.
                        for (int j = 0; j < table.count; j++)
                        {
                            valueCell = excelSheet.Cells[rowNum, columnToWrite + 1];
                            captionCell = excelSheet.Cells[rowNum, columnToWrite];
                            s_registr reg;
                            int row;
                            if (table.po_registr.Length > 1)
                            {
                                reg = table.po_registr[j];
                                row = countTable;
                            }
                            else
                            {
                                reg = table.po_registr[0];
                                if (j == 1)
                                    row = rowI + 1;
                                else row = rowI;
                            }
                            // Each cell reads one value. The register from s_registr.Copy is
                            // narrowed to the registers of one value and moved forward by whole
                            // values. Example: i_start 100, with 2 registers per value and row 3,
                            // gives i_start 106.
                            reg = s_registr.Copy(reg);
                            reg.i_quantity = reg.getCountRegsForValue();
                            reg.i_start += (reg.i_quantity * row);
                            valueCell.Value2 = (double)table.updateHandler(new s_registr[] { reg });
                            // Captions join the column name and the value index; a column named
                            // "T" gives "T0", "T1" and so on.
                            captionCell.Value2 = table.colNames[j] + countTable;
                            rowNum++;
                        }
                    }
                    continue;
                }
                else if (children[i] is SimpleElement<s_registr>)
                {
                    SimpleElement<s_registr> smpl = (SimpleElement<s_registr>)children[i];
                    captionCell.Value2 = smpl.ps_caption;
                    valueCell.Value2 = controller.getValueForElementById(smpl.pi_id);
                    rowNum++;
                    continue;
                }
                else
                {
                    // A nested container gets a caption row with an apostrophe in its value cell,
                    // and its children follow from the next row in the same columns. The returned
                    // row lets later siblings continue below them.
                    valueCell.Value2 = "'";
                    captionCell.Value2 = children[i].ps_caption;
                    rowNum = WriteContainer(rowNum + 1, columnToWrite, children[i].pi_id);
                }
            }
            return rowNum;
        }
        /// <summary>
        /// Writes the program version to A1 and replaces each marker cell in cellsToWrite with its
        /// element's value. The number after the '$' is the element id; if it does not parse,
        /// parseReg yields id 0.
        /// </summary>
        private void fillCells()
        {
            try
            {
                
                excelSheet.Cells[1, 1].Value2 = MainWindow.Version;
                for (int i=0; i < cellsToWrite.Count; i++)
                {
                    Range itemInTable = cellsToWrite[i];
                    int id = 0;
                    parseReg(itemInTable.Value2, out id);
                    itemInTable.Value2 = controller.getValueForElementById(id);
                    // timerPeriodical exists only when OK was pressed with periodic mode on, so
                    // only periodic passes get a timestamp. The timestamp goes to the right of the
                    // last marker cell.
                    if (timerPeriodical!=null && i == cellsToWrite.Count - 1)
                    { 
                        Range time = excelSheet.Cells[itemInTable.Row, itemInTable.Column + 1];
                        time.Value2 = DateTime.Now.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(e.Message+ ": "+ e.Source+ " "+ e.StackTrace);
            }
        }
        /// <summary>
        /// Tear-down shared by every way the report ends. The forced collection and finalizer wait
        /// run before the explicit ReleaseComObject calls, so Excel COM wrappers that are no longer
        /// referenced are finalized as well.
        /// </summary>
        private void destroyWnd()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            controller.excelReportPrepared -= model_excelReportPrepared;
            // A periodic report still running when the window closes is saved and its timers are
            // released, so the rows written since the last periodic save are kept and no later
            // tick reaches the released workbook.
            if (timerPeriodical != null && timerPeriodical.Enabled)
                excelBook.Save();
            timerPeriodical?.Dispose();
            timerPeriodicalSave?.Dispose();
            // excelApp is null when no workbook was opened or after a first tear-down. A second
            // call, such as window_Closed after the Close posted below, therefore skips the COM
            // release.
            if (excelApp!=null)
        	    {
        		foreach (Range cell in cellsToWrite)
        			if (System.Runtime.InteropServices.Marshal.IsComObject(cell)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cell);
        		if (System.Runtime.InteropServices.Marshal.IsComObject(excelSheet)) System.Runtime.InteropServices.Marshal.ReleaseComObject(excelSheet);
        		excelSheet = null;
        		// The workbook is closed without saving. Every path that reaches here has already
        		// saved when a save was wanted, a running periodic report just above.
        		excelBook.Close(false, Type.Missing, Type.Missing);
        		if (System.Runtime.InteropServices.Marshal.IsComObject(excelBook)) System.Runtime.InteropServices.Marshal.ReleaseComObject(excelBook);
        		excelBook = null;
        		excelApp.Quit();
        		if (System.Runtime.InteropServices.Marshal.IsComObject(excelApp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
        		excelApp = null;
        	    }
            reportInstance = null;
            // Close is posted rather than called here. Closing raises window_Closed, which runs
            // this method again.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() => { this.Close(); }));
        }
        private const int MAX_EMPTY_ROWS = 15;
        /// <summary>
        /// Element ids the controller is asked to read, one entry per id; ProcessExcell fills it.
        /// </summary>
        ArrayList ids;

        
        /// <summary>
        /// A file name ending in .em3rp switches to periodic mode, and any other name to one-shot
        /// mode. The checkbox is set before templatePath is assigned, so its Checked and Unchecked
        /// handlers test the previous path; the new path is stored afterwards.
        /// </summary>
        private void TemplateButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            // Задание расширения имени файла по умолчанию 
            dlg.FileName = "";
            dlg.DefaultExt = "em3rp; em3r";
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
            dlg.Filter = textHandler.GetText("TemplateFile") + "(*.em3rp; *.em3r) | *.em3rp; *.em3r";
            // Отображение диалогового окна 
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                if (dlg.FileName.Substring(dlg.FileName.Length - 6) == ".em3rp")
                    periodicalyCheckBox.IsChecked = true;
                else
                    periodicalyCheckBox.IsChecked = false;
                
            	templatePath = dlg.FileName;
            	Template_box.Text = templatePath;
            	MainWindow.WrongValueBox(Template_box, true);
            }
        }
        
        public string templatePath
        {
        	get{
        		return _templatePath;
        	}
        	set{
        		_templatePath = value;
        	}
        }
        public string saveTo
        {
        	get{
        		return _saveTo;
        	}
        	set{
        		_saveTo = value;
        	}
        }
        /// <summary>
        /// Marker cells of the current pass. In periodic mode, each pass replaces them with the
        /// cells one row below.
        /// </summary>
        List<Range> cellsToWrite = new List<Range>();
        private string _templatePath = "";
        private string _saveTo = "";
        private void SaveToButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // Задание расширения имени файла по умолчанию 
            dlg.FileName = "";
            dlg.DefaultExt = "xls | xlsx";
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
            dlg.Filter = textHandler.GetText("ExcelFile") + "(*.xls)|*.xls|(*.xlsx )|*.xlsx";
            // Отображение диалогового окна 
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                // Complete export writes into the chosen workbook itself, so that file also serves
                // as the template path that OkButton_Click requires to exist.
                if (completeExportCheckbox.IsChecked.Value)
                {
                    templatePath = dlg.FileName;
                }
            	saveTo = dlg.FileName;
            	SaveTo_box.Text = saveTo;
            	MainWindow.WrongValueBox(SaveTo_box, true);
            }
        }
        
        /// <summary>
        /// Validates the periodic interval, given in seconds: "2.5" gives a 2500 ms timer. The
        /// interval timer and the 60-second save timer stay disabled here, and writeReportData
        /// turns them on after the first pass. Nothing is processed unless the template file
        /// exists.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)//ok
        {
            if (periodicalyCheckBox.IsChecked.Value)
            {
            	timerPeriodical = new System.Timers.Timer();
            	timerPeriodicalSave = new System.Timers.Timer(60000);
            	object timeSet;
            	if (Card.CheckRightValue(timeInterval_box.Text, typeof(Double), out timeSet))
            	{
            		MainWindow.WrongValueBox(timeInterval_box, true);
                   timerPeriodical = new System.Timers.Timer((Double)timeSet*1000);
                   timerPeriodical.Enabled = false;
                   timerPeriodical.Elapsed += timerPeriodical_Elapsed;
                   timerPeriodicalSave.Elapsed += timerPeriodicalSave_Elapsed;
            	}
            	else
            	{
            		MainWindow.WrongValueBox(timeInterval_box, false);
            		return;
            	}
            }
            if (File.Exists(templatePath))
            {
                MainWindow.WrongValueBox(Template_box, true);
                periodicalyCheckBox.IsEnabled = false;
                SaveTo_box.IsEnabled = false;
                Template_box.IsEnabled = false;
                timeInterval_box.IsEnabled = false;
                okBut.IsEnabled = false;
                excelBut.IsEnabled = false;
                template_but.IsEnabled = false;
                // Complete export opens the chosen file directly. Otherwise the template is copied
                // to the destination; a failed copy yields null, which ProcessExcell turns into a
                // tear-down.
                string export = completeExportCheckbox.IsChecked.Value ? saveTo : createXLSFile();
                ProcessExcell(export);
            }
        }
        /// <summary>
        /// Opens the workbook in a hidden Excel instance and reads only the first worksheet, since
        /// the loop runs for sheetI 1 alone. The controller is asked for data only when ids were
        /// found; otherwise no request is made.
        /// </summary>
        public void ProcessExcell(string fileToExport)
        {
            if (fileToExport == null)
        	{
                destroyWnd();
                return;
        	}
        	excelApp = new Microsoft.Office.Interop.Excel.Application();
        	excelApp.Visible = false;
        	excelBook = excelApp.Workbooks.Open(fileToExport, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        	for(int sheetI = 1; sheetI<2; sheetI++)
        	{
        		excelSheet = excelBook.Worksheets[sheetI];
                ids = completeExportCheckbox.IsChecked.Value ?  CompleteExportProceed(excelSheet) : ProceedExcelSheet(excelSheet, MAX_EMPTY_ROWS);
        		if (ids.Count > 0)
                {
            		controller.inquireDataForRegs(ids);
        		};
        	}
        }
        
        /// <summary>
        /// Collects the id of every simple element the controller returns; the sheet argument is
        /// not read.
        /// </summary>
        ArrayList CompleteExportProceed(Worksheet sh)
        {
            SimpleElement<s_registr>[] simpleElements = controller.GetSimpleElementsWithRegs(false);
            ArrayList ids = new ArrayList();
            foreach(SimpleElement<s_registr> el in simpleElements)
            {
                ids.Add(el.pi_id);
            }


            return ids;
        }
        
        /// <summary>
        /// Only raises a flag; the save is made on the next write pass.
        /// </summary>
        void timerPeriodicalSave_Elapsed(object sender, ElapsedEventArgs e)
        {
        	canSave = true;
        }
        bool canSave;
        
        /// <summary>
        /// Runs on a timer thread, so the counter display is posted to the dispatcher. The write
        /// pass is then posted through the same handler the controller event uses. No
        /// inquireDataForRegs call is made here.
        /// </summary>
        void timerPeriodical_Elapsed(object sender, ElapsedEventArgs e)
        {
        	try
        	{
        		_countUpload++;
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() => sliceBlock.Text = countUpload.ToString()));
                
        		model_excelReportPrepared(sender, e);
        	}
        	catch
        	{
        	}
        }
        /// <summary>
        /// Copies the template over any existing destination file. On failure the error is logged,
        /// the destination is cleared and marked wrong, and null is returned.
        /// </summary>
        private string createXLSFile()
        {
            try
            {
                File.Copy(templatePath, saveTo, true);
                return saveTo;
            }
            catch (Exception e)
            {
                Singleton_Logs instance = Singleton_Logs.GetInstance();
                Singleton_TextHandler s = Singleton_TextHandler.GetInstance();

                instance.AddAlarmEvent(s.GetText("FileAccessException") + saveTo);
                saveTo = "";
                SaveTo_box.Text = "";
                MainWindow.WrongValueBox(SaveTo_box, false);
                return null;
            }
        }
        /// <summary>
        /// Set true once a report finishes or is closed through the Close button.
        /// </summary>
        public bool done = false;
		private Microsoft.Office.Interop.Excel.Application excelApp;
		private Microsoft.Office.Interop.Excel.Workbook excelBook;
		private Microsoft.Office.Interop.Excel.Worksheet excelSheet;
        private readonly ControllerModBus controller;
        private System.Timers.Timer timerPeriodical;
        private System.Timers.Timer timerPeriodicalSave;
        private bool isCompleteExport = false;
        
        /// <summary>
        /// A running periodic report is saved, and its timers are detached and disposed. Then the
        /// card is switched off and the window is torn down.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
        	if (timerPeriodical != null && (timerPeriodical.Enabled))
        	{
        		excelBook.Save();
        		timerPeriodical.Enabled = false;
        		timerPeriodicalSave.Enabled = false;
        		timerPeriodicalSave.Elapsed -= timerPeriodicalSave_Elapsed;
        		timerPeriodicalSave.Dispose();
        		timerPeriodical.Elapsed -= timerPeriodical_Elapsed;
        		timerPeriodical.Dispose();
        	}
        		controller.SwitchOffCard();
        		done = true;
        		destroyWnd();
        }
        /// <summary>
        /// Scans rows from 1 downward. Within a row, columns are read until maxEmptyCount
        /// consecutive empty cells; a row with no filled cell counts as empty, and the scan ends
        /// after maxEmptyCount consecutive empty rows. Any filled cell resets both counters.
        /// Example with the default 15: a filled cell after 14 empty ones is still read, but 15
        /// empty ones end the row.
        /// </summary>
        ArrayList ProceedExcelSheet(Worksheet sh, int maxEmptyCount = MAX_EMPTY_ROWS)
        {
            int emptyRows = 0;
            int i = 1;
            ids = new ArrayList();
            while (emptyRows < maxEmptyCount)
            {
                bool fullEmpty = true;
                int j = 1;
                for (int emptyCells = 0; emptyCells < maxEmptyCount; j++)
                {
                    if (sh.Cells[i, j].Value2 != null)
                    {
                        emptyRows = 0;
                        emptyCells = 0;
                        fullEmpty = false;
                        string val = sh.Cells[i, j].Value2.ToString();
                        // A cell such as "$12" registers element 12. Every such cell is kept for
                        // writing, but each id is requested once. "$x" fails parsing and is
                        // ignored.
                        if (val[0] == '$')
                        {
                            int id;
                            if (parseReg(val, out id))
                            {
                                cellsToWrite.Add(sh.Cells[i, j]);
                                if (!ids.Contains(id))
                                    ids.Add(id);
                            }
                        }
                    }
                    else emptyCells++;
                }
                if (fullEmpty)
                    emptyRows++;
                i++;
            }
            return ids;
        }
        /// <summary>
        /// Drops the first character, the '$', and parses the rest; on failure elId is 0.
        /// </summary>
        bool parseReg(string valueOfString, out int elId)
        {
            return int.TryParse(valueOfString.Substring(1), out elId);
        }

        

        /// <summary>
        /// Entering periodic mode clears a chosen template unless it ends in .em3rp.
        /// </summary>
        private void periodicalyCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (templatePath.Length > 0 && templatePath.Substring(templatePath.Length - 6) != ".em3rp")
           	{
            		templatePath = "";
            		Template_box.Text = "";
            		MainWindow.WrongValueBox(Template_box, false);
           	}
        }

        /// <summary>
        /// Leaving periodic mode clears a template unless it ends in .em3r. A .em3rp path does not
        /// end that way, so it is cleared.
        /// </summary>
        private void periodicalyCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (templatePath.Length > 0 && !templatePath.EndsWith(".em3r"))
           	{
            		templatePath = "";
            		Template_box.Text = "";
            		MainWindow.WrongValueBox(Template_box, false);
           	}
        }

        /// <summary>
        /// Closing the window by any means runs the tear-down.
        /// </summary>
        private void window_Closed(object sender, EventArgs e)
        {
            destroyWnd();
        }


        private void completeExportCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            Template_block.Visibility = Template_box.Visibility = template_but.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Complete export needs no template, so the template controls are hidden while it is
        /// checked.
        /// </summary>
        private void completeExportCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            Template_block.Visibility = Template_box.Visibility = template_but.Visibility = Visibility.Hidden;
        }
    }
}
