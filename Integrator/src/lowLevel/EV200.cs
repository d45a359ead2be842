/*
 * Runs a nine-step calibration wizard for the device over the COM port singleton. Each step either
 * builds a CalibratorViewGrid screen or returns null, in which case a callback later calls
 * NextCalibratorView or RepeatCalibratorStep. Steps queue register reads and writes on _outparcel
 * and set enabledSending. A handler on allSended then empties the queue and stops sending, so each
 * batch goes out once. Values read back are taken from the _answer cache and feed the later
 * screens: temperature check, optional backup of constants, loading constants from a file, a Qmax
 * check that can rescale kf, and a multipoint correction table. That table is merged with the
 * device's table for the current medium, written back, plotted, and followed by a temperature
 * range write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Threading;
using Spectr;
using Integrator.HighLevel;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Card whose calibration is the step sequence held in steps. Every register it touches is
    /// found with findRegister and READHOLD.
    /// </summary>
    class EV200 : Card
    {
        /// <summary>
        /// A step gets the input elements of the previous screen and returns the next screen, or
        /// null when that screen will come from a callback.
        /// </summary>
        delegate CalibratorViewGrid CalibratorStep(List<FrameworkElement> args = null);
        /// <summary>
        /// 25 degrees is the default for SetTemperatureForCalibrator and also the offset that step
        /// 8 adds to the lower bound of the chosen range.
        /// </summary>
        protected const double OPTIMAL_TEMPERATURE_CALIBRATION = 25;
        /// <summary>
        /// Calibration is offered only when the card is not simulated. Assigned values are ignored.
        /// </summary>
        public override bool isCalibrate { get { return !isSim; } set { } }

        /// <summary>
        /// These start register numbers are all -1 in this class and are passed to findRegister as
        /// they stand. ammount_registers_correction_table sets the length of the merged table in
        /// uniteCorrectionTables, and four times it gives the byte count that clearCorrectionTable
        /// zeroes.
        /// </summary>
        protected int start_temperature = -1,//начальный регистр с температурой 32 бит флоат
                    start_kf = -1,//начальный регистр с коэффициентом преобразования
                    start_Qmax = -1,//начальный регистр с вводимым Qmax для калибровки
                    start_weight_impulse = -1,//начальный регистр с весом одного импульса
                    start_correction_table_liquid = -1,//начальный регистр с корректировочной таблицей для жидкости
                    start_correction_table_gas = -1,//начальный регистр с корректировочной таблицей для газа
                    ammount_registers_correction_table = -1,//количество регистров в корректировочной таблице
                    start_register_medium = -1;//регистр с информацией о типе используемой среды
        /// <summary>
        /// Each step's index is its slot in this array. GetCountCalibratorSteps reports the array
        /// length, so a new step needs both a larger array and an assignment.
        /// </summary>
        public EV200()
            : base()
        {
            steps = new CalibratorStep[9];
            steps[0] = new CalibratorStep(getCalibratorStep0);
            steps[1] = new CalibratorStep(getCalibratorStep1);
            steps[2] = new CalibratorStep(getCalibratorStep2);
            steps[3] = new CalibratorStep(getCalibratorStep3);
            steps[4] = new CalibratorStep(getCalibratorStep4);
            steps[5] = new CalibratorStep(getCalibratorStep5);
            steps[6] = new CalibratorStep(getCalibratorStep6);
            steps[7] = new CalibratorStep(getCalibratorStep7);
            steps[8] = new CalibratorStep(getCalibratorStep8);
        }
        //копирование байтов с регистров в одномерный массив в заданном порядке
        protected byte[] getRegisterBytes(s_registr[] regs)
        {
            // Offsets into the raw answer are register numbers times bytesBerRegister. A register
            // with i_start 10 and i_quantity 2 takes 2*bytesBerRegister bytes starting at offset
            // 10*bytesBerRegister, and the ranges are appended in array order.
            ArrayList bytesValue = new ArrayList();
            for (int i = 0; i < regs.Length; i++)
            {
                IEnumerator enumeratorRegisterBytes = _answer.getRawBytes(regs[i].i_start * s_registr.bytesBerRegister,
                                                         regs[i].i_quantity * s_registr.bytesBerRegister,
                                                         regs[i].type).GetEnumerator();
                while (enumeratorRegisterBytes.MoveNext())
                {
                    bytesValue.Add(enumeratorRegisterBytes.Current);
                }
            }
            // The ArrayList holds boxed bytes, and ToArray(typeof(byte)) unboxes them into a
            // byte[]. An empty regs array gives an empty result.
            return (byte[])(bytesValue.ToArray(typeof(byte)));
        }

        //получить один экран калибратора с номером stepNum
        //args - список фреймворк-элементов экрана калибратора под номером stepNum-1.
        public override CalibratorViewGrid getCalibratorStep(int stepNum, CalibratorButtonClickArgs e)
        {
            // A step returns null when its screen is shown later from a callback or when it
            // repeats itself, so stepNo is only set on a real screen. A screen that a step takes
            // from an inner getCalibratorStep call (step 5 going back to step 2) keeps that number.
            CalibratorViewGrid view = steps[stepNum](e.data);
            if (view != null && view.stepNo == 0)
            {
                view.stepNo = stepNum;
            }
            return view;
        }
        /// <summary>
        /// Intro screen. It also hooks the stop-after-batch handler and queues the reads that step
        /// 1 and later steps rely on.
        /// </summary>
        CalibratorViewGrid getCalibratorStep0(List<FrameworkElement> args)
        {
            // Unhooked in step 8, getCalibratorStepLast and CalibratorClose. Each visit to step 0
            // adds one subscription, and each -= removes one.
            _outparcel.allSended += new allCommandsSended(clearQueueAndStopSending);
            CalibratorButtons[] buttons = new CalibratorButtons[2] { CalibratorButtons.NEXT, CalibratorButtons.CANCEL };
            CalibratorViewGrid res = new CalibratorViewGrid(buttons, 2, 1);
            Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
            res._header = texts.GetText("headerStep0EV200V8");
            TextBlock tb = new TextBlock() { TextWrapping = TextWrapping.WrapWithOverflow, Text = texts.GetText("Calibrator_ev200-8_step1"), FontSize = 16 };
            Grid.SetColumn(tb, 0);
            Grid.SetColumnSpan(tb, 2);
            Grid.SetRow(tb, 0);
            res.Children.Add(tb);
            // The reads are queued while the intro is shown, so that step 1 finds the temperature,
            // medium, correction tables and kf in the answer cache.
            PrepareForStep1();
            return res;
        }
        /// <summary>
        /// Runs when the out-parcel reports every queued command sent. The queue is emptied and
        /// sending stops, so nothing is re-sent until a step sets enabledSending again. The pair of
        /// ints from the event is not used.
        /// </summary>
        void clearQueueAndStopSending(object sender, KeyValuePair<int, int> nums)
        {
            _outparcel.ClearCommandsQueue();
            enabledSending = false;
        }
        /// <summary>
        /// Both queues are emptied first so that requests left over from earlier screens do not go
        /// out ahead of these reads. The order is temperature, then the medium register and both
        /// tables, then kf.
        /// </summary>
        void PrepareForStep1()
        {
            _outparcel.ClearCommandsQueue();
            _outparcel.ClearHighPriorityQueue();
            InquireOneRegister(start_temperature, e_type_func.READHOLD);
            InquireCorrectionTables();
            InquireOneRegister(start_kf, e_type_func.READHOLD);
            enabledSending = true;
        }
        /// <summary>
        /// Checks the temperature, then offers to back up the device constants. On the normal path
        /// it returns null, and the next screen comes from NextCalibratorView, either at once on No
        /// or from the save callback.
        /// </summary>
        CalibratorViewGrid getCalibratorStep1(List<FrameworkElement> args)
        {
            double temperature = getTemperature();
            Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
            // 0 to 50 inclusive is accepted. 50.5 or -1 asks the user: Yes calls
            // SetTemperatureForCalibrator with 25 and continues, while No closes the wizard and
            // shows the finish screen with no further steps.
            if (temperature < 0 | temperature > 50)
                if (MessageBox.Show(texts.GetText("TemperatureIsWrong"), texts.GetText("TemperatureIsWrongCaption"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    SetTemperatureForCalibrator();
                }
                else
                {
                    CalibratorClose();
                    return getCalibratorStepLast();
                }
            MessageBoxResult result = MessageBox.Show(texts.GetText("SaveConstFileCalibratorV8"), texts.GetText("SaveConstFileCalibratorV8Cap"), MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                // SAVEHIDDEN with a buffer sized for every holding register. The level argument is
                // 6, the same value that access must hold before loading is allowed in
                // Receive_CalibratorStep2.
                SaveLoadConst save = new SaveLoadConst(Mode.SAVEHIDDEN, numberOfHoldRegisters * s_registr.bytesBerRegister, 6)
                {
                    Owner = App.Current.MainWindow,
                    elements = getSimpleElemets(),
                    maxLengthofInqure = maxLengthOfInquire
                };
                // true logs the message and moves on. false logs it with the ErrorDuringSaving
                // prefix, shows an error box and repeats step 1, so the backup question is asked
                // again.
                save._alarmEvent += new SaveLoadConstEvent(
                    delegate(String st, Boolean result)
                    {
                        Singleton_Logs logs_Singleton = Singleton_Logs.GetInstance();
                        if (result)
                        {
                            logs_Singleton.AddAlarmEvent(st);
                            NextCalibratorView();
                        }
                        else
                        {
                            logs_Singleton.AddAlarmEvent(texts.GetText("ErrorDuringSaving") + st);
                            MessageBox.Show(texts.GetText("ErrorDuringSaving"), texts.GetText("error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                            GC.Collect();
                            RepeatCalibratorStep();
                        }
                    });
                save.saveHidden();
            }
            else
                if (result == MessageBoxResult.No)
                {
                    NextCalibratorView();
                }
            return null;
        }
        /// <summary>
        /// Takes the temperature from the answer cache, so it is only as fresh as the read queued
        /// in PrepareForStep1.
        /// </summary>
        protected virtual double getTemperature()
        {
            s_registr reg = findRegister(start_temperature, e_type_func.READHOLD);
            return (double)getDefaultRegisterValue(reg);
        }
        /// <summary>
        /// Asks whether to load constants from a file. It queues reads of Qmax and the pulse-weight
        /// register for step 3.
        /// </summary>
        CalibratorViewGrid getCalibratorStep2(List<FrameworkElement> args)
        {
            s_registr Q = findRegister(start_Qmax, e_type_func.READHOLD);
            Card.GenerateReadCommands(new s_registr[2] { Q, findRegister(start_weight_impulse, e_type_func.READHOLD) }, _outparcel);
            enabledSending = true;
            CalibratorButtons[] buttons = new CalibratorButtons[3] { CalibratorButtons.YES, CalibratorButtons.NO, CalibratorButtons.CANCEL };
            Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
            TextBlock tb = new TextBlock()
            {
                Text = texts.GetText("LoadNormalConsts"),
                TextWrapping = TextWrapping.WrapWithOverflow
            };
            Grid.SetColumn(tb, 0);
            Grid.SetColumnSpan(tb, 2);
            Grid.SetRow(tb, 0);
            CalibratorViewGrid res = new CalibratorViewGrid(buttons, 2, 1);
            res._header = texts.GetText("head_LoadNormalConstsStep1EV200V8");
            res.Children.Add(tb);
            // Yes on this screen is wired to loadConstsCalibrator through yesButClickCalibrator.
            yesButClickCalibrator = new YesButtonCalibrator(loadConstsCalibrator);
            return res;
        }
        //установить температуру для калибратора
        protected virtual void SetTemperatureForCalibrator(double temperature = OPTIMAL_TEMPERATURE_CALIBRATION)
        {
        }
        /// <summary>
        /// In this class it only sets access to 6 and queues nothing. It is called before the code
        /// waits for an access reply.
        /// </summary>
        protected virtual void InquireInitData()
        {
            access = 6;
        }
        /// <summary>
        /// Both queues are cleared and the access inquiry is queued. The COM port handler is then
        /// pointed at Receive_CalibratorStep2, so the next packet, or a null, decides whether the
        /// file may be loaded. That handler stays until step 3 sets _answer.parceIt again.
        /// </summary>
        void loadConstsCalibrator()
        {
            _outparcel.ClearCommandsQueue();
            _outparcel.ClearHighPriorityQueue();
            InquireInitData();
            Singleton_COMport.GetInstance().SetHandler(Receive_CalibratorStep2);
        }
        //процедура разбора информации о доступе для калибратора
        protected virtual void ParsePassWD(byte[] data)
        {
            // The version in this class grants access 6 whatever the data holds.
            access = 6;
        }
        /// <summary>
        /// Port handler for the load path. It first settles access, then either runs the file load
        /// or asks for the jumper and tries again.
        /// </summary>
        void Receive_CalibratorStep2(byte[] data)
        {
            // A null packet counts as access granted.
            if (data == null)
            {
                access = 6;
            }
            else if ((_outparcel.hightPrioritySended) && (data[1] == (byte)e_type_func.READHOLD))
            {
                // Only a reply whose second byte equals the READHOLD function code, arriving once
                // the high-priority queue has gone out, is parsed for access. Other packets leave
                // access as it was.
                ParsePassWD(data);
            }
            if (access == 6)//если выключили перемычку то: этого достаточно.
            {
                Calibrator calibrator = Calibrator.GetInstance();
                OpenFileDialog dlg = new OpenFileDialog()
                {
                    FileName = "",
                    DefaultExt = "em3c",
                    Filter = "Файл констант (.em3c)|*.em3c"
                };
                // ShowDialog returns a nullable bool, and Value is false when the dialog is
                // cancelled. A cancelled dialog repeats step 2.
                if (dlg.ShowDialog().Value)
                {
                    // The load is posted to the calibrator window's dispatcher, because this code
                    // runs from the port's receive handler.
                    calibrator.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(
                            delegate()
                            {
                                // The buffer covers every holding register; access (6 here) is
                                // passed as the level.
                                SaveLoadConst load = new SaveLoadConst(Mode.LOADHIDDEN, numberOfHoldRegisters * s_registr.bytesBerRegister, access)
                                {
                                    Owner = App.Current.MainWindow,
                                    path = dlg.FileName
                                };
                                // done moves to the next screen. Failure logs the body with a
                                // prefix, shows ErrorDuringLoading and repeats step 2.
                                load._alarmEvent += new SaveLoadConstEvent(
                                    delegate(String body, Boolean done)
                                    {
                                        Singleton_Logs logs_Singleton = Singleton_Logs.GetInstance();
                                        logs_Singleton.AddAlarmEvent(body);
                                        if (done)
                                        {
                                            NextCalibratorView();
                                        }
                                        else
                                        {
                                            Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
                                            logs_Singleton.AddAlarmEvent(texts.GetText("ErrorDuringSaving") + body);
                                            MessageBox.Show(texts.GetText("ErrorDuringLoading"), texts.GetText("error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                                            GC.Collect();
                                            RepeatCalibratorStep();
                                        }
                                    });
                                // Load must return true before LoadHidden runs. The result of
                                // LoadHidden arrives through _alarmEvent.
                                if (load.Load())
                                {
                                    load.LoadHidden();
                                }
                                else
                                {
                                    // A file the device cannot take shows step 2 again.
                                    MessageBox.Show("Error, loadConsts.LoadHidden() is failed", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                                    RepeatCalibratorStep();
                                }
                            }));
                }
                else
                {
                    calibrator.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(
                            delegate()
                            {
                                RepeatCalibratorStep();
                            }));
                }
            }
            else
            {
                // Without access the user is asked to switch the jumper. OK queues the inquiry
                // again and waits for the next reply, while Cancel returns and leaves this handler
                // on the port.
                Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
                MessageBoxResult result = MessageBox.Show(texts.GetText(""),
                                              texts.GetText("SwitchJumper"),
                                              MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
                else
                {
                    loadConstsCalibrator();
                }
            }
        }
        /// <summary>
        /// Weight of one pulse. It is 0 in this class, so step 3's Fmax is 70% of Qmax.
        /// </summary>
        protected virtual double getWeightImpulse()
        {
            return 0;
        }
        /// <summary>
        /// Qmax check screen. It shows the flow to set and the matching volume, and takes the
        /// measured error into errorBox.
        /// </summary>
        CalibratorViewGrid getCalibratorStep3(List<FrameworkElement> args)
        {
            _outparcel.ClearCommandsQueue();
            Singleton_COMport port = Singleton_COMport.GetInstance();
            // Gives the port back to the normal answer parser after Receive_CalibratorStep2 held
            // it.
            port.SetHandler(_answer.parceIt);
            enabledSending = true;
            Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
            // Without access 6 the user is asked to switch off the jumper; the first reply goes to
            // ParsePassWD, then the port handler goes back to the answer parser.
            if (access != 6)
            {
                MessageBox.Show(texts.GetText("SwitchOffJumperText"), texts.GetText("SwitchOffJumper"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                InquireInitData();
                // One-shot handler: the first reply is parsed for access, then the normal parser
                // takes over and also handles that same packet.
                port.SetHandler(delegate(byte[] data)
                {
                    ParsePassWD(data);
                    port.SetHandler(_answer.parceIt);
                    _answer.parceIt(data);
                });
            }
            CalibratorButtons[] buttons = new CalibratorButtons[3] { CalibratorButtons.NEXT, CalibratorButtons.PREVIOUS, CalibratorButtons.CANCEL };
            CalibratorViewGrid res = new CalibratorViewGrid(buttons, 5, 1);
            res._header = texts.GetText("head_QmaxCalibrate");
            TextBlock labelSetQmax = new TextBlock()
            {
                Margin = new Thickness(5),
                Text = texts.GetText("SetFlowCalibrator"),
                TextWrapping = TextWrapping.WrapWithOverflow
            };
            Grid.SetColumn(labelSetQmax, 0);
            Grid.SetRow(labelSetQmax, 1);
            Grid.SetColumnSpan(labelSetQmax, 2);
            res.Children.Add(labelSetQmax);
            TextBlock setQmax = new TextBlock()
            {
                Margin = new Thickness(5)
            };
            // Fmax is the larger of the pulse weight and 70% of Qmax. For example, Qmax 20 and W 5
            // give 14, shown as "14.00".
            double W = getWeightImpulse();
            var qmaxShare = calculateQmax() * 0.7;
            double Fmax = (W < qmaxShare) ? qmaxShare : W;
            setQmax.Text = Fmax.ToString("F2");
            Grid.SetColumn(setQmax, 1);
            Grid.SetRow(setQmax, 1);
            res.Children.Add(setQmax);
            TextBlock labelVolume = new TextBlock()
            {
                Margin = new Thickness(5),
                Text = texts.GetText("VolumeCalibrator")
            };
            Grid.SetRow(labelVolume, 2);
            Grid.SetColumn(labelVolume, 0);
            res.Children.Add(labelVolume);
            TextBlock volume = new TextBlock()
            {
                Margin = new Thickness(5)
            };
            // With Fmax 14 this gives 14*90/3600 = 0.35, shown as "0.35".
            double v = Fmax * 90 / 3600;//объем прозвона 
            volume.Text = v.ToString("F2");
            Grid.SetColumn(volume, 1);
            Grid.SetRow(volume, 2);
            res.Children.Add(volume);
            TextBlock labelError = new TextBlock()
            {
                Margin = new Thickness(5),
                Text = texts.GetText("ErrorCalibrator"),
                TextWrapping = TextWrapping.WrapWithOverflow
            };
            Grid.SetColumn(labelError, 0);
            Grid.SetRow(labelError, 3);
            res.Children.Add(labelError);
            // Step 4 reads this box as args[0].
            TextBox error = new TextBox()
            {
                Margin = new Thickness(5),
                Text = "",
                Name = "errorBox"
            };
            Grid.SetRow(error, 3);
            Grid.SetColumn(error, 1);
            res.Children.Add(error);
            return res;
        }
        /// <summary>
        /// Plain wrapper over getQmax, used in step 3 and once per entered point in
        /// uniteCorrectionTables.
        /// </summary>
        protected double calculateQmax()
        {
            return getQmax();
        }
        /// <summary>
        /// Reads the Qmax register from the answer cache, filled by the read queued in step 2.
        /// </summary>
        protected virtual double getQmax()//получаем Qmax
        {
            return (double)getDefaultRegisterValue(findRegister(start_Qmax, e_type_func.READHOLD));
        }
        /// <summary>
        /// Handles the error typed in step 3. A small error goes on to the point-count screen, a
        /// larger one rescales kf, and text that isn't a number repeats the step.
        /// </summary>
        CalibratorViewGrid getCalibratorStep4(List<FrameworkElement> args)
        {
            double error;
            if (double.TryParse(((TextBox)args[0]).Text, out error))
            {
                // Any error up to 0.3, negative values included, passes. The screen then shows how
                // many empty table slots the device has.
                if (error <= 0.3)
                {
                    int numFreePoints = getNumFreePointsCorrectionTable();
                    CalibratorButtons[] buttons = new CalibratorButtons[3] { CalibratorButtons.NEXT, CalibratorButtons.PREVIOUS, CalibratorButtons.CANCEL };
                    Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
                    CalibratorViewGrid res = new CalibratorViewGrid(buttons, 3, 1);
                    res._header = texts.GetText("head_CheckErrorQmax");
                    TextBlock errorText = new TextBlock()
                    {
                        Text = texts.GetText("CalibratorStep4EV200") + numFreePoints.ToString(),
                        TextWrapping = TextWrapping.WrapWithOverflow
                    };
                    Grid.SetColumnSpan(errorText, 2);
                    Grid.SetColumn(errorText, 0);
                    Grid.SetRow(errorText, 0);
                    res.Children.Add(errorText);
                    TextBlock label = new TextBlock()
                    {
                        Text = texts.GetText("CountOfPointsEV200"),
                        TextWrapping = TextWrapping.WrapWithOverflow
                    };
                    Grid.SetRow(label, 1);
                    Grid.SetColumn(label, 0);
                    res.Children.Add(label);
                    // Step 5 reads this box as args[0].
                    TextBox countPointsField = new TextBox()
                    {
                        Name = "countPointsBox"
                    };
                    Grid.SetColumn(countPointsField, 1);
                    Grid.SetRow(countPointsField, 1);
                    res.Children.Add(countPointsField);
                    return res;
                }
                else
                {
                    // The error is too large: kf is rescaled and written, and RepeatCalibration
                    // calls RepeatCalibratorStep once the next packet arrives.
                    _outparcel.ClearHighPriorityQueue();
                    CorrectKf(error);
                    Singleton_COMport.GetInstance().OnReceiveEvent += new SendEvent(RepeatCalibration);
                    enabledSending = true;
                    MessageBox.Show(Singleton_TextHandler.GetInstance().GetText("TryAnotherOnes"));
                    return null;
                }
            }
            else
            {
                MessageBox.Show(Singleton_TextHandler.GetInstance().GetText("WrongValue"));
                RepeatCalibratorStep();
                return null;
            }
        }
        /// <summary>
        /// New kf is old kf divided by (1 + err). For example, kf 1.2 and error 0.5 give 0.8,
        /// stored as FLOAT through setByteValueForRegister.
        /// </summary>
        void CorrectKf(double err)
        {
            s_registr kf = findRegister(start_kf, e_type_func.READHOLD);
            double oldKf = (double)getDefaultRegisterValue(kf);
            double newKf = oldKf / (1 + err);
            setByteValueForRegister(new s_registr[] { kf },
                                    ConvertToByteArray(e_type_val.FLOAT, newKf));
        }
        /// <summary>
        /// One-shot: it posts the repeat to the calibrator dispatcher and unsubscribes. A new
        /// delegate for the same method and target removes the earlier subscription, because
        /// delegates compare by target and method.
        /// </summary>
        void RepeatCalibration(object source, EventsConversation e)
        {
            Calibrator.GetInstance().Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new Action(
                            delegate()
                            {
                                RepeatCalibratorStep();
                            }));
            Singleton_COMport.GetInstance().OnReceiveEvent -= new SendEvent(RepeatCalibration);
        }
        /// <summary>
        /// Counts the points of the current medium's cached table whose X and Y are both 0. With 10
        /// points read, the result lies between 0 and 10.
        /// </summary>
        int getNumFreePointsCorrectionTable()
        {
            bool isLiquidMedium = isMediumLiquid();
            Point[] rawData = getCorrectionTableFromDevice(isLiquidMedium);
            int numFreePoints = 0;
            for (int i = 0; i < rawData.Length; i++)
            {
                if (rawData[i].X == 0 && rawData[i].Y == 0)
                {
                    numFreePoints++;
                }
            }
            return numFreePoints;
        }

        /// <summary>
        /// Builds the entry grid for the number of points typed in step 4, after making sure the
        /// device table has that many empty slots.
        /// </summary>
        CalibratorViewGrid getCalibratorStep5(List<FrameworkElement> args)
        {
            bool isNumber;
            int countPoints;
            // If parsing fails, countPoints stays 0. The later range check then sends the user to the
            // WrongValue message.
            isNumber = int.TryParse(((TextBox)args[0]).Text,out countPoints);

            int numFreePoints = getNumFreePointsCorrectionTable();
            Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
            // Not enough empty slots. Yes queues a zeroing write of the medium's table and a fresh
            // read, then continues to the entry grid; No goes back to step 2's screen.
            if (countPoints > numFreePoints)
            {
                if (MessageBox.Show(texts.GetText("notFreePoints"),
                        texts.GetText("notFreePointsCaption"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Exclamation)
                        == MessageBoxResult.Yes)
                {
                    _outparcel.ClearCommandsQueue();
                    _outparcel.ClearHighPriorityQueue();
                    clearCorrectionTable();
                    InquireCorrectionTables();
                    enabledSending = true;
                }
                else
                {
                    return getCalibratorStep(2, new CalibratorButtonClickArgs());
                }

            }
            // 1 to 10 points are accepted, matching the 10 points read from the device table.
            if (isNumber && countPoints <= 10 && countPoints > 0)
            {
                CalibratorButtons[] buttons = new CalibratorButtons[2] { CalibratorButtons.NEXT, CalibratorButtons.PREVIOUS };
                // Column 0 holds the labels and columns 1 to countPoints hold the points. Row 1 is flow
                // and row 2 is error.
                CalibratorViewGrid res = new CalibratorViewGrid(buttons, 3, countPoints + 1);
                res._header = texts.GetText("head_AmmountPoints");
                for (int i = 1; i <= countPoints; i++)
                {
                    TextBlock numPoint = new TextBlock()
                    {
                        Text = texts.GetText("PointNumCalibrator") + i.ToString(),
                        Width = 50
                    };
                    Grid.SetColumn(numPoint, i);
                    Grid.SetRow(numPoint, 0);
                    res.Children.Add(numPoint);
                    TextBox flowBox = new TextBox()
                    {
                        Name = "flow" + i.ToString(),
                        Width = 50
                    };
                    // Leaving a box only marks bad text. getCorrectionTableFromCalibrator parses
                    // the text again later.
                    flowBox.LostFocus += ValueCheck_LostFocus;
                    Grid.SetRow(flowBox, 1);
                    Grid.SetColumn(flowBox, i);
                    res.Children.Add(flowBox);
                    TextBox errorBox = new TextBox()
                    {
                        Name = "error" + i.ToString(),
                        Width = 50
                    };
                    errorBox.LostFocus += ValueCheck_LostFocus;
                    Grid.SetRow(errorBox, 2);
                    Grid.SetColumn(errorBox, i);
                    res.Children.Add(errorBox);
                }
                TextBlock labelFlow = new TextBlock()
                {
                    Text = texts.GetText("FlowCalibratorEV200"),
                    TextWrapping = TextWrapping.WrapWithOverflow
                };
                Grid.SetRow(labelFlow, 1);
                Grid.SetColumn(labelFlow, 0);
                res.Children.Add(labelFlow);
                TextBlock labelError = new TextBlock()
                {
                    Text = texts.GetText("ErrorCalibrator"),
                    TextWrapping = TextWrapping.WrapWithOverflow
                };
                Grid.SetRow(labelError, 2);
                Grid.SetColumn(labelError, 0);
                res.Children.Add(labelError);
                return res;
            }
            else
            {
                MessageBox.Show(texts.GetText("WrongValue"));
                RepeatCalibratorStep();
            }
            return null;
        }
        /// <summary>
        /// Queues one multi-register write of ammount_registers_correction_table*4 zero bytes,
        /// starting at the table register for the current medium.
        /// </summary>
        void clearCorrectionTable()
        {
            s_registr reg_Table = (isMediumLiquid()) ?
                findRegister(start_correction_table_liquid, e_type_func.READHOLD) :
                findRegister(start_correction_table_gas, e_type_func.READHOLD);
            Dictionary<s_registr, byte[]> defCommandsOut = new Dictionary<s_registr, byte[]>();
            byte[] zeros = new byte[ammount_registers_correction_table * 4];
            for (int i = 0; i < ammount_registers_correction_table * 4; i++)
            {
                zeros[i] = 0;
            }
            defCommandsOut.Add(reg_Table, zeros);
            Card.GenerateWriteMultiPlyRegistersCommands(defCommandsOut, _outparcel);
        }
        /// <summary>
        /// Merges the entered points into the device table, queues the write and shows the merged
        /// curve.
        /// </summary>
        CalibratorViewGrid getCalibratorStep6(List<FrameworkElement> args)
        {
            bool isLiquidMedium = isMediumLiquid();
            // Cached device table of 10 points, plus the new points from the step 5 boxes. The
            // merge scales X to a fraction of Qmax and flips the sign of the error.
            Point[] oldVals = getCorrectionTableFromDevice(isLiquidMedium);
            Point[] calibratorTable = getCorrectionTableFromCalibrator(args);
            Point[] tableToRec = uniteCorrectionTables(oldVals, calibratorTable);
            Dictionary<s_registr, byte[]> defCommandsOut = formToWrite(tableToRec);
            // Queues are cleared so that the table write does not wait behind earlier requests.
            _outparcel.ClearCommandsQueue();
            _outparcel.ClearHighPriorityQueue();
            Card.GenerateWriteMultiPlyRegistersCommands(defCommandsOut, _outparcel);
            enabledSending = true;
            ArrayList graph = new ArrayList();
            foreach (Point point in tableToRec)
            {
                // Slots with X 0 are treated as empty and left off the plot. A point entered with
                // flow 0 is dropped from the plot as well.
                if (point.X != 0)
                {
                    graph.Add(point);
                }
            }
            Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
            // Both axes get as many tags as points were entered.
            SpectrGraph spectrGraph = new SpectrGraph()
            {
                fill_flag = false,
                thickness = 2,
                numberOfAxisTagY = calibratorTable.Length,
                numberOfAxisTagX = calibratorTable.Length,
                name_x = texts.GetText("FlowCalibratorEV200"),
                name_y = texts.GetText("ErrorCalibrator"),
                unitX = texts.GetText("unitXCalibratorEV200"),
                unitY = texts.GetText("unitYCalibratorEV200"),
                isCursorPointEnabled = false,
                historySwitchedOn = false
            };
            spectrGraph.Paint(graph.ToArray(typeof(Point)) as Point[], 0, 0);
            spectrGraph.MaxHeight = 300;
            Grid.SetColumn(spectrGraph, 0);
            Grid.SetRow(spectrGraph, 0);
            Grid.SetColumnSpan(spectrGraph, 2);
            CalibratorButtons[] buttons = new CalibratorButtons[1] { CalibratorButtons.NEXT };
            CalibratorViewGrid res = new CalibratorViewGrid(buttons, 2, 1) { _header = texts.GetText("head_ResultGraph"), Children = { spectrGraph } };
            return res;
        }
        //создает коллекцию регистров для отправки на устройства с заполненной таблицей
        protected virtual Dictionary<s_registr, byte[]> formToWrite(Point[] tableToRec)
        {
            // Each point adds its X and then its Y as FLOAT bytes. This matches
            // getCorrectionTableFromDevice, which reads X at the point's start, Y two registers
            // later, and four registers per point.
            ArrayList defValues = new ArrayList();
            for (int i = 0; i < tableToRec.Length; i++)
            {
                byte[] x = ConvertToByteArray(e_type_val.FLOAT, tableToRec[i].X);
                byte[] y = ConvertToByteArray(e_type_val.FLOAT, tableToRec[i].Y);
                defValues.AddRange(x);
                defValues.AddRange(y);
            }
            Dictionary<s_registr, byte[]> defCommandsOut = new Dictionary<s_registr, byte[]>();
            s_registr reg;
            if (isMediumLiquid())
            {
                reg = findRegister(start_correction_table_liquid, e_type_func.READHOLD);
            }
            else
            {
                reg = findRegister(start_correction_table_gas, e_type_func.READHOLD);
            }
            // The whole byte array becomes a single entry keyed by the medium's table start
            // register, so it is written as one multi-register command.
            defCommandsOut.Add(reg, defValues.ToArray(typeof(byte)) as byte[]);
            return defCommandsOut;
        }
        /// <summary>
        /// Asks for the working temperature range.
        /// </summary>
        CalibratorViewGrid getCalibratorStep7(List<FrameworkElement> args)
        {
            Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
            CalibratorButtons[] buttons = new CalibratorButtons[1] { CalibratorButtons.NEXT };
            CalibratorViewGrid res = new CalibratorViewGrid(buttons, 2, 1);
            res._header = texts.GetText("head_SetTempRange");
            TextBlock tb1 = new TextBlock()
            {
                Text = texts.GetText("SetTemperatureCalibratorV8"),
                TextWrapping = TextWrapping.WrapWithOverflow
            };
            Grid.SetRow(tb1, 0);
            Grid.SetColumn(tb1, 0);
            res.Children.Add(tb1);
            ComboBox chooseTemperatureRange = new ComboBox()
            {
                Name = "combo"
            };
            // Fifteen ranges of 50 degrees, from "-200 .. -150" to "500 .. 550". Step 8 parses the
            // text before " .. " back into the lower bound.
            for (int i = -200; i <= 500; i += 50)
            {
                ComboBoxItem item = new ComboBoxItem()
                {
                    Content = i.ToString() + " .. " + (i + 50).ToString()
                };
                chooseTemperatureRange.Items.Add(item);
            }
            Grid.SetColumn(chooseTemperatureRange, 0);
            Grid.SetRow(chooseTemperatureRange, 1);
            res.Children.Add(chooseTemperatureRange);
            return res;
        }
        //запросить коорректировочные таблицы у устройства
        void InquireCorrectionTables()
        {
            // One read batch for the medium register, the liquid table and the gas table, so both
            // tables and the medium are cached whichever medium applies.
            s_registr[] regsToRead = new s_registr[] { findRegister(start_register_medium, e_type_func.READHOLD), findRegister(start_correction_table_liquid, e_type_func.READHOLD), findRegister(start_correction_table_gas, e_type_func.READHOLD) };
            Card.GenerateReadCommands(regsToRead, _outparcel);
        }
        /// <summary>
        /// Merges the entered points into the device table by X, adding the old correction to the
        /// new error where the two overlap.
        /// </summary>
        Point[] uniteCorrectionTables(Point[] oldTable, Point[] calibratorTable)
        {
            // Length is ammount_registers_correction_table. Slots that the merge does not reach
            // stay (0,0).
            Point[] result = new Point[ammount_registers_correction_table];
            // Changes the caller's array in place: X becomes a fraction of Qmax and Y changes
            // sign. For example, flow 5 with Qmax 20 gives X 0.25, and error 0.4 gives Y -0.4.
            for (int i = 0; i < calibratorTable.Length; i++)
            {
                double XProc = calibratorTable[i].X / calculateQmax();
                calibratorTable[i].Y = -calibratorTable[i].Y;
                calibratorTable[i].X = XProc;
            }
            int j = 0;
            int oldTablei = 0;
            int calibratorTablei = 0;
            // Two-pointer merge. It assumes each input already rises in X, and it stops when the
            // result is full or both inputs are used up.
            for (; j < result.Length && (oldTablei < oldTable.Length || calibratorTablei < calibratorTable.Length); j++)
            {
                // Old table used up: the remaining new points are copied.
                if ((oldTablei >= oldTable.Length) && (calibratorTable.Length > calibratorTablei))
                {
                    result[j] = calibratorTable[calibratorTablei];
                    calibratorTablei++;
                    continue;
                }
                // New points used up: the rest of the old table is copied, including its (0,0)
                // empty slots.
                if ((calibratorTable.Length <= calibratorTablei) && (oldTablei < oldTable.Length))
                {
                    result[j] = oldTable[oldTablei];
                    oldTablei++;
                    continue;
                }
                // An old point with a smaller, nonzero X goes first, unchanged.
                if (((oldTable[oldTablei].X < calibratorTable[calibratorTablei].X) && (oldTable[oldTablei].X != 0)))
                {
                    result[j] = oldTable[oldTablei];
                    oldTablei++;
                }
                else
                {
                    // The new point comes before the old one, or the old slot is empty (X 0), so
                    // the new point goes in.
                    if ((oldTable[oldTablei].X > calibratorTable[calibratorTablei].X) || (oldTable[oldTablei].X == 0))
                    {
                        // Between two old points, the new error is shifted by the old correction
                        // interpolated linearly between those two points.
                        if ((oldTable[oldTablei].X != 0) && (oldTablei != 0))
                        {
                            //нужно интерпритировать значения oldTable и применить поправку
                            //коэффициент наклона графика
                            double k = (oldTable[oldTablei].Y - oldTable[oldTablei - 1].Y) / (oldTable[oldTablei].X - oldTable[oldTablei - 1].X);
                            //стартовая точка графика
                            double startPoint = oldTable[oldTablei - 1].Y;
                            double position = calibratorTable[calibratorTablei].X - oldTable[oldTablei - 1].X;
                            // For example, with old points (0.2, 0.1) and (0.6, 0.3) and new X 0.4:
                            // k = 0.5, so the shift is 0.5*0.2+0.1 = 0.2.
                            double correctionValue = k * position + startPoint;
                            result[j] = calibratorTable[calibratorTablei];
                            result[j].Y += correctionValue;
                        }
                        else
                        {
                            // Before the first old point, or at an empty old slot, there is
                            // nothing to interpolate, so the new error is kept as is.
                            result[j] = calibratorTable[calibratorTablei];
                        }
                        calibratorTablei++;
                    }
                    else
                    {
                        // Equal X: the old correction is added to the new error and both pointers
                        // advance, leaving one point for that X.
                        result[j] = calibratorTable[calibratorTablei];
                        result[j].Y += oldTable[oldTablei].Y;
                        calibratorTablei++;
                        oldTablei++;
                    }
                }

            }
            return result;
        }
        /// <summary>
        /// Reads the medium's table from the answer cache as 10 (X, Y) pairs, moving two register
        /// windows through it.
        /// </summary>
        protected virtual Point[] getCorrectionTableFromDevice(bool isLiquidMedium)
        {
            //Считываем корректировочную таблицу устройства
            s_registr X, Y;
            if (isLiquidMedium)
            {
                X = s_registr.Copy(findRegister(start_correction_table_liquid, e_type_func.READHOLD));
            }
            else
            {
                X = s_registr.Copy(findRegister(start_correction_table_gas, e_type_func.READHOLD));
            }
            // Each value spans 2 registers, and Y sits 2 registers after X.
            X.i_quantity = 2;
            Y = s_registr.Copy(X);
            Y.i_start = X.i_start + 2;
            // Always 10 points. X is read at start, start+4, up to start+36.
            Point[] table = new Point[10];
            for (int j = 0; j < table.Length; j++)
            {
                double xC = (double)getDefaultRegisterValue(X);
                double yC = (double)getDefaultRegisterValue(Y);
                table[j] = new Point(xC, yC);
                Y.i_start += 4;//4 for correcting float number.
                X.i_start += 4;//4 for correcting float number.
            }
            return table;
        }
        /// <summary>
        /// Reads the step 5 boxes in pairs. The pair's first box decides the roles: "flowN" gives
        /// (flow, error), and any other name is read as "errorN" followed by flow. N counts from 1,
        /// so "flow3" fills index 2. Double.Parse throws on text that isn't a number, and
        /// Int16.Parse throws when the name has no number after its prefix.
        /// </summary>
        Point[] getCorrectionTableFromCalibrator(List<FrameworkElement> args)
        {
            Point[] calibratorTable = new Point[args.Count / 2];
            for (int i = 0; i < args.Count / 2; i++)
            {
                calibratorTable[i] = new Point();
            }
            for (int j = 0, i = 0; j < args.Count; j += 2, i++)
            {
                TextBox flow = args[j] as TextBox;
                TextBox error = args[j + 1] as TextBox;
                string name = flow.Name;
                if (name.IndexOf("flow") >= 0)
                {
                    short indexInCalibratorTable = Int16.Parse(name.Substring(4));
                    indexInCalibratorTable--;
                    calibratorTable[indexInCalibratorTable].X = Double.Parse(flow.Text);
                    calibratorTable[indexInCalibratorTable].Y = Double.Parse(error.Text);
                }
                else
                {
                    short indexInCalibratorTable = Int16.Parse(name.Substring(5));
                    indexInCalibratorTable--;
                    calibratorTable[indexInCalibratorTable].Y = Double.Parse(flow.Text);
                    calibratorTable[indexInCalibratorTable].X = Double.Parse(error.Text);
                }
            }
            return calibratorTable;
        }
        /// <summary>
        /// Writes the chosen temperature and shows the finish screen.
        /// </summary>
        CalibratorViewGrid getCalibratorStep8(List<FrameworkElement> args)
        {
            ComboBox cb = (ComboBox)args[0];
            if (cb.SelectedIndex != -1)
            {
                string str = cb.SelectionBoxItem.ToString();
                int indexRaz = str.IndexOf(" .. ");
                string sNumber = str.Substring(0, indexRaz);
                // For example, "-50 .. 0" gives -50 + 25 = -25, stored in the temperature register
                // as FLOAT.
                double chosenTemperature = Double.Parse(sNumber) + OPTIMAL_TEMPERATURE_CALIBRATION;
                s_registr reg_temperature = findRegister(start_temperature, e_type_func.READHOLD);
                setByteValueForRegister(new s_registr[] { reg_temperature }, ConvertToByteArray(e_type_val.FLOAT, chosenTemperature));
                // Set after the value is stored, the same order CorrectKf uses in step 4.
                enabledSending = true;
                Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
                CalibratorButtons[] buttons = new CalibratorButtons[1] { CalibratorButtons.FINISH };
                CalibratorViewGrid res = new CalibratorViewGrid(buttons, 1, 1) { _header = texts.GetText("head_Finish") };
                TextBlock fin = new TextBlock
                {
                    Text = texts.GetText("calibratorV8Finish")
                };
                Grid.SetColumn(fin, 0);
                Grid.SetRow(fin, 0);
                res.Children.Add(fin);
                // The wizard ends here, so the step 0 handler is unhooked.
                _outparcel.allSended -= clearQueueAndStopSending;
                return res;
            }
            // No range chosen: the step is shown again.
            RepeatCalibratorStep();
            return null;
        }
        //генератор последнего окна калибратора
        CalibratorViewGrid getCalibratorStepLast()
        {
            // Same finish screen as step 8 but without the temperature write. Step 1 uses it when
            // the user rejects the temperature.
            Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
            CalibratorButtons[] buttons = new CalibratorButtons[1] { CalibratorButtons.FINISH };
            CalibratorViewGrid res = new CalibratorViewGrid(buttons, 1, 1) { _header = texts.GetText("head_Finish") };
            TextBlock fin = new TextBlock
            {
                Text = texts.GetText("calibratorV8Finish")
            };
            Grid.SetColumn(fin, 0);
            Grid.SetRow(fin, 0);
            res.Children.Add(fin);
            _outparcel.allSended -= clearQueueAndStopSending;
            return res;
        }
        //валидатор для проверки правильности ввода в ячейки калибратора- всегда double
        void ValueCheck_LostFocus(object sender, RoutedEventArgs e)
        {
            // Marks the box through MainWindow.WrongValueBox according to whether its text is a
            // valid double. The parsed value is discarded.
            Boolean right = CheckRightValue((sender as TextBox).Text, typeof(double), out Object value);
            MainWindow.WrongValueBox(sender as TextBox, right);
        }
        public override void CalibratorClose()
        {
            // Unhooks the step 0 handler before the base closes the wizard.
            _outparcel.allSended -= clearQueueAndStopSending;
            base.CalibratorClose();
        }
        public override int GetCountCalibratorSteps()
        {
            // 9, the size of the array built in the constructor.
            return steps.Length;
        }

        private CalibratorStep[] steps;
        //процедура разбора спектра внутреннего каркаса
        protected Point[] getGraph(s_registr[] regs, double Fmax)
        {
            // regs[0].i_quantity sets the point count, and a shorter spectrum gives a single (0,0)
            // point. Otherwise X steps by Fmax/length: Fmax 100 with 50 values gives X 0, 2, up to
            // 98, with the spectrum values as Y.
            int[] spectrum = _answer.getSpectr(regs);
            int length = regs[0].i_quantity;
            if (spectrum.Length < length)
            {
                return new Point[1] { new Point(0, 0) };
            }
            else
            {
                double deltax = Fmax / length;
                Point[] retVal = new Point[length];
                for (int j = 0; j < length; j++)
                {
                    retVal[j] = new Point(deltax * j, spectrum[j]);
                }
                return retVal;
            }
        }
    }
}
