/*
 * Runs the main WPF window, which passes the user's actions to a Bridge object and shows activity
 * reported by shared singletons. Init creates the Bridge, subscribes to the port's send and
 * receive events and the log's alarm event, and fills the port list. Most button handlers then
 * parse text boxes or read dialog results and call one Bridge method. Handlers for port, log and
 * timer events post their control updates through the Dispatcher with BeginInvoke. One timer,
 * shared by the send and receive handlers, turns both indicator ellipses back to grey after they
 * flash.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Threading;
using Integrator.Properties;
using Integrator.lowLevel;
using Microsoft.Win32;
using System.Timers;
using System.ComponentModel;
using System.Windows.Input;

namespace Integrator
{
    public partial class MainWindow : Window
    {
        public static readonly bool isCustomerVersion = false;
        public static string Version = "BRIRORA-Интегратор 3.1.27";
        /// <summary>
        /// Set from the show-ids check box; it is public and static, so code outside the window can
        /// read it without a window reference.
        /// </summary>
        public static bool isIdsShowing = false;


        private Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
        /// <summary>
        /// The send and receive handlers enable this 50 ms timer after lighting an indicator, and
        /// Elapsed disables it again, so the indicators turn grey shortly after the last traffic.
        /// </summary>
        private readonly System.Timers.Timer _switchElipses = new System.Timers.Timer(50);
        /// <summary>
        /// Both interval bounds are exclusive: Tex_TimeInterval_LostFocus accepts 6 through 3999
        /// and rejects 5 and 4000.
        /// </summary>
        private const int MAX_TIMEINTERVAL = 4000;
        private const int MIN_TIMEINTERVAL = 5;
        /// <summary>
        /// Set once the tool tab is first brought into view and never cleared here, so every later
        /// tab selection change unsubscribes and clears the top log.
        /// </summary>
        private bool isToolTabWasActive = false;
        private static readonly String pathToConfigXml;
        /// <summary>
        /// Created in Init; nearly every handler below calls it, so Init must run before any of
        /// them can fire.
        /// </summary>
        private Bridge bridge;
        #region Construcotor and Init

        public MainWindow()
        {
            InitializeComponent();

            // The window title shows the version string followed by the build time that
            // GetLinkerTime returns for this assembly.
            DateTime buildDate = Assembly.GetExecutingAssembly().GetLinkerTime();
            this.Title = Version + " " + buildDate;

            // Gets the log singleton before the language source is set and Init subscribes to its
            // alarm event.
            Singleton_Logs.GetInstance();
            
            ((XmlDataProvider)this.Resources["Lang"]).Source = new Uri(texts.GetFullPath());
            Init();

            Visibility = Visibility.Visible;
        }

        private void Init()
        {
            // The Bridge gets a reference to this window; hand_DeviceFounded is public so that it
            // can be subscribed from outside the window.
            bridge = new Bridge(this);
            Singleton_COMport port = Singleton_COMport.GetInstance();
            Singleton_Logs.GetInstance().newAlarmEvent += new NewEvent(log_newAlarmEvent);
            port.OnSendCommandEvent += new SendEvent(ColorizeSendIndicator);
            port.OnReceiveEvent += new SendEvent(ColorizeReceiveIndicator);
            _switchElipses.Elapsed += _switchElipses_Elapsed;

            // Passes false here, while the drop-down handler reloads the list with true.
            Com_ComPort.ItemsSource = port.GetAvaiblePorts(false);

            // The simulation panel's record buttons are wired in code, and all three route to the
            // Bridge.
            v_simPanel.but_Rec.Click += recButtonClick;
            v_simPanel.but_StopRec.Click += but_StopRec_Click;
            v_simPanel.but_ClearRec.Click += but_ClearRec_Click;
        }

        private void log_newAlarmEvent(object source, NewEventArgs e)
        {
            // Alarm text is appended and scrolled on the log control's own dispatcher, because the
            // event may be raised off the UI thread.
            v_log.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                v_log.AppendText(e.info);
                v_log.ScrollToEnd();
            }
                ));
        }

        private void but_ClearRec_Click(object sender, RoutedEventArgs e)
        {
            bridge.clearRec();
        }

        private void but_StopRec_Click(object sender, RoutedEventArgs e)
        {
            bridge.stopRec();
        }



        /// <summary>
        /// Recording starts only when the save dialog returns true; the Bridge gets the path first,
        /// and then the panel updates its own record button state.
        /// </summary>
        private void recButtonClick(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = "";
            dlg.DefaultExt = "em3s";
            dlg.Filter = "Simulation file (.em3s)|*.em3s";

            // Show save file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                String PATH = dlg.FileName;
                bridge.RecDevice(PATH);
                v_simPanel.but_Rec_Click();
            }
        }

        /// <summary>
        /// Runs on a timer thread, so the grey reset is queued to the UI thread, and the timer is
        /// disabled right after queuing so that one activation gives one reset.
        /// </summary>
        private void _switchElipses_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (v_Send.Fill != System.Windows.Media.Brushes.DarkGray)
                {
                    v_Send.Fill = (System.Windows.Media.Brush)Application.Current.FindResource("IndicatorGrey");
                }

                if (v_Receive.Fill != System.Windows.Media.Brushes.DarkGray)
                {
                    v_Receive.Fill = (System.Windows.Media.Brush)Application.Current.FindResource("IndicatorGrey");
                }
            }
            ));
            _switchElipses.Enabled = false;
        }

        /// <summary>
        /// Lights the send indicator green and enables the reset timer.
        /// </summary>
        private void ColorizeSendIndicator(object sender, EventsConversation e)
        {
            v_Send.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                v_Send.Fill = (System.Windows.Media.Brush)Application.Current.FindResource("SendGreen");


            }
    ));
            _switchElipses.Enabled = true;
        }

        /// <summary>
        /// Disabling and then re-enabling restarts the 50 ms countdown, so the red indicator stays
        /// lit a full interval after the latest receive.
        /// </summary>
        private void ColorizeReceiveIndicator(object sender, EventsConversation e)
        {
            _switchElipses.Enabled = false;

            v_Receive.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                v_Receive.Fill = (System.Windows.Media.Brush)Application.Current.FindResource("ReceiveRed");
                // A receive also turns the send indicator grey at once, so only one of the two is
                // lit.
                v_Send.Fill = (System.Windows.Media.Brush)Application.Current.FindResource("IndicatorGrey");
            }
                            ));

            _switchElipses.Enabled = true;
        }

        public void hand_DeviceFounded(object sender, EventsDeviceFounded e)
        {

            // Uses Send priority, the highest dispatcher priority, so found devices appear ahead
            // of other queued updates; each button's position in the panel is the index later
            // passed to ConnectDev.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
            {
                DeviceButton button = new DeviceButton(e.version, e.address, e.point, e.path, e.image, e.versId);
                button.Click += new RoutedEventHandler(Connect_Click);
                list_FoundedDevices.Children.Add(button);
            }
                ));
        }
        #endregion

        #region Buttons handler
        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // The foreach casts each child to Button, so the panel must hold only buttons; this
            // re-enables every device before the chosen one is disabled.
            foreach (Button b in this.list_FoundedDevices.Children)
            {
                b.IsEnabled = true;
            }

            // The device is chosen by its position in the panel, which matches the order in which
            // hand_DeviceFounded added them.
            int Index = this.list_FoundedDevices.Children.IndexOf(sender as UIElement);
            bridge.ConnectDev(Index);
            (sender as Button).IsEnabled = false;


        }
        #region ToolOptions

        private void Com_ComPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Searching becomes possible only after a port has been picked.
            this.but_SearchDevices.IsEnabled = true;

        }

        private void but_SearchDevices_Click(object sender, RoutedEventArgs e)
        {
            // Clears earlier results so that indices passed to ConnectDev refer only to this
            // search.
            if (list_FoundedDevices.Children.Count != 0) list_FoundedDevices.Children.Clear();

            int Addr;
            // A non-numeric address turns the box red and is sent as -1; for example, "abc" gives
            // Addr = -1 and "12" gives 12 with a normal border.
            bool isParse = int.TryParse(userAddr.Text, out Addr);
            WrongValueBox(userAddr, isParse);
            if (!isParse)
                Addr = -1;

            // Stop bits and parity go to the Bridge as raw list indexes here, unlike
            // changeTimeInterval, which gets them converted to enums.
            bridge.SearchDevices(Com_ComPort.Text, Com_BaudRate.Text, Com_stopBit.SelectedIndex, Com_parityBit.SelectedIndex, Addr);
        }

        private void Tex_TimeInterval_KeyUp(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
        }

        private void v_but_saveConsts_Click(object sender, RoutedEventArgs e)
        {
            bridge.SaveConsts();
        }

        private void v_but_loadConsts_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.FileName = ""; // Default file name
            dlg.DefaultExt = "em3c"; // Default file extension
            dlg.Filter = "Constants file (.em3c)|*.em3c"; // Filter files by extension

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                // Open document 
                string filename = dlg.FileName;
                // The Bridge loads constants only when the dialog returns true.
                bridge.LoadConsts(filename);
            }
        }
        #endregion



        private void LogButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click opens a new Log window owned by the main window and subscribes it to the
            // general log events.
            HighLevel.Log log = new HighLevel.Log();
            log.Owner = Application.Current.MainWindow;
            log.Show();
            Singleton_Logs.GetInstance().newEvent += new NewEvent(log.newEvent);
        }

        private void but_LoadSim_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the simulation window without files, while a drop passes the
            // dropped paths.
            bridge.SimulatingWindowOpen(null);
        }

        private void TextBox_KeyUp_1(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {

                // Pressing Return moves focus away from the text box, which ends its editing.
                v_log.Focus();
                v_mainGrid.UpdateLayout();
            }
        }

        private void Button_ChangeFont(object sender, RoutedEventArgs e)
        {
            // Every sibling in the button's StackPanel is reset to the normal brush before the
            // clicked button gets the highlighted brush.
            foreach (UIElement ui in ((StackPanel)(sender as Button).Parent).Children)
            {
                (ui as Button).Background = (Brush)Application.Current.Resources["NormalBrush"];
            }

            (sender as Button).Background = (Brush)Application.Current.Resources["SwitchOnButton"];

            // The button's height chooses the window font size: 20 gives 10, 40 gives 14, 60 gives
            // 20; any other height leaves the font unchanged.
            switch ((int)(sender as Button).Height)
            {
                case 20:
                    this.FontSize = 10;
                    break;
                case 40:
                    this.FontSize = 14;
                    break;
                case 60:
                    this.FontSize = 20;
                    break;
            }
            v_mainGrid.UpdateLayout();
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Play and pause disable themselves and enable each other, so only the action that can
            // take effect is clickable.
            b_pause.IsEnabled = true;
            bridge.ResumePlay();
            (sender as Button).IsEnabled = false;
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            b_play.IsEnabled = true;
            bridge.StopPlay();
            (sender as Button).IsEnabled = false;
        }

        private void numOfSign_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {

                int signQty;
                // On Return, a valid integer goes to the Bridge as the digits shown after the
                // point; other text raises an alarm and leaves the setting unchanged.
                if (int.TryParse((sender as TextBox).Text, out signQty))
                    bridge.SetSignAfterPoint(signQty);
                else
                {
                    Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                    Singleton_Logs.GetInstance().AddAlarmEvent(text.GetText("WrongValueEntered"));
                }

                // Focus moves to the tree in both cases, taking it off the text box.
                MainTree.Focus();
            }
        }

        private void Button_Click_Calibrator(object sender, RoutedEventArgs e)
        {
            bridge.Calibrate();
        }

        private void v_but_reportConsts_Click(object sender, RoutedEventArgs e)
        {
            bridge.reportExcel();
        }
        #endregion

        /// <summary>
        /// The second argument defaults to false, so WrongValueBox(box) paints the border red, and
        /// true restores the theme's NormalBorderBrush.
        /// </summary>
        public static void WrongValueBox(TextBox sender, Boolean isRightValue = false)
        {
            if (!isRightValue)
            {
                sender.BorderBrush = Brushes.Red;
            }
            else
            {
                sender.BorderBrush = ((Brush)Application.Current.FindResource("NormalBorderBrush"));
            }
        }

        private void window_Closing(object sender, CancelEventArgs e)
        {
            // Lets the Bridge run its shutdown while the window is closing.
            bridge.closing();
        }

        private void ToolTab_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // The top log shows events only while subscribed here. Removing it with a new
            // delegate works because delegates compare by target and method, so a repeated request
            // leaves one subscription.
            Singleton_Logs.GetInstance().newEvent -= new NewEvent(log_newEvent);
            Singleton_Logs.GetInstance().newEvent += new NewEvent(log_newEvent);
            isToolTabWasActive = true;

        }

        private void log_newEvent(object source, NewEventArgs e)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // Each event is added to the top log as its own line.
                v_topLog.AppendText(e.info + "\n");
            }
    ));
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isToolTabWasActive)
            {
                // Unsubscribes and empties the top log, so it only fills while the tool tab is in
                // use.
                Singleton_Logs.GetInstance().newEvent -= new NewEvent(log_newEvent);

                v_topLog.Document.Blocks.Clear();
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With shell execute, help.chm is opened by its associated viewer, relative to the
                // working directory; any failure is logged as an alarm instead of being thrown.
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.ErrorDialog = true;
                p.StartInfo.FileName = "help.chm";
                p.StartInfo.UseShellExecute = true;
                p.Start();
            }
            catch (Exception ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
            }
        }

        private void window_PreviewDragEnter(object sender, DragEventArgs e)
        {
            Boolean isPossibleToDrop = true;
            // The drop is allowed only if every dropped path exists and ends in .em3s or .em3c;
            // drag data that holds no files leaves the flag true.
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop, true);
                foreach (string fileName in files)
                {
                    if (!File.Exists(fileName))
                    {
                        isPossibleToDrop = false;
                        break;
                    }
                        
                    FileInfo info = new FileInfo(fileName);
                    // The extension check is case-sensitive, so "a.EM3S" is rejected while
                    // "a.em3s" is accepted.
                    if ((info.Extension != ".em3s") && (info.Extension != ".em3c"))
                    {
                        isPossibleToDrop = false;
                        break;
                    }
                }

            }

            if (isPossibleToDrop)
            {
                e.Effects = DragDropEffects.All;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marking the event handled keeps the chosen effect from being overridden by later
            // handlers.
            e.Handled = true;
        }



        private void window_PreviewDrop(object sender, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop, true);

            // Dropped files go to the same simulation window opener that the load button uses.
            bridge.SimulatingWindowOpen(files);
        }

        private void ShowIdsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Reads IsChecked.Value, which assumes a two-state check box whose IsChecked is never
            // null.
            isIdsShowing = (sender as CheckBox).IsChecked.Value;
        }

        private void v_but_verify(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.FileName = ""; // Default file name
            dlg.DefaultExt = "em3c"; // Default file extension
            dlg.Filter = "Constants file (.em3c)|*.em3c"; // Filter files by extension

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                // Open document 
                string filename = dlg.FileName;
                // Checks the device's constants against the chosen .em3c file when the dialog
                // returns true.
                bridge.verifyDevConsts(filename);
                
            }
        }

        private void Com_ComPort_DropDownOpened(object sender, EventArgs e) {
            // Reloads the port list with GetAvaiblePorts(true) inside a loop over the process's
            // command-line arguments, so the loop body runs once per argument.
            foreach (string strPortName in Environment.GetCommandLineArgs())
            {
                Com_ComPort.ItemsSource = Singleton_COMport.GetInstance().GetAvaiblePorts(true);
            }
        }

        private void exportGraphButtonClick(object sender, RoutedEventArgs e)
        {
            int pointId;
            // A numeric point id restores the normal border and exports that point's graph; other
            // text only turns the box red.
            if (int.TryParse(v_exportGraphBox.Text, out pointId))
            {
                WrongValueBox(v_exportGraphBox, true);
                bridge.exportGraph(pointId);
                return;
            }
            WrongValueBox(v_exportGraphBox, false);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void MenuItem_Click_Unwrap(object sender, RoutedEventArgs e)
        {
            // Expands only the tree's top-level items, and each item must be a TreeViewItem for
            // the cast to work.
            foreach (var a in this.MainTree.Items) {
                (a as TreeViewItem).IsExpanded = true;
            }

        }

        private void MenuItem_Click_Wrap(object sender, RoutedEventArgs e)
        {
            // Collapses only the top-level items, in the same way as the expand handler.
            foreach (var a in this.MainTree.Items)
            {
                (a as TreeViewItem).IsExpanded = false;
            }
        }

        /// <summary>
        /// Line settings chosen on the Connection tab; the parity list is in the order of Parity.
        /// </summary>
        private System.IO.Ports.StopBits chosenStopBits => Com_stopBit.SelectedIndex == 0 ? System.IO.Ports.StopBits.One : System.IO.Ports.StopBits.Two;
        /// <summary>
        /// The list index maps to Parity values in order: 0 None, 1 Odd, 2 Even, 3 Mark, 4 Space;
        /// for stop bits, index 0 gives One and any other index gives Two.
        /// </summary>
        private System.IO.Ports.Parity chosenParity => (System.IO.Ports.Parity)Com_parityBit.SelectedIndex;

        /// <summary>
        /// Обработчик окончания редактирования значения интервала передачи запроса
        /// </summary>
        private void Tex_TimeInterval_LostFocus(object sender, RoutedEventArgs e)
        {
            int val;
            // A failed parse leaves val at 0, so it can match neither the range nor the special
            // values below.
            bool isParse = int.TryParse((sender as TextBox).Text, out val);
            // Accepts values strictly between 5 and 4000, plus 99999; for example, 100 is applied,
            // while 4000 falls through to the alarm branch.
            if ((isParse && (val > MIN_TIMEINTERVAL) && (val < MAX_TIMEINTERVAL)) || val == 99999)
            {
                // The new interval goes to the Bridge together with the current port settings, and
                // only then is it saved under the "interval" key.
                bridge.changeTimeInterval(val, Com_ComPort.Text, Com_BaudRate.Text, chosenStopBits, chosenParity);
                Config cfg = Config.GetInstance();
                cfg.SaveConfigValue("interval", val.ToString());
                WrongValueBox(sender as TextBox, true);
            }else if (isParse && (val == 4569852)) {
                // A parsed value of 4569852 opens a Log window with the current port settings
                // instead of changing the interval.
                HighLevel.Log log = new HighLevel.Log();
                log.Owner = Application.Current.MainWindow;
                // Playback is paused before the modal ShowDialog and resumed only after the window
                // closes, because ShowDialog blocks until then.
                bridge.StopPlay();
                log.setPortSettings(Com_ComPort.Text, Com_BaudRate.Text, chosenStopBits, chosenParity);
                log.ShowDialog();
                bridge.ResumePlay();
            }
            else
            {
                Singleton_Logs logs = Singleton_Logs.GetInstance();
                Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                // Any other value raises an alarm and marks the box red without changing the
                // interval.
                logs.AddAlarmEvent(text.GetText("WrongValueTimeInterval"));
                WrongValueBox(sender as TextBox, false);
            }
            // Focus always returns to the tree, whatever value was entered.
            this.MainTree.Focus();
        }

    }
}
