/*
 * Copies groups of device registers to a file and writes them back, as a WPF window. In save modes
 * the elements setter fills _elements and CreateCheckBoxes builds the grid. OkButton_Click then
 * asks for a path, and prepareToSave turns the checked boxes into SaveRegs groups and queues read
 * commands on a Parcel. Each reply reaches parceIt and is copied into cardHold at the offset that
 * port_OnSendCommandEvent last set; the reply handled after allSent is raised ends in SaveFile,
 * which serializes a ToSave and closes the window. In load modes Load deserializes and filters a
 * file, GenerateCommandsForLoad queues writes, and after the last write verifyConstants rereads
 * the same registers so checkFileWithDev can list the groups that differ. DestroyWnd always ends
 * the run and gives the port back the receiver saved by ConfigureParcel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Integrator.Interface;
using Integrator.lowLevel;
using Microsoft.Win32;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Raised when a simulated device is added from saved constants.
    /// </summary>
    public delegate void addingSimulateDevice(object sender, lowLevel.SimulatedDevice dev);

    /// <summary>
    /// Class encapsulates all nessecary low level operations for save and load constants to or from file.
    /// </summary>
    public partial class SaveLoadConst : Window
    {
        #region Constants

        /// <summary>
        /// Number of checkbox columns in the grid; CreateCheckBoxes opens a new row for every third
        /// entry.
        /// </summary>
        private const int COLUMSOFCHECKBOX = 3;
        private const int COUNTOFEXISTSELEMENTS = 0;
        private const int INTERVALFORTIMER = 500;
        /// <summary>
        /// Each register takes two bytes in cardHold, so getPool multiplies both the register
        /// address and the register count by this.
        /// </summary>
        private const int BYTESPERREGISTER = 2;
        #endregion Constants

        #region Private fields

        /// <summary>
        /// Contains for every device the registers that are not checked by default when loading.
        /// </summary>
        static private Dictionary<string, int[]> notCheckedRegistersAllDevs;

        /// Заполнение словаря notCheckedRegistersAllDevs.
        static SaveLoadConst()
        {
            // Keys are device names that Load compares with upper-cased names; each array lists
            // register start addresses whose load checkboxes start unchecked.
            notCheckedRegistersAllDevs = new Dictionary<string, int[]>();
            // Load uses this entry whenever both the connected device name and the file's device
            // name contain EV200_V8, not only for an exact match.
            notCheckedRegistersAllDevs.Add("EV200_V8", new int[] { 8, 9, 17, 72,1, 130, 0 }); //тип счетчика,целое число  тарифов,часы или счетчики,конфигурация,пароль прог, пароль доступа,адрес прибора
            notCheckedRegistersAllDevs.Add("EV200_V5", new int[] { 1, 0 });
            // The values are only tested with Contains in CreateCheckBoxes, so entries listed
            // twice, such as 54, 72 or 112, have no extra effect.
            notCheckedRegistersAllDevs.Add("EM261K", new int[] { 50, 3, 4, 5, 6, 112, 113, 54, 56, 54, 58, 60, 62, 64, 66, 138, 72, 74, 192, 194, 68, 70, 72, 76, 78, 80, 82, 84, 86, 88, 90, 92, 94, 96, 98, 100, 102, 104,
            106, 108, 110, 112, 114, 116 });
            notCheckedRegistersAllDevs.Add("EM261K_205", new int[] { 50, 3, 4, 5, 6, 112, 113, 54, 56, 54, 58, 60, 62, 64, 66, 138, 72, 74, 192, 194, 68, 70, 72, 76, 78, 80, 82, 84, 86, 88, 90, 92, 94, 96, 98, 100, 102, 104,
            106, 108, 110, 112, 114, 116
            ,344, 334, 336, 286, 50, 36 });
            notCheckedRegistersAllDevs.Add("EM260", new int[] {167,169,171,173,175,177,179,181,183,185,187,189,201,203,211,213,227,2,12,23});
            notCheckedRegistersAllDevs.Add("EM261_22", new int[] { 50, 3, 4, 5, 6, 112, 113, 54, 56, 54, 58, 60, 62, 64, 66, 138, 72, 74, 192, 194, 68, 70, 72, 76, 78, 80, 82, 84, 86, 88, 90, 92, 94, 96, 98, 100, 102, 104,
            106, 108, 110, 112, 114, 116
            ,344, 334, 336, 286, 50, 36 });
            notCheckedRegistersAllDevs.Add("EM261K_23", new int[] { 50, 3, 4, 5, 6, 112, 113, 54, 56, 54, 58, 60, 62, 64, 66, 138, 72, 74, 192, 194, 68, 70, 72, 76, 78, 80, 82, 84, 86, 88, 90, 92, 94, 96, 98, 100, 102, 104,
            106, 108, 110, 112, 114, 116
            ,344, 334, 336, 286, 50, 36 });

        }
        /// <summary>
        /// Pause between requests, handed to each new Parcel as IntervalOfSleep by ConfigureParcel.
        /// </summary>
        private int _sendInterval = 100;

        /// <summary>
        /// Dictionary  containing S_elements from main struct and checkboxes for determinate what ponits shoul be loaded or saved.
        /// </summary>
        private Dictionary<SimpleElement<s_registr>, CheckBox> _elements =
            new Dictionary<SimpleElement<s_registr>, CheckBox>();

        /// <summary>
        /// Quantity of received bytes for saving.
        /// </summary>
        private int quantityOfReceiveArray = 300;
        


        /// <summary>
        /// Array of groups that should be saved.
        /// </summary>
        private SaveRegs[] _cardToDo;

        /// <summary>
        /// Mode of window LOAD or SAVE constants.
        /// </summary>
        private Mode _mode;

        /// <summary>
        /// Before window is created port has some handler, that it will get back after 
        /// </summary>
        private receiver oldHandlerPort;

        /// <summary>
        /// Class what sends packets and general cabinet for communication with device.
        /// </summary>
        private Parcel parcel;

        /// <summary>
        /// An array what hold bytes that should be saved or loaded
        /// </summary>
        private byte[] cardHold;

        /// <summary>
        /// Current position in the array of received bytes.
        /// </summary>
        public int index;

        /// <summary>
        /// Full path to file what should be saved.
        /// </summary>
        public string path;

        /// <summary>
        /// Is setted after initialization array of elements.
        /// </summary>
        bool inited = false;
        /// <summary>
        /// Upper bound on the length of one request, copied into Parcel.maxLenforInquire when
        /// ConfigureParcel runs, so it must be set before an operation starts.
        /// </summary>
        public int maxLengthofInqure;

        /// <summary>
        /// Access level; registers with a higher level are not loaded.
        /// </summary>
        private int access;

        /// <summary>
        /// Is setted when all commands were sent.
        /// </summary>
        private bool allSent;

        /// <summary>
        /// Is setted when operation was finished successfully.
        /// </summary>
        private bool _done;

        /// <summary>
        /// Transforms registers of other devices.
        /// </summary>
        public IRegsMapper<s_registr> mapper;
        #endregion Private fields

        #region Events

        /// <summary>
        /// Raised by parceIt for an error reply; the constructor subscribes the log to it, so it
        /// always has at least one handler.
        /// </summary>
        public event WrongCommandToDeviceEvent wrongCommand;

        /// <summary>
        /// Raised twice per save: once by SaveFile with an empty text and the result, then by
        /// DestroyWnd with a localized result text.
        /// </summary>
        public event SaveLoadConstEvent _alarmEvent;
        #endregion Events

        #region Public properties

        /// <summary>
        /// Mode of delay betwen requests to device.
        /// </summary>
        public int SendTimeout
        {
            get { return _sendInterval; }
            set
            {
                // Only a Parcel created after this assignment uses the new value, because
                // ConfigureParcel reads SendTimeout when it builds the Parcel.
                _sendInterval = value;
                v_timeout.Text = value.ToString();
            }
        }

        /*Here is a list of registers, that are not checked by default when loading.*/
        public int[] NotCheckedRegisters { get; set; }

        /*Read only registers shouldn't be written, because on most devices transaction erorrs occures.*/
        public int[] ReadOnlyIds { get; set; }

        /// <summary>
        /// Whether the operation was finished successfully.
        /// </summary>
        public bool done
        {
            get { return _done; }
        }
        #endregion Public properties

        #region  Advanced public functions

        /// <summary>
        /// Initializes a new instance of the <see cref="SaveLoadConst"/> class.
        /// </summary>
        /// <param name="in_mode">MOde of operation according constants - save or load.</param>
        /// <param name="i_lengthOfHoldByteArray">Lenth of bytes that should be received from device.</param>
        public SaveLoadConst(Mode in_mode, int i_lengthOfHoldByteArray, int i_access = 6)
        {
            // set mode of work
            _mode = in_mode;
            // Defaults to 6. PrepareToLoad drops groups whose first register has a higher level,
            // and Load resets it to 6 for an EV200_V8 file whose name differs from the connected
            // device.
            access = i_access;
            // Size of the cardHold buffer allocated for device reads; a reply that would run past
            // it is dropped by parceIt.
            quantityOfReceiveArray = i_lengthOfHoldByteArray;

            Singleton_Logs log = Singleton_Logs.GetInstance();
            // Error replies reported through wrongCommand go to the application log.
            wrongCommand += log.ReceivedErrorFromDevice;

            // Must run before any named control such as v_timeout, ch_all or v_content is touched.
            InitializeComponent();

            // Hidden modes keep the window invisible; the work is started through saveHidden or
            // LoadHidden instead of the OK button.
            if (_mode == Mode.SAVEHIDDEN | _mode == Mode.LOADHIDDEN)
                this.Visibility = Visibility.Hidden;

            // Points the Lang resource at the current language file, so the texts bound in the
            // window follow the active language.
            Singleton_TextHandler handler = Singleton_TextHandler.GetInstance();
            //добавляем язык
            ((XmlDataProvider)Resources["Lang"]).Source = new Uri(handler.GetFullPath());
            // change caption of window
            if (_mode == Mode.LOAD)
                Title = handler.GetText("LoadConstsTitle");
            else if (_mode == Mode.SAVE)
                Title = handler.GetText("SaveConstsTitle");
            else if (_mode == Mode.VERIFY)
            {
                // Verify mode only reports differences, so the select-all box, the note and the OK
                // button are hidden.
                Title = handler.GetText("deviceFileDiffer");
                ch_all.Visibility = Visibility.Hidden;
                v_Note.Visibility = Visibility.Hidden;
                butOk.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// Destroys window and returns back receive port's handler.
        /// </summary>
        private void DestroyWnd()
        {
            // parcel exists only after ConfigureParcel has run; it is disabled first so no further
            // request goes out before it is disposed.
            if (parcel != null)
            {
                parcel.Enabled = false;
                parcel.Dispose();
            }
            Singleton_COMport io = Singleton_COMport.GetInstance();
            // Restores the receiver that ConfigureParcel saved and stops index tracking for this
            // window.
            io.SetHandler(oldHandlerPort);
            io.OnSendCommandEvent -= port_OnSendCommandEvent;
            Singleton_TextHandler handler = Singleton_TextHandler.GetInstance();
            // Only LOAD maps to the Load text; every other mode, including LOADHIDDEN and VERIFY,
            // uses the Save text key.
            string operation = _mode == Mode.LOAD ? "Load" : "Save";
            string result = _done ? "Succesfully" : "UnSuccesfully";
            if(_alarmEvent!=null)
                _alarmEvent(handler.GetText(operation + result), _done);
            Close();
        }

        /// <summary>
        /// Create CheckBoxes that for every element in _elements dictionary or file.
        /// </summary>
        private void CreateCheckBoxes()
        {
            // Save modes list the registered elements and load modes list the groups read from the
            // file; VERIFY and any other mode build no checkboxes.
            Array entries;
            if (_mode == Mode.SAVE | _mode == Mode.SAVEHIDDEN|_mode == Mode.SAVEFROMSIM)
                entries = _elements.Keys.ToArray();
            else if (_mode == Mode.LOAD | _mode == Mode.LOADHIDDEN)
                entries = _cardToDo;
            else
                return;
            /*добавляем поставщиков(управляющие чекбоксы), чтобы не было дребезга*/
            List<string> usedGroups = new List<string>();
            for (int i = 0; i < entries.Length; i++)
            {
                String caption = (_mode == Mode.LOAD | _mode == Mode.LOADHIDDEN) ? _cardToDo[i].ps_caption : _elements.Keys.ToArray()[i].ps_caption;

                // A new grid row starts at i = 0, 3, 6 and so on.
                if (i % COLUMSOFCHECKBOX == 0)
                {
                    RowDefinition rd = new RowDefinition();
                    v_content.RowDefinitions.Add(rd);
                }
                var row = v_content.RowDefinitions.Count - 1;
                // Columns fill from right to left. For example, i = 0 goes to column 2, i = 1 to
                // column 1, i = 2 to column 0, and i = 3 to column 2 of the next row.
                var column = COLUMSOFCHECKBOX - i % COLUMSOFCHECKBOX - 1;

                CheckBox ch_cb = new CheckBox
                {
                    Margin = new Thickness(10, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                bool isChecked = true;
                if (_mode == Mode.SAVE | _mode == Mode.SAVEHIDDEN|_mode == Mode.SAVEFROMSIM)
                {
                    SimpleElement<s_registr> simple = (entries as SimpleElement<s_registr>[])[i];
                    // One group checkbox is added per distinct elementGroup, in order of first
                    // appearance; elements with a null group get none.
                    if (simple.elementGroup != null && !usedGroups.Contains(simple.elementGroup))
                    {
                        CheckBox grouped_Ch_cb = new CheckBox
                        {
                            Margin = new Thickness(10, 0, 5, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Foreground = Brushes.Black,
                            Height = 40,
                            IsChecked = true,
                            Content = simple.elementGroup
                        };
                        grouped_Ch_cb.Click += GroupCheckBox_Click;
                        groups_checkboxes.Children.Add(grouped_Ch_cb);
                        usedGroups.Add(simple.elementGroup);
                    }
                    // Links the element to its checkbox; GetElementByCheckBox later maps the box
                    // back to the element.
                    _elements[simple] = ch_cb;
                }
                else
                {
                    /*Not to add rows with read only registers*/
                    ch_cb.Tag = _cardToDo[i];
                    bool toSkip = false;
                    foreach (var item in _cardToDo[i]._regs)
                    {
                        // A group with any read-only register start is not placed in the grid, so
                        // it cannot be chosen for loading. Because i still advances, its cell
                        // stays empty.
                        if (ReadOnlyIds != null && ReadOnlyIds.Contains(item.i_start))
                        {
                            toSkip = true;
                            break;
                        }
                        /*Для отключения проверки на вершине рабочего окна*/
                        if (NotCheckedRegisters != null && NotCheckedRegisters.Contains(item.i_start))
                            isChecked = false;
                    }
                    if (toSkip)
                        continue;

                }
                ch_cb.IsChecked = isChecked;
                ch_cb.Content = caption;
                ch_cb.Foreground = Brushes.Black;
                ch_cb.Height = 40;
                Grid.SetColumn(ch_cb, column);
                Grid.SetRow(ch_cb, row);
                v_content.Children.Add(ch_cb);
            }
        }

        private void GroupCheckBox_Click(object sender, RoutedEventArgs e)
        {
            bool isChecked = (sender as CheckBox).IsChecked.Value;
            // Only ch_all counts as the select-all box; any other sender acts as a group box and
            // is matched by its Content text.
            bool allClicked = sender == ch_all;
            if (_mode == Mode.SAVE | _mode == Mode.SAVEHIDDEN|_mode == Mode.SAVEFROMSIM)
            {
                foreach (var item in _elements)
                {
                    // When element 114 is reached, the select-all effect stops from there on. That
                    // element and every later one in dictionary order change only if their group
                    // matches the sender's text.
                    if (item.Key.pi_id == 114)//Запрет сброса констант
                        allClicked = false;
                    bool group_clicked = (sender as CheckBox).Content.ToString() == item.Key.elementGroup;
                    // Boxes that match neither the select-all case nor the sender's group keep
                    // their current state.
                    item.Value.IsChecked = allClicked|group_clicked ? isChecked : item.Value.IsChecked;
                }
            }
            else
            {
                // In load modes every checkbox in the grid takes the sender's state, whichever box
                // was clicked.
                foreach (var item in v_content.Children)
                {
                    if (item is CheckBox)
                        (item as CheckBox).IsChecked = isChecked;
                }
            }
        }

        #endregion  Advanced public functions

        #region Actions

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (_mode == Mode.SAVE | _mode == Mode.SAVEHIDDEN|_mode == Mode.SAVEFROMSIM)
            {
                SaveFileDialog sfd = new SaveFileDialog {FileName = "", DefaultExt = "em3c"};
                Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
                sfd.Filter = textHandler.GetText("FileConsts") + "(.em3c)|*.em3c";
                // If the dialog is cancelled, DestroyWnd closes the window and reports failure,
                // because _done is still false.
                bool? result = sfd.ShowDialog();
                if (result == true)
                {
                    path = sfd.FileName;
                    int counter = 0;
                    // Counts only the checked boxes in the grid; the group boxes sit in
                    // groups_checkboxes and are not counted.
                    for (int i = 0; i < v_content.Children.Count; i++)
                    {
                        if (v_content.Children[i].GetType() == typeof (CheckBox))
                        {
                            if ((v_content.Children[i] as CheckBox).IsChecked == true)
                            {
                                counter++;
                            }
                        }
                    }
                    if (counter != 0)
                        prepareToSave(counter);
                }
                else
                    DestroyWnd();
                // Disables the whole window while the reads run; DestroyWnd closes it when they
                // end.
                IsEnabled = false;
            }
            else if (_mode == Mode.LOAD | _mode == Mode.LOADHIDDEN)
            {
                butOk.IsEnabled = false;
                ArrayList liForLoad = new ArrayList();
                for (int i = 0; i < v_content.Children.Count; i++)
                {
                    if (v_content.Children[i] is CheckBox)
                    {
                        if ((v_content.Children[i] as CheckBox).IsChecked == true &&
                            (v_content.Children[i] as CheckBox).Tag is SaveRegs)
                        {
                            // Only checked boxes whose Tag is a SaveRegs are collected, so
                            // _cardToDo follows the order of the grid's children.
                            liForLoad.Add((v_content.Children[i] as CheckBox).Tag);
                        }
                    }
                }
                // Replaces the groups from Load with the chosen subset; GenerateCommandsForLoad
                // and later verifyConstants use only these.
                _cardToDo = (SaveRegs[]) liForLoad.ToArray(typeof (SaveRegs));
                GenerateCommandsForLoad();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes directly; unlike DestroyWnd it neither restores the port receiver nor raises
            // _alarmEvent.
            Close();
        }
        #endregion Actions

        #region Operates

        /// <summary>
        /// Gets pool of bytes from _cardHold.
        /// </summary>
        /// <param name="in_start">First index.</param>
        /// <param name="in_quantity">Quantity of bytes.</param>
        /// <returns>Pool of bytes.</returns>
        private byte[] getPool(int in_start, int in_quantity)
        {
            // create a new array
            var outByte = new byte[in_quantity * BYTESPERREGISTER];
            // cardHold is indexed by register address. For example, in_start 10 and in_quantity 2
            // copy cardHold[20..23] into a four-byte result, so cardHold must reach past the
            // highest register read.
            int srcIndex = in_start*BYTESPERREGISTER;
            int dstIndex = 0;
            while (srcIndex < in_start * BYTESPERREGISTER + in_quantity * BYTESPERREGISTER)
            {
                // get pool
                outByte[dstIndex] = cardHold[srcIndex];
                srcIndex++;
                dstIndex++;
            }
            return outByte;
        }

        /// <summary>
        /// Gets raw byte array and parce it.
        /// </summary>
        /// <param name="data">Raw byte array.</param>
        public void parceIt(byte[] data)
        {
            // Replies that arrive before the elements setter or Load has set inited are ignored.
            if (!inited) return;
            Singleton_TextHandler handler = Singleton_TextHandler.GetInstance();
            // data[1] holds the reply's function code; the two read codes store data, and the
            // other codes only track completion.
            if (data[1] == (byte)e_type_func.READHOLD | data[1] == (byte)e_type_func.READINPUT)//чтение
            {
                /*Если размер не будет соответствовать, то он выпадет, если прервать запись в конфигурационный файл во время сохранения*/
                if (index + data.Length - 5 > cardHold.Length)
                    return;
                // The payload starts at data[3] and the last two bytes are left out, so a reply of
                // n bytes stores n - 5 bytes from index on. For example, a 9-byte reply for two
                // registers fills index to index + 3.
                int i = 3, j = 0;
                for (; i < data.Length - 2; i++)
                {
                    // put to a back
                    cardHold[index + (j++)] = data[i];
                }
                // allSent is raised by parcel.allSended once the last command has gone out, so the
                // reply handled while it is set is taken as the final one and starts the file
                // step.
                if (allSent)
                {
                    allSent = false;
                    if (_mode == Mode.VERIFY)
                        checkFileWithDev();
                    else
                        SaveFile();
                }
                // bar belongs to the UI thread, so progress is posted through the dispatcher from
                // this receive path.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,new Action(delegate
                {
                    bar.Value += 1;
                }));
            }
            else if (data[1] == (byte)e_type_func.WRITEMULTI | data[1] == (byte)e_type_func.WRITESINGLE)//запись
            {
                // The reply handled while allSent is set marks the load as done, and verification
                // then starts by rereading the same registers.
                if (allSent)
                {
                    allSent = false;
                    _done = true;
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                    {
                        bar.Value = 0;
                    }));
                    // verifyConstants switches _mode to VERIFY, so the read replies that follow
                    // end in checkFileWithDev instead of SaveFile.
                    verifyConstants();

                }
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                {
                    bar.Value += 1;
                }));
            }
            else if(data[1]==(byte)e_type_func.READFLAG)
            {
                /*чтение 1 регистра - для счетчиков устанволенных*/
                if (allSent)
                {
                    // This code stores no bytes and only handles completion and progress, the same
                    // way as the read branch.
                    allSent = false;
                    if (_mode == Mode.VERIFY)
                        checkFileWithDev();
                    else
                        SaveFile();
                }
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                {
                    bar.Value += 1;
                }));
            }
            else if (data[2] == 5)
            { parcel.Current -= 1; }
            else
            {
                // if accured error then create information window and send it to device's card.
                WrongCommandToDeviceArgs args = new WrongCommandToDeviceArgs
                {
                    caption = handler.GetText("WrongInquire"),
                    errorCode = data[2]
                };
                // The error code passed on is the byte at data[2] of the reply.
                wrongCommand(this, args);
            }
        }




        #endregion Operates

        private void v_Note_GotFocus(object sender, RoutedEventArgs e)
        {


        }

        /*Подготавливаем пакеты*/
        private void ConfigureParcel()
        {
            Singleton_COMport io = Singleton_COMport.GetInstance();
            // A new Parcel is built on every call, with no register ceiling and the current send
            // interval and request length.
            parcel = new Parcel (io){maxLenforInquire = this.maxLengthofInqure,IntervalOfSleep=SendTimeout, higestRegister=Int32.MaxValue};
            parcel.maxAttemptToSend = 200;
            // The receiver is saved only on the first call, so a later call, such as the one that
            // follows a load and starts verification, keeps the one in place before this window.
            if (oldHandlerPort == null) oldHandlerPort = io.handler;
            parcel.SetReceiver(parceIt);
            // Each send event updates index, so that parceIt stores each reply at the offset of
            // its own request.
            io.OnSendCommandEvent += (port_OnSendCommandEvent);
            // When the parcel reports that everything has been sent, it stops and flags allSent;
            // parceIt finishes the operation on the reply handled next.
            parcel.allSended += ((parc,e) =>
                                     {
                                         parcel.Enabled = false;
                                         allSent = true;
                                     });
        }

        public void port_OnSendCommandEvent(object sender, EventsConversation e)
        {
            // parceIt uses this value as the byte offset in cardHold for the next read reply.
            index = e.ind;
        }


        /// <summary>
        /// Sets array of bytes to save.
        /// </summary>
        /// <param name="cardHold">Array of bytes to save.</param>
        public void setBytesArray(byte[] cardHold)
        {
            // Supplies the data when no device read runs, as in SAVEFROMSIM, where prepareToSave
            // saves this array directly.
            this.cardHold = cardHold;
        }

        /// <summary>
        /// Descripted what kind of registers will be load or saved.
        /// </summary>
        public SimpleElement<s_registr>[] elements
        {
            get { return this._elements.Keys.ToArray(); }
            set
            {
                if (value != null)
                {
                    foreach (SimpleElement<s_registr> item in value)
                    {
                        // Password elements are never offered, and elements without registers are
                        // skipped.
                        if (item is Passwd<s_registr>)
                            continue;
                        if (item != null && item.po_registr != null)
                        {
                            // The checkbox is filled in later by CreateCheckBoxes; Add throws if
                            // the same element appears twice.
                            this._elements.Add(item,null);
                        }
                    }
                    // Setting inited lets parceIt accept replies; the checkboxes are built right
                    // after the elements are stored.
                    inited = true;
                    CreateCheckBoxes();
                }
                else
                    throw new NullReferenceException(Singleton_TextHandler.GetInstance().GetText("NullReferenceExcConsts"));
            }
        }

        private void prepareToSave(int count)
        {
            // Sized from the checked count that OkButton_Click found; j advances only for boxes
            // that map to an element.
            _cardToDo = new SaveRegs[count];
            ArrayList regsToRead = new ArrayList();
            for (int i = 0, j = 0; i < v_content.Children.Count; i++)
            {
                if (v_content.Children[i].GetType() == typeof (CheckBox))
                {
                    if ((v_content.Children[i] as CheckBox).IsChecked == true)
                    {
                        string caption = (string) (v_content.Children[i] as CheckBox).Content;
                        SimpleElement<s_registr> element = GetElementByCheckBox(v_content.Children[i] as CheckBox);
                        if (element != null)
                        {
                            _cardToDo[j] = new SaveRegs {ps_caption = caption, _regs = element.po_registr};
                            for (int k = 0; k < _cardToDo[j]._regs.Length; k++)
                                regsToRead.Add(_cardToDo[j]._regs[k]);
                            j++;
                        }
                    }
                }
            }
            // SAVEFROMSIM skips the device and saves the array from setBytesArray; without that
            // array nothing is saved.
            if (_mode != Mode.SAVEFROMSIM)
            {
                ConfigureParcel();


                // The reads cover every register of every chosen group, and the progress bar
                // counts one step per queued command.
                Card.GenerateReadCommands((s_registr[])regsToRead.ToArray(typeof(s_registr)), parcel);
                this.bar.Maximum = parcel.Count;
                parcel.Enabled = true;

                // A new buffer of quantityOfReceiveArray bytes takes the read replies, indexed by
                // register address.
                cardHold = new byte[quantityOfReceiveArray];
            }
            else
            {
                if(cardHold!=null)
                    SaveFile();
            }
        }

        /// <summary>
        /// Maps a checkbox back to its element by comparing references; returns null for a box not
        /// found in _elements.
        /// </summary>
        private SimpleElement<s_registr> GetElementByCheckBox(CheckBox box)
        {
            foreach (var item in _elements)
            {
                if (item.Value == box)
                    return item.Key;
            }
            return null;
        }

        /// <summary>
        /// Converts array of bytes from device to save form and saves it to file.
        /// </summary>
        private void SaveFile()
        {
            // Runs on the receive path from parceIt, so closing the window is posted to the
            // dispatcher.
            bool result = SaveToFile(PrepareSaveRegs(), path);
            if (_alarmEvent != null)
                _alarmEvent(string.Empty, result);
            Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(delegate
                {
                    // _done is set on the UI thread just before DestroyWnd reads it to choose the
                    // result text.
                    _done = result;
                    DestroyWnd();
                }));
        }


        /// <summary>
        /// Sorts an array of registers and writes appraiating to this registers bytes from array of bytes from card memory.
        /// </summary>
        private ToSave PrepareSaveRegs()
        {
            // Gives each group one byte array per register, cut from cardHold at that register's
            // own address, so values[i] lines up with _regs[i] in the file.
            foreach (SaveRegs item in _cardToDo)
            {
                item.values = new byte[item._regs.Length][];

                for (int i = 0; i < item._regs.Length; i++)
                {
                    item.values[i] = getPool(item._regs[i].i_start, item._regs[i].i_quantity);
                }
            }
            // Author is the user name from the environment, and DeviceName is the name that Load
            // later checks against the connected device.
            ToSave toFile = new ToSave { regs = _cardToDo , Autor = Environment.UserName, DeviceName = Devices.device_name};
            // The note text lives on the UI thread; Wait blocks the caller until it has been
            // copied.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(delegate { toFile.Note = v_Note.Text; })).Wait();
            return toFile;
        }

        /// <summary>
        /// Write current settings to file.
        /// </summary>
        /// <param name="toSave">ToSave object</param>
        /// <param name="in_path">Full path to file</param>
        public static bool SaveToFile(object toSave, String in_path)
        {
            FileStream fs = null;
            Singleton_Logs log = Singleton_Logs.GetInstance();
            try
            {
                // FileMode.Create replaces an existing file at the path.
                fs = new FileStream(in_path, FileMode.Create);
                // serializing a object to the file
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(fs, toSave);
                fs.Close();
                return true;
            }
            catch (Exception)
            {
                // Any failure closes the stream, shows a message box and returns false instead of
                // throwing.
                if (fs != null)
                    fs.Close();
                Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
                string msg = textHandler.GetText("RecToFileError");
                string caption = textHandler.GetText("AttemptCrushed");
                MessageBox.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// Same as the path overload but writes to an open stream, which is closed on both success
        /// and failure.
        /// </summary>
        public static bool SaveToFile(object toSave, FileStream stream)
        {
            Singleton_Logs log = Singleton_Logs.GetInstance();
            try
            {

                // serializing a object to the file
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(stream, toSave);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (stream != null)
                    stream.Close();
                Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
                string msg = textHandler.GetText("RecToFileError");
                string caption = textHandler.GetText("AttemptCrushed");
                MessageBox.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// This method was written for eventUpdater. Does the same as a OkButton_Click.
        /// </summary>
        public void saveHidden()
        {
            // Runs the same path as the OK button, including the file dialog for the save modes.
            OkButton_Click(this, new RoutedEventArgs());
        }


        /// <summary>
        /// Open file.
        /// </summary>
        /// <returns>If it's ok - true, else - false.</returns>
        public bool Load()
        {
            // path must be set beforehand; errors from opening or deserializing the file are not
            // caught here.
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            // SavedFileBinder decides how the types stored in the file are resolved during
            // deserialization.
            BinaryFormatter bf = new BinaryFormatter { Binder = new SavedFileBinder() };
            ToSave loadedRegs = (ToSave)bf.Deserialize(fs);
            bool canOpen = false;
            // A file with no device name is treated as an EV200_V8 file.
            if(loadedRegs.DeviceName==null)
                loadedRegs.DeviceName = "EV200_V8";
            // A file is accepted in three ways: both names contain EV200_V8 in any case, a mapper
            // exists for the file's device, or the names match exactly. For example, device
            // EV200_V8_X with a file from ev200_v8 passes the first way, and access becomes 6
            // because the names differ.
            if (Devices.device_name.ToUpper().IndexOf("EV200_V8") >= 0 && loadedRegs.DeviceName.ToUpper().IndexOf("EV200_V8") >= 0)
            {
                canOpen = true;
                access = (loadedRegs.DeviceName.ToUpper() == Devices.device_name.ToUpper()) ? access : 6;
                NotCheckedRegisters = notCheckedRegistersAllDevs["EV200_V8"];

            }
            else if ((mapper != null) && mapper.MapExist(loadedRegs.DeviceName))
            {
                canOpen = true;

                foreach (var item in loadedRegs.regs)
                {
                    // The mapper rewrites each group's registers from the file's device into this
                    // device's layout.
                    item._regs = mapper.TransformRegs(item._regs, loadedRegs.DeviceName);

                }
                // Drops a _sim suffix before the lookup; for example, EM260_sim becomes EM260.
                // Index > 1 requires at least two characters before the suffix.
                int Index = loadedRegs.DeviceName.IndexOf("_sim");
                string dir_name = loadedRegs.DeviceName;
                if (Index > 1)
                    dir_name = dir_name.Remove(Index);
                // Device names without an entry get an empty array, so every load checkbox starts
                // checked.
                NotCheckedRegisters = (notCheckedRegistersAllDevs.ContainsKey(dir_name.ToUpper())) ? notCheckedRegistersAllDevs[dir_name.ToUpper()] : new int[0];
            }
            else if (loadedRegs.DeviceName == Devices.device_name)
            {
                canOpen = true;
                NotCheckedRegisters = (notCheckedRegistersAllDevs.ContainsKey(loadedRegs.DeviceName.ToUpper())) ? notCheckedRegistersAllDevs[loadedRegs.DeviceName.ToUpper()] : new int[0];
            }
            if (canOpen)
            {
                // Filtering happens before the checkboxes are built; in VERIFY mode _cardToDo is
                // filled but no checkboxes are created.
                _cardToDo = PrepareToLoad(loadedRegs.regs);
                if (_mode == Mode.LOAD | _mode == Mode.LOADHIDDEN)
                {
                    v_Note.Text = loadedRegs.DeviceName + ": " + loadedRegs.Note;
                    CreateCheckBoxes();
                    ch_all.IsEnabled = true;
                }
                inited = true;
                fs.Close();
                return true;
            }
            else
            {
                fs.Close();
                Singleton_TextHandler t = Singleton_TextHandler.GetInstance();
                Singleton_Logs log = Singleton_Logs.GetInstance();
                // A rejected file is logged with its device name, and the caller gets false.
                log.AddAlarmEvent((t.GetText("WrongDeviceNameOpen") + " (" + loadedRegs.DeviceName + " )"));
                return false;
            }
           
        }

        /// <summary>
        /// Filter all regs from a saved in file according to mode(AT/user) setted on head window.
        /// </summary>
        /// <param name="avaibleRegs">Registers, that saved in file (if avaible).</param>
        /// <returns>Filtered register's array.</returns>
        private SaveRegs[] PrepareToLoad(SaveRegs[] avaibleRegs)
        {
            ArrayList liResult = new ArrayList();
            ArrayList added = new ArrayList();
            for (int i = 0; i < avaibleRegs.Length; i++)
            {
                // Empty groups are dropped. A group is also skipped when its first register
                // already appeared, by Contains, in an earlier accepted group.
                if (avaibleRegs[i]._regs.Length != 0 && !added.Contains(avaibleRegs[i]._regs[0]))
                {
                    // Groups whose first register has a level above access are left out of the
                    // load.
                    if (avaibleRegs[i]._regs[0].level > access)
                        continue;
                    liResult.Add(avaibleRegs[i]);
                    added.AddRange(avaibleRegs[i]._regs);
                }
            }
            return (SaveRegs[]) liResult.ToArray(typeof (SaveRegs));
        }

        /// <summary>
        /// Generates commands to write in a device.
        /// </summary>
        private void GenerateCommandsForLoad()
        {
            Dictionary<s_registr, byte[]> registersWithValues = new Dictionary<s_registr, byte[]>();
            for (int i = 0; i < _cardToDo.Length; i++)
            {
                for (int j = 0; j < _cardToDo[i]._regs.Length; j++)
                {
                    // Add throws if the same register sits in two chosen groups, because
                    // PrepareToLoad only compares first registers.
                    registersWithValues.Add(_cardToDo[i]._regs[j], _cardToDo[i].values[j]);
                }
            }
            ConfigureParcel();

            // Each byte array must line up with its register, as PrepareSaveRegs wrote them.
            Card.GenerateWriteMultiPlyRegistersCommands(registersWithValues, parcel);
            this.bar.Maximum = parcel.Count;
            parcel.Enabled = true;
        }

        /// <summary>
        /// This method was written for eventUpdater. Does the same as a OkButton_Click.
        /// </summary>
        public void LoadHidden()
        {
            OkButton_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Verifies a registers in file whith in memory of device.
        /// </summary>
        public void verifyConstants()
        {
            // The mode stays VERIFY, so the read replies that follow go to checkFileWithDev.
            _mode = Mode.VERIFY;
            ArrayList regsToInquire = new ArrayList();
            // A file of another device is refused by Load, which logs why; verification ends here
            // and the window closes as soon as it is shown.
            if(_cardToDo==null && !Load())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Close));
                return;
            }
            foreach (var item in _cardToDo)
            {
                regsToInquire.AddRange(item._regs);
            }
            
            // Called from the receive path after the last write, so the parcel setup and progress
            // bar are posted to the UI thread.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
            { 
            ConfigureParcel();
            Card.GenerateReadCommands((s_registr[]) regsToInquire.ToArray(typeof (s_registr)), parcel);
            parcel.Enabled = true;
            bar.Maximum = parcel.Count;
            }));
            
            // New buffer for the reread replies, indexed by register address like a save.
            cardHold = new byte[quantityOfReceiveArray];

        }

        private void checkFileWithDev()
        {
            // getPool reads cardHold inside the posted delegate, so the comparison uses the buffer
            // as it stands when the delegate runs.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
            {
                ArrayList diff = new ArrayList();
                StackPanel content = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(10),
                    Background = Brushes.White,
                };
                foreach (var item in _cardToDo)
                {
                    for (int i = 0; i < item._regs.Length; i++)
                    {
                        var reg = item._regs[i];
                        var bytesInFile = item.values[i];
                        var bytesFromDev = getPool(reg.i_start, reg.i_quantity);
                        // A group is listed once, at its first register whose bytes differ between
                        // the file and the device.
                        if (!bytesInFile.SequenceEqual(bytesFromDev))
                        {
                            diff.Add(item);
                            Label label = new Label
                            {
                                FontSize = 14,
                                Style = (Style)(Application.Current.Resources["DeviceLabel"]),
                                Content = item.ps_caption,
                                Margin = new Thickness(5, 0, 0, 0)
                            };
                            content.Children.Add(label);
                            break;
                        }
                    }
                }
                Singleton_TextHandler t = Singleton_TextHandler.GetInstance();
                // The window is shown even when no group differs, with an empty list.
                InformationWnd infoWnd = new InformationWnd(t.GetText("notVerify"), content, InformationWndType.INFO)
                {
                    Title = t.GetText("deviceFileDiffer"),
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                // Closing the report runs DestroyWnd, which restores the port and closes this
                // window.
                infoWnd.Closed += infoWnd_Closed;
                infoWnd.ShowDialog();
            }));
        }

        void infoWnd_Closed(object sender, EventArgs e)
        {
            DestroyWnd();
        }

        private void v_timeout_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            int res;
            // Only the typed fragment is checked. A non-digit clears the box, marks it red and
            // disables OK; this handler does not change SendTimeout.
            if (!int.TryParse(e.Text, out res))
            {
                (sender as TextBox).Text = "";
                (sender as TextBox).BorderBrush = Brushes.Red;
                butOk.IsEnabled = false;
            }   
            else
            {
                (sender as TextBox).BorderBrush = (Brush)Application.Current.FindResource("NormalBorderBrush");
                butOk.IsEnabled = true;
            }
        }


    }
}
