/*
 * Connects the main window's commands to a Modbus controller and to optional protocol extensions.
 * The constructor builds the controller and, outside the customer version, creates the HART and
 * many-devices extensions by reflection, adding each one's tab to the window. A click on an
 * extension tab's connect button and a call to ConnectDev both clear the isActive flag on every
 * extension and on the controller. Dialog operations (save, load, verify, Excel report) call
 * SwitchOffCard first and, in most paths, SwitchOnNormalPlay afterwards. Device searching and
 * playback configure, open and close the shared COM port singleton.
 */
using System;
using System.Collections.Generic;

using System.IO.Ports;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Integrator.HighLevel;
using Integrator.Interface;
using Integrator.lowLevel;


namespace Integrator 
{
    class Bridge
    {
        private ControllerModBus controllerModBus;
        private MainWindow window;
        private Singleton_Logs log = Singleton_Logs.GetInstance();
        /// <summary>
        /// Stays empty in the customer version; otherwise it holds the extensions built in the
        /// constructor, in creation order.
        /// </summary>
        private List<IProtocolExtension> extensions = new List<IProtocolExtension>();

        public Bridge(MainWindow window)
        {
            this.window = window;
            controllerModBus = new ControllerModBus(window);

            if (!MainWindow.isCustomerVersion)
            {

                extensions = new List<IProtocolExtension>();
                IProtocolExtension hartExt = createExtObject(typeof(Integrator.Ext.HartExtension));
                extensions.Add(hartExt);

                IProtocolExtension manyDevicesExt = createExtObject(typeof(ManyDevicesExtension));
                extensions.Add(manyDevicesExt);
            }
        }

        /// <summary>
        /// Receives every Button.Click that bubbles out of an extension's tab; only the button
        /// named connectBtn clears the active flags.
        /// </summary>
        private void tabButtonClick(object sender, RoutedEventArgs e){
            if (e.Source is Button && ((Button)e.Source).Name == "connectBtn"){
                clearActiveProtocolFlag();
            }
        }

        private void MainTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            clearActiveProtocolFlag();
        }

        /// <summary>
        /// Resets isActive on each extension and on the Modbus controller, so that none of them is
        /// flagged active after the call.
        /// </summary>
        public void clearActiveProtocolFlag()
        {
            var mainTree = window.MainTree;
            if (extensions != null)
            {
                foreach (var ext in extensions)
                {
                    ext.isActive = false;
                }
            }
            controllerModBus.isActive = false;
        }
        public void SearchDevices(string ComPortName, string BaudRate, int stopBits, int parity, int userAddr)
        {
            Singleton_COMport COMport = Singleton_COMport.GetInstance();
            // Any stopBits value other than 0 selects two stop bits. Parity codes 0 to 4 map to
            // None, Odd, Even, Mark and Space, and any other code keeps None; for example,
            // stopBits 1 with parity 2 gives Two and Even.
            StopBits portStopBits = stopBits == 0? StopBits.One: StopBits.Two ;
            Parity portParity=Parity.None;
            switch (parity)
            {
                case 0: portParity = Parity.None; break;
                case 1: portParity = Parity.Odd; break;
                case 2: portParity = Parity.Even; break;
                case 3: portParity = Parity.Mark; break;
                case 4: portParity = Parity.Space; break;
            }
            // BaudRate must be a decimal integer string, because Int32.Parse throws on anything
            // else, and it does so before the port or the user address is changed.
            COMport.Setting(ComPortName, Int32.Parse(BaudRate), portStopBits, portParity);
            controllerModBus.userAddress = userAddr;
            
           

            controllerModBus.SearchDevices();

        }
        public void ConnectDev(int i)
        {
            // Clears every protocol's active flag before the Modbus controller connects the device
            // at index i.
            clearActiveProtocolFlag();
            controllerModBus.connectDevice(i);
        }
        
        public void SaveConsts()
        {
            // Polling is switched off while the save dialog runs, and at the end it is switched
            // back on only outside simulation mode.
            controllerModBus.SwitchOffCard();
            Mode mode = Mode.SAVE;
            // In simulation mode the dialog uses SAVEFROMSIM, and below its bytes are set from
            // map03 of the simulation state read from the card.
            if (controllerModBus._mode == ModelMode.SIMULATION)
            {
                mode = Mode.SAVEFROMSIM;
            }
            
            // The buffer size is the holding register count times bytes per register; the 6 sits
            // in the argument that LoadConsts fills with the user's access level.
            var saveW = new SaveLoadConst(mode, controllerModBus.lengthHoldRegs * s_registr.bytesBerRegister, 6)
            {
                Owner = Application.Current.MainWindow,
                maxLengthofInqure= controllerModBus.maxLengthOfInquire,
                elements =controllerModBus.GetSimpleElementsWithRegs(true)
            };
            // The note shows the active Modbus id and is disabled, so it cannot be edited in the
            // dialog.
            saveW.v_Note.Text = controllerModBus.ActiveModbusId;
            saveW.v_Note.IsEnabled = false;
            if (controllerModBus._mode == ModelMode.SIMULATION)
            {
                SimulatingState simulatedState = controllerModBus.getSimulationStateFromCard();
                saveW.setBytesArray(simulatedState.map03);
            }
            saveW.ShowDialog();
            var textHandler = Singleton_TextHandler.GetInstance();
            // done is read after the modal dialog closes, and any outcome other than done logs the
            // cancel text.
            if (saveW.done)
            {
                log.AddAlarmEvent(textHandler.GetText("SaveConstsSuccess"));
            }
            else
            {
                log.AddAlarmEvent(textHandler.GetText("SaveConstsCanceled"));
            }
            saveW = null;
            if (controllerModBus._mode != ModelMode.SIMULATION)
            {
                controllerModBus.SwitchOnNormalPlay();
            }
        }

        
        public void LoadConsts(string path)
        {
            // An access level of 0 aborts the load: an alarm is logged and polling resumes before
            // returning.
            controllerModBus.SwitchOffCard();
            int access = controllerModBus.access;
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
            if (access == 0)
            {
                log.AddAlarmEvent(textHandler.GetText("TooLowAccessLevel"));
                controllerModBus.SwitchOnNormalPlay();
                return;
            }
            var elements = controllerModBus.GetSimpleElementsWithRegs(true);
            List<int> storeHoldRegsIndexes = new List<int>();
            List<int> readOnlyHoldRegsIndexes = new List<int> ();
            
            // Because of the else-if, only elements that are not read-only and are marked
            // isUncheckForLoadConstants contribute their start registers to ReadOnlyIds; read-only
            // elements go into storeHoldRegsIndexes instead.
            foreach(var element in elements) 
            { 
                if (element.isReadOnly)
                {
                   foreach(var reg in element.po_registr)
                    {
                        storeHoldRegsIndexes.Add(reg.i_start);
                    }                   
                }
                else if(element.isUncheckForLoadConstants)
                {
                    foreach (var reg in element.po_registr)
                    {
                        readOnlyHoldRegsIndexes.Add(reg.i_start);
                    }
                }
            }

            // SendTimeout is five polling intervals; for example, a TimeInterval of 200 gives
            // 1000.
            var loadW = new SaveLoadConst(Mode.LOAD, controllerModBus.lengthHoldRegs * s_registr.bytesBerRegister, access)
            {
                Owner = Application.Current.MainWindow,
                SendTimeout = controllerModBus.TimeInterval * 5,
                path = path,
                maxLengthofInqure = controllerModBus.maxLengthOfInquire,
                ReadOnlyIds = readOnlyHoldRegsIndexes.ToArray()
            };
            loadW._alarmEvent += (string st, bool result) => { log.AddAlarmEvent(st); };

            // The mapper is assigned before Load is called. When Load returns false the dialog is
            // skipped, but the mode reset and the polling restart below still run.
            loadW.mapper = controllerModBus.GetRegsMapper();
            bool loadSuccess = loadW.Load();
            if (loadSuccess)
            {
                // The controller is in LOADCONSTS mode only while the dialog is open.
                controllerModBus._mode = ModelMode.LOADCONSTS;
                loadW.ShowDialog();
                if (loadW.done)
                {
                    log.AddAlarmEvent(textHandler.GetText("LoadConstSuccess"));
                }
                else
                {
                    log.AddAlarmEvent(textHandler.GetText("LoasConstsCanceled"));
                }
            }
            // The mode ends as CONNECTED and polling resumes, whatever mode the controller had
            // before.
            controllerModBus._mode = ModelMode.CONNECTED;
            controllerModBus.SwitchOnNormalPlay();

        }
        
        public void SimulatingWindowOpen(string[] filenames=null)
        {
            controllerModBus.SimulatingWindowOpen(filenames);
        }
        public void RecDevice(string path)
        {
            controllerModBus.startRec(path);
        }

        public void stopRec()
        {
            controllerModBus.stopRec();
        }
        public void clearRec()
        {
            controllerModBus.clearRec();
        }
        
        public void  ResumePlay()
        {
            // Order matters here: the port is opened before playback resumes, and in StopPlay it
            // is closed only after playback stops.
            Singleton_COMport.GetInstance().Open();
            controllerModBus.ResumePlay();
        }
        public void StopPlay()
        {
            controllerModBus.StopPlay();
            Singleton_COMport.GetInstance().Close();
        }

        public void SetSignAfterPoint(int value)
        {
            controllerModBus.numSignAfterPoint = value;
        }

        public void Calibrate()
        {
            controllerModBus.Calibrate();
        }

        public void reportExcel()
        {
            // Polling is switched back on only when the report dialog ends with done outside
            // simulation; a report that is not done leaves polling off.
            controllerModBus.SwitchOffCard();
            Integrator.HighLevel.ExcelReport excel = Integrator.HighLevel.ExcelReport.getInstance(controllerModBus);
            excel.Owner = System.Windows.Application.Current.MainWindow;
            excel.ShowDialog();
            if(excel.done && controllerModBus._mode!=ModelMode.SIMULATION)
            {
                controllerModBus.SwitchOnNormalPlay();
            }
        }
        public void changeTimeInterval(int timeInterval, string ComPortName=null, string BaudRate = null, StopBits stopBits = StopBits.One, Parity parity = Parity.None)
        {
            // The port is reconfigured only when both name and baud rate are given, with the line
            // settings chosen on the Connection tab.
            if(ComPortName!=null && BaudRate != null)
            {
                Singleton_COMport.GetInstance().Setting(ComPortName, Int32.Parse(BaudRate), stopBits, parity);
            }
            controllerModBus.TimeInterval = timeInterval;
        }
        public void closing()
        {
            // Stops an active recording and writes the settings when the window closes.
            if (controllerModBus.rec) controllerModBus.stopRec();
            Config.GetInstance().Dispose();
        }
        /// <summary>
        /// Creates an extension by reflection. A constructor taking (MainWindow, IParcel) is
        /// preferred and receives the window and a new Parcel; otherwise a parameterless
        /// constructor is used, and NotSupportedException is thrown when neither exists. A null
        /// type throws an Exception carrying the localized ExtensionNotFound text.
        /// </summary>
        protected virtual IProtocolExtension createExtObject(Type extClass)
        {
            if (extClass != null)
            {
                Type[] parameterTypes = { typeof(MainWindow), typeof(IParcel) };
                ConstructorInfo constructor = extClass.GetConstructor(parameterTypes);
                object[] arguments;
                if (constructor == null)
                {
                    constructor = extClass.GetConstructor(new Type[] { });
                    arguments = new object[] { };
                    if (constructor == null)
                    {
                        throw new NotSupportedException();
                    }
                }
                else
                {
                    
                    // Each extension gets its own Parcel, allowing five send attempts with
                    // isTimeOutChange turned off.
                    var parcel = new Parcel()
                    {
                        isTimeOutChange = false, 
                        maxAttemptToSend =5, 
                    };     

                    arguments =  new object[] { window, parcel}; 
                }
                // The constructed object must implement IProtocolExtension, or the cast throws
                // InvalidCastException.
                IProtocolExtension ext = (IProtocolExtension)constructor.Invoke(arguments);
                // The extension's tab is wired to tabButtonClick and appended to the window's tab
                // container, so the tabs appear in creation order.
                TabItem topPanel = ext.getTopPanelContent();
                topPanel.AddHandler(Button.ClickEvent, new RoutedEventHandler(tabButtonClick));
                window.v_tabContainer.Items.Add(topPanel);
                return ext;
            }
            else
            {
                throw new Exception(Singleton_TextHandler.GetInstance().GetText("ExtensionNotFound"));
            }
        }

        public void exportGraph(int id)
        {
            controllerModBus.exportGraphValues(id);
        }

        /// <summary>
        /// verifyConstants runs before the modal dialog is shown. Afterwards the mode is set to
        /// CONNECTED and polling resumes unconditionally.
        /// </summary>
        public void verifyDevConsts(string path)
        {
            controllerModBus.SwitchOffCard();

            // Uses the same buffer size and fixed 6 as SaveConsts, in a fixed 500 by 150 window.
            SaveLoadConst verify = new SaveLoadConst(Mode.VERIFY, controllerModBus.lengthHoldRegs * s_registr.bytesBerRegister, 6)
            {
                Owner = System.Windows.Application.Current.MainWindow,
                path = path,
                maxLengthofInqure = controllerModBus.maxLengthOfInquire,
                Width = 500,
                Height = 150
            };

            // Alarm texts raised by the dialog go to the log, and the bool result is ignored.
            verify._alarmEvent += (string st, bool result) => { log.AddAlarmEvent(st); };

            verify.mapper= controllerModBus.GetRegsMapper();
            verify.verifyConstants();
            
            verify.ShowDialog();
            controllerModBus._mode = ModelMode.CONNECTED;
            controllerModBus.SwitchOnNormalPlay();

        }
    }
}
