/*
 * Extends the EV200 card with get and set handlers, keyed by the element ids of its XML
 * description, that turn raw holding and input registers into UI values and back: single flag
 * bits, 4-bit analog fields, scaled table cells and derived flows. The constructor fills
 * UpdateHandler and SetHandler, and RenderSimpleElement swaps these in for the default register
 * access on table elements. On a real port, InitCard queues reads of the access-level and serial
 * registers and installs initReceived as the port's response handler. initReceived, passWdWritten
 * and diogniseParcer each return the port to _answer.parceIt once their expected reply arrives,
 * and pass any other reply on to it. A 16-bit diagnostic word colours sixteen right-panel
 * indicators, and shared fields hold pipe-size values, square-filter parameters, amplitude
 * extremes and the state of a filter setup wizard.
 */
#region

using Spectr;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;

using Microsoft.Win32;

using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

#endregion

namespace Integrator.lowLevel
{
    internal class EV200_V8 : EV200
    {
        #region Static Fields and Constants

        /// <summary>
        /// Device description file name, passed to the base class through pathXML in the
        /// constructor.
        /// </summary>
        private const string PATH_XML = "Ev205-v8.4.xml";

        /// <summary>
        /// Multiplier used by GetClutterAmpl, so a raw register value of 10 is shown as 2.1.
        /// </summary>
        private const double K_AMPL = 0.21;

        /// <summary>
        /// Holding register whose value picks the formula in GetMeasuringImpulse: values up to 4
        /// use Qmax, larger values use the impulse weight.
        /// </summary>
        private const int START_MODE = 6;

        /// <summary>
        /// Holding register with the maximum flow that GetMeasuringImpulse divides by 3600 in the
        /// low-mode branch.
        /// </summary>
        private const int START_QMAX = 34;

        private const int START_WEIGHT_IMPULSE = 38;

        /// <summary>
        /// START_KF, START_KF_MEDIUM, START_KF_LEN, START_KF_TRANSF and START_FMAX are multiplied
        /// together in getCalcFlow and divided out again in calculateSqFilter.
        /// </summary>
        private const int START_KF_MEDIUM = 42;

        private const int START_KF_RU = 44;

        private const int START_KF_LEN = 46;

        private const int START_KF_TRANSF = 48;

        /// <summary>
        /// Scale coefficient that getCalcFlow applies only while the switch-off bit of register 924
        /// is clear; calculateSqFilter always divides by it.
        /// </summary>
        private const int START_KF_SCALE = 50;

        private const int START_KF = 40;

        /// <summary>
        /// Passed to _outparcel as its highest register in InitCard.
        /// </summary>
        private const int HIGESTSTARTREG = 980;

        /// <summary>
        /// Same address as startPointNum, which getGraphAccordFurie reads as the code for the
        /// spectrum point count.
        /// </summary>
        private const int START_COUNTOFPOINTS = 927;

        private const int START_TABLE_CORRECTION_LIQUID = 806;

        /// <summary>
        /// Input register that GetFlowForDip multiplies by S.
        /// </summary>
        private const int START_OF_FLOWREG = 11;

        private const int START_TABLE_CORRECTION_GAS = 846;

        private const int AMMOUNT_REGISTERS_CORRECTION_TABLE = 20;

        /// <summary>
        /// Used in two ways: diogniseButton_Click sends it as a one-byte command, and
        /// setHighLimitFreqOut looks it up as an element id.
        /// </summary>
        private const int START_PLOTNOST_RU = 65;

        /// <summary>
        /// Medium code read by isMediumLiquid and by setSqFilterData to choose between its two
        /// register blocks.
        /// </summary>
        private const int START_REGISTER_MEDIUM = 3;

        /// <summary>
        /// Float holding register with the maximum frequency used for spectrum spacing, flow
        /// calculation, square-filter lines and the wizard timer.
        /// </summary>
        private const int START_FMAX = 886;

        /// <summary>
        /// Written by SetTemperatureForCalibrator through start_temperature.
        /// </summary>
        private const int TEMPERATURE_REGISTER = 30;

        private const int NUMBEROFCALIBRATORSTEPS = 17;

        /// <summary>
        /// Serial-number holding register, read by ParseDeviceNumber and used to name the password
        /// file in generatePassWds.
        /// </summary>
        private const int START_SERIALNUM = 2;

        /// <summary>
        /// initReceived gives up waiting for a nonzero serial once attemptInquireCount exceeds
        /// this, that is on the sixth zero reply in a row.
        /// </summary>
        private const int MAX_ATTEMPT_COUNT = 5;

        /// <summary>
        /// createSqFileters fills exactly this many square filters: gas at index 0, liquid at index
        /// 1.
        /// </summary>
        public const int NUMBERSQFILTER = 2;

        private const int NUMBEROFHOLDREGISTERS = 980;

        private const int NUMBEROFINPUTREGISTERS = 150;

        private const int NUMOFSIGNAFTERPOINT = 3;

        private const int MAXLENGTHOFINQUIRE = 50;

        private const int TIMEOUTPORT = 80;
        #endregion

        #region Fields
        /// <summary>
        /// Address of the serial register read by InquireInitData; set from START_SERIALNUM in the
        /// constructor.
        /// </summary>
        protected int start_serial_num;

        /// <summary>
        /// Counts consecutive replies in which the serial register read zero; ParseDeviceNumber
        /// resets it to 0 on any other value.
        /// </summary>
        private int attemptInquireCount;

        /// <summary>
        /// Pipe size entered through SetFactDU; 0 means not set yet, and GetFactDU then shows an
        /// empty cell.
        /// </summary>
        private int factDU;

        /// <summary>
        /// Area factor computed by calcAndUpdSheetForDip and multiplied into GetFlowForDip and
        /// GetMeasuringImpulse; 0 until a size has been entered.
        /// </summary>
        private double S;

        /// <summary>
        /// Minimum flow for the square filter, entered through element 86 and used by
        /// calculateSqFilter.
        /// </summary>
        protected double qminSqFilter;

        /// <summary>
        /// Amplitudes at the low and high ends of the square-filter line, entered through elements
        /// 87 and 88.
        /// </summary>
        protected double aminSqFilter;

        protected double amaxSqFilter;

        /// <summary>
        /// Slope and intercept of the square-filter line, computed only by calculateSqFilter and
        /// written to the device by setSqFilterData.
        /// </summary>
        protected double kSqFilter;

        protected double bSqFilter;

        /// <summary>
        /// Filled by Double.TryParse in setLineFiltersByMaster from the wizard's text boxes.
        /// </summary>
        private double Qmin;

        private double Qmax;

        /// <summary>
        /// Highest amplitude seen at each rounded frequency during the wizard's sampling window;
        /// recreated in filterMaster0 each time the wizard runs.
        /// </summary>
        private Dictionary<double, double> freqAmpl_filterMaster;

        /// <summary>
        /// Last sample taken by saveFreqAmplData_filterMaster, so repeated identical readings are
        /// skipped.
        /// </summary>
        private double lastAmplVal;

        private double lastFreqVal;

        /// <summary>
        /// Input-register address holding the current access level, read in initReceived and
        /// UpdateRightPanelContent.
        /// </summary>
        public int RegPassword
        {
            get { return regPassword; }
        }

        /// <summary>
        /// Minimum access level that generatePassWds requires; set to 6 in the constructor.
        /// </summary>
        protected int MaxAcess { get; set; }

        /// <summary>
        /// Sets the size of the line-filter array in RenderFilterForSpectr and is reported by
        /// GetCountLineFilter.
        /// </summary>
        protected int numberLineFileters = 4;

        protected int startAmplitude = 9;

        protected int startSwitchOnOffLineFileter = 12;

        protected short regPassword = 45;

        protected int start_freq = 15;

        /// <summary>
        /// Band limits of the first line filter (lineFilterFstFrom, lineFilterFstTo) and of the
        /// fourth (lineFilterLstFrom, lineFilterLstTo), written by setLineFiltersByMaster.
        /// </summary>
        protected int lineFilterFstFrom = 74;

        protected int startFileterAmplitude = 16;

        protected int lineFilterFstTo = 82;

        protected int lineFilterLstFrom = 80;

        protected int lineFilterLstTo = 88;

        /// <summary>
        /// Amplitude registers of the first and last line filter; the wizard writes 5 to both.
        /// </summary>
        protected int startLineFileterAmplFst = 90;

        protected int startLineFileterAmplLst = 96;

        protected int startMediumCoeff = 42;

        protected int startCoeffVibro = 46;

        protected int startFreqVibro = 48;

        /// <summary>
        /// Register holding the switch-off bit for the scale coefficient; getCalcFlow reads the
        /// same address as the literal 924.
        /// </summary>
        protected int startSwitchOnOff = 924;

        protected int startKConvert = 50;

        protected int start_fmax = 886;

        protected int startPointNum = 927;

        protected int start_min_ampl = 16;

        protected int start_minFlow = 36;

        /// <summary>
        /// One flag per bit of the 16-bit diagnostic word, index 0 being the least significant bit;
        /// ColorizeIndicators reads it by grid-child index.
        /// </summary>
        private bool[] diogniseRegValue = new bool[16];

        /// <summary>
        /// Sentinels that let the first reading become both the maximum and the minimum;
        /// resetMinMaxAmpls restores them.
        /// </summary>
        private double _maxAmpl = double.MinValue;

        private double _minAmpl = double.MaxValue;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Sets base-class sizes and register addresses, then binds element ids to handlers:
        /// UpdateHandler entries produce the value shown, SetHandler entries take the value
        /// entered.
        /// </summary>
        public EV200_V8()
        {
            pathXML = PATH_XML;
            MaxAcess = 6;
            numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
            numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            maxLengthOfInquire = MAXLENGTHOFINQUIRE;
            start_Qmax = START_QMAX;
            start_kf = START_KF;
            start_weight_impulse = START_WEIGHT_IMPULSE;
            start_correction_table_liquid = START_TABLE_CORRECTION_LIQUID;
            start_correction_table_gas = START_TABLE_CORRECTION_GAS;
            ammount_registers_correction_table = 10;
            start_register_medium = START_REGISTER_MEDIUM;
            timeOutPort = TIMEOUTPORT;
            start_temperature = TEMPERATURE_REGISTER;
            start_serial_num = START_SERIALNUM;
            // Ids 50 and 51 are correction-table cells scaled by getTableValue and setTableValue.
            UpdateHandler.Add(50, getTableValue);
            UpdateHandler.Add(51, getTableValue);
            SetHandler.Add(50, setTableValue);
            SetHandler.Add(51, setTableValue);

            _hiddenIDs.Add(103);

            SetHandler.Add(168, SetNumberOfPoints);
            SetHandler.Add(163, SwitchAnalog);
            SetHandler.Add(164, SwitchFreq);
            SetHandler.Add(165, Switch420mA);
            SetHandler.Add(166, SwitchIntemp);
            SetHandler.Add(167, SwitchCalcDensity);

            // Id 58 opens the filter wizard; the following ids each switch one bit or bit group in
            // a configuration register.
            SetHandler.Add(58, filterSetterMaster);
            SetHandler.Add(200, SwitchSqFilter);
            SetHandler.Add(201, SwitchKolFilter);
            SetHandler.Add(96, SwitchFstLineFilter);
            SetHandler.Add(128, SwitchScndLineFilter);
            SetHandler.Add(129, SwitchThrdLineFilter);
            SetHandler.Add(130, SwitchFthLineFilter);
            SetHandler.Add(97, Switch50HzFilter);

            SetHandler.Add(202, SwitchPhaseDefine);
            SetHandler.Add(159, SwitchUsingTablesviscosity);
            SetHandler.Add(187, SwitchUsingDensity);
            SetHandler.Add(183, SwitchRegulatingK);
            // These summator ids share base-class handlers and are read through GetSummator below.
            SetHandler.Add(158, SetSummator);
            SetHandler.Add(207, SetSummator);
            SetHandler.Add(182, SetSummator);
            SetHandler.Add(186, SetSummator);
            SetHandler.Add(190, SetSummator);
            SetHandler.Add(184, SetSummator);
            SetHandler.Add(188, SetSummator);
            SetHandler.Add(160, SetSummator);
            SetHandler.Add(216, SetFactDU);
            SetHandler.Add(217, setPlaceOfMeasuringPOint);
            SetHandler.Add(59, SetDisplayStringValue);
            SetHandler.Add(60, SetDisplayStringValue);
            SetHandler.Add(222, setSwitchOffKConvert);
            UpdateHandler.Add(222, getSwitchOffKConvert);
            SetHandler.Add(82, configAnalog1);
            UpdateHandler.Add(82, getConfigAnalog1);
            SetHandler.Add(221, setCorrectReinolds);
            UpdateHandler.Add(221, getCorrectReinolds);
            UpdateHandler.Add(212, GetFlowPercent);
            UpdateHandler.Add(59, GetDisplayStringValue);
            UpdateHandler.Add(60, GetDisplayStringValue);
            UpdateHandler.Add(168, GetNumberOfPoints);

            UpdateHandler.Add(224, getConfigAnalog2);
            SetHandler.Add(224, configAnalog2);
            UpdateHandler.Add(225, getConfigAnalog3);
            SetHandler.Add(225, configAnalog3);
            UpdateHandler.Add(28, getExtSettingPort);
            SetHandler.Add(28, setExtSettingPort);
            UpdateHandler.Add(226, getConfigAnalog4);
            SetHandler.Add(226, configAnalog4);
            // Password generation has a setter only, so the element acts as a trigger.
            SetHandler.Add(231, generatePassWds);
            UpdateHandler.Add(220, GetS);
            SetHandler.Add(220, SetS);
            UpdateHandler.Add(217, GetPlaceOfPoint);
            UpdateHandler.Add(216, GetFactDU);
            UpdateHandler.Add(218, GetFlowForDip);
            UpdateHandler.Add(219, GetMeasuringImpulse);
            UpdateHandler.Add(151, GetEmptyStringForPassword);
            UpdateHandler.Add(152, GetEmptyStringForPassword);
            UpdateHandler.Add(153, GetEmptyStringForPassword);
            UpdateHandler.Add(154, GetEmptyStringForPassword);
            UpdateHandler.Add(155, GetEmptyStringForPassword);
            UpdateHandler.Add(163, GetAnalog);
            UpdateHandler.Add(97, Get50HzFilter);
            UpdateHandler.Add(164, GetFreq);
            UpdateHandler.Add(165, Get420mA);
            UpdateHandler.Add(166, GetIntemp);
            UpdateHandler.Add(167, GetCalcDensity);

            UpdateHandler.Add(96, GetFstLineFilter);
            UpdateHandler.Add(128, GetScndLineFilter);
            UpdateHandler.Add(129, GetThrdLineFilter);
            UpdateHandler.Add(130, GetFthLineFilter);
            UpdateHandler.Add(200, GetSqFilter);
            UpdateHandler.Add(201, GetKolFilter);
            UpdateHandler.Add(202, GetPhaseDefine);
            UpdateHandler.Add(159, GetUsingTablesviscosity);
            UpdateHandler.Add(187, GetUsingDensity);
            UpdateHandler.Add(183, GetRegulatingK);
            // Four spectrum graphs share the same point builder, which reads Fmax and the
            // point-count code for each call.
            UpdateHandler.Add(145, getGraphAccordFurie);
            UpdateHandler.Add(115, getGraphAccordFurie);
            UpdateHandler.Add(181, getGraphAccordFurie);
            UpdateHandler.Add(157, getGraphAccordFurie);
            UpdateHandler.Add(158, GetSummator);
            UpdateHandler.Add(207, GetSummator);
            UpdateHandler.Add(182, GetSummator);
            UpdateHandler.Add(186, GetSummator);
            UpdateHandler.Add(190, GetSummator);
            UpdateHandler.Add(184, GetSummator);
            UpdateHandler.Add(188, GetSummator);
            UpdateHandler.Add(161, getGraphNoise);
            UpdateHandler.Add(214, getGraphNoise);
            UpdateHandler.Add(160, GetSummator);
            UpdateHandler.Add(230, getCalcFlow);
            // Max and min amplitudes are running values since the last write to id 252.
            UpdateHandler.Add(250, getMaxAmpl);
            UpdateHandler.Add(251, getMinAmpl);
            SetHandler.Add(252, resetMinMaxAmpls);
            UpdateHandler.Add(108, getRateOfDryness);
            SetHandler.Add(108, setRateOfDryness);
            // Square-filter ids 86 to 92: enter Qmin and the two amplitudes, write to 91 to
            // compute k and b, then write to 92 to send them; 89 and 90 show k and b.
            UpdateHandler.Add(86, getqMinSqFilter);
            SetHandler.Add(86, setQminsqFilter);
            UpdateHandler.Add(87, getAminSqFilter);
            SetHandler.Add(87, setAminSqFilter);
            UpdateHandler.Add(88, getAMaxSqFilter);
            SetHandler.Add(88, setAMaxSqFilter);
            UpdateHandler.Add(89, getKSqFilter);
            SetHandler.Add(89, fakeSetHandler);
            UpdateHandler.Add(90, getBSqFilter);
            SetHandler.Add(90, fakeSetHandler);
            SetHandler.Add(91, calculateSqFilter);
            SetHandler.Add(92, setSqFilterData);
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Discards the value, so elements 89 and 90 accept edits without changing anything; their
        /// values come only from calculateSqFilter.
        /// </summary>
        public void fakeSetHandler(s_registr[] reg, object value)
        {
        }

        /// <summary>
        /// Builds the element through the base class, then, for table elements with an id in
        /// UpdateHandler, removes the default register reader and attaches the bound handler.
        /// </summary>
        protected override SimpleElement<s_registr> RenderSimpleElement(XmlNode node, int count = 0)
        {
            SimpleElement<s_registr> el = base.RenderSimpleElement(node, count);
            if (el is Table<s_registr> && UpdateHandler.ContainsKey(el.pi_id))
            {
                el.updateHandler -= getDefaultRegisterValue;
                el.updateHandler += UpdateHandler[el.pi_id];

                // The setter is replaced only when a read handler was found too, so a Table with a
                // setter but no getter keeps setValueForSingleRegister.
                if (SetHandler.ContainsKey(el.pi_id))
                {
                    el.setValueHandler -= setValueForSingleRegister;
                    el.setValueHandler += SetHandler[el.pi_id];
                }
            }
            return el;
        }

        /// <summary>
        /// The simulator skips the startup inquiry; a real port first reads the access and serial
        /// registers, and initReceived then takes every reply until startup ends.
        /// </summary>
        public override void InitCard(XmlNode devXml)
        {
            base.InitCard(devXml);
            if (!isSim)
            {
                InquireInitData();
                _outparcel.higestRegister = HIGESTSTARTREG;
                Singleton_COMport.GetInstance().SetHandler(initReceived);
            }
        }

        /// <summary>
        /// General method for creation window containing subelements  
        /// </summary>
        /// <param name="id">id of element XML</param>
        /// <returns>collection of elements of window</returns>
        public override Element[] GetChildrenForContainerId(int id)
        {
            // Outside the customer build every child is returned unfiltered by access level.
            if (!MainWindow.isCustomerVersion)
            {
                return base.GetChildrenForContainerId(id);
            }
            ArrayList col = new ArrayList();
            Singleton_Logs logs = Singleton_Logs.GetInstance();

            // Sheets and elements without registers are always shown; others are shown only if
            // every register's level is at most the current access.
            foreach (var DictElem in elements)
            {
                Element el = DictElem.Value;
                if (el == null || el.pi_parent_id != id)
                {
                    continue;
                }

                if (el is Sheet)
                {
                    col.Add(el);
                }
                else if (el is SimpleElement<s_registr>)
                {
                    s_registr[] regs = ((SimpleElement<s_registr>)el).po_registr;
                    if (regs == null)
                    {
                        col.Add(el);
                    }
                    else
                    {
                        // One register above the access level hides the whole element, even when
                        // its other registers are allowed.
                        bool passwordIsNotValid = false;
                        foreach (s_registr reg in regs)
                        {
                            if (reg.level <= access)
                            {
                                continue;
                            }

                            passwordIsNotValid = true;
                            
                            break;
                        }
                        if (!passwordIsNotValid)
                        {
                            col.Add(el);
                        }
                    }
                }
            }

            return (Element[])col.ToArray(typeof(Element));
        }

        /// <summary>
        /// Needs access of at least MaxAcess, generates five passwords, saves them to a text file
        /// the user names, and only then queues a multi-register write of them, one per register.
        /// </summary>
        public virtual void generatePassWds(s_registr[] regs, object val)
        {
            if (access < MaxAcess)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("TooLowAccessParemeter"));
                return;
            }
            // Loops below use a cryptographic generator; passwords 1 to 3 are five-digit and
            // pairwise distinct, passwords 4 and 5 six-digit and distinct from each other.
            var rnd = new RNGCryptoServiceProvider();
            var pswds = new int[5];
            // The array starts as zeros, so each loop condition is true at first and runs at least
            // once.
            while (pswds[0] == pswds[1] | pswds[0] == pswds[2] | pswds[1] == pswds[2])
            {
                pswds[0] = nextSecureInt(rnd, 10000, 99999);
                pswds[1] = nextSecureInt(rnd, 10000, 99999);
                pswds[2] = nextSecureInt(rnd, 10000, 99999);
            }
            while (pswds[3] == pswds[4])
            {
                pswds[4] = nextSecureInt(rnd, 100000, 999999);
                pswds[3] = nextSecureInt(rnd, 100000, 999999);
            }
            // Sorting fixes which register gets which password: the i-th register in sorted order
            // receives pswds[i].
            Array.Sort(regs);
            var dict = new Dictionary<s_registr, byte[]>();
            for (int i = 0; i < regs.Length; i++)
            {
                // regs must have no more than five entries, since pswds is indexed by register
                // position.
                byte[] bytes = ConvertToByteArray(e_type_val.INT32, pswds[i]);
                dict.Add(regs[i], bytes);
            }
            // The serial number becomes the default file name; the dialog adds DefaultExt.
            var serial = (int)getDefaultRegisterValue(findRegister(START_SERIALNUM, e_type_func.READHOLD));
            var sfdialog = new SaveFileDialog { DefaultExt = ".txt", FileName = serial.ToString(CultureInfo.InvariantCulture) };
            // If the dialog is cancelled nothing is written to disk or sent to the device.
            if (sfdialog.ShowDialog().Value)
            {
                using (var outStream = new StreamWriter(sfdialog.FileName))
                {
                    for (int i = 0; i < pswds.Length; i++)
                    {
                        outStream.WriteLine("Пароль " + (i + 1) + ": " + pswds[i]);
                    }
                }
                // The reply to the write goes to passWdWritten, which logs success.
                Card.GenerateWriteMultiPlyRegistersCommands(dict, _outparcel);
                Singleton_COMport.GetInstance().SetHandler(passWdWritten);
            }
        }

        /// <summary>
        /// Returns a uniform value from minValue up to maxValue - 1; maxValue itself is never
        /// returned.
        /// </summary>
        private static int nextSecureInt(RandomNumberGenerator rng, int minValue, int maxValue)
        {
            var range = (uint)(maxValue - minValue);
            var buffer = new byte[4];
            // Values at or above limit are drawn again so each remainder is equally likely; for
            // range 89999, limit is 4294967295 - 35017 = 4294932278.
            uint limit = uint.MaxValue - uint.MaxValue % range;
            uint value;
            do
            {
                rng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);
            return (int)(minValue + value % range);
        }

        /// <summary>
        /// Treats a reply whose function byte is 16 as confirmation of the password write and
        /// returns the port to the normal parser; any other reply is parsed normally while this
        /// handler stays installed.
        /// </summary>
        protected void passWdWritten(byte[] data)
        {
            if (data[1] == 16)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("passwdGenerated"));
                Singleton_COMport.GetInstance().SetHandler(_answer.parceIt);
                return;
            }
            _answer.parceIt(data);
        }

        /// <summary>
        /// Both overrides add a diagnostic-word request after the base commands, so the indicators
        /// refresh whenever a sheet or table is opened.
        /// </summary>
        public override void GenerateComandsForSheet(object sender, RoutedEventArgs e)
        {
            base.GenerateComandsForSheet(sender, e);
            inquireDiagRegister();
        }

        public override void GenerateCommandsForTable(object sender, RoutedEventArgs e)
        {
            base.GenerateCommandsForTable(sender, e);
            inquireDiagRegister();
        }

        /// <summary>
        /// Adds the access-level label, the serial-number label, the diagnose button and, last, the
        /// indicator grid; UpdateRightPanelContent depends on that order.
        /// </summary>
        public override StackPanel CreateRightPanelContent()
        {
            var label = new Label
                        { FontSize = 18, Name = "passwd" };
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            label.Content = text.GetText("Password") + GetAccessLevel();
            label.HorizontalAlignment = HorizontalAlignment.Center;
            RightPanel.Children.Add(label);
            var label2 = new Label
                         { FontSize = 18, Name = "Number" };
            label2.Content = text.GetText("Number");
            label2.HorizontalAlignment = HorizontalAlignment.Center;
            RightPanel.Children.Add(label2);
            var button = new Button
                         {
                             Name = "diognise",
                             Padding =
                                 new Thickness(5),
                             Margin = new Thickness(10)
                         };
            button.Click += diogniseButton_Click;
            button.Content = text.GetText("Diognise");
            button.HorizontalAlignment = HorizontalAlignment.Center;
            // The simulator has no port to send the diagnostic request to.
            if (isSim)
            {
                button.IsEnabled = false;
            }
            RightPanel.Children.Add(button);
            addDiogniseIndicatorsInRightPanel();
            return RightPanel;
        }

        /// <summary>
        /// Reads the access level again from the cached password register, then updates the two
        /// labels on the panel's dispatcher thread.
        /// </summary>
        public override void UpdateRightPanelContent()
        {
            var param = new s_registr
                        {
                            i_start = RegPassword,
                            i_quantity = 2,
                            type = e_type_func.READINPUT,
                            type_val = e_type_val.INT
                        };
            access = (int)getDefaultRegisterValue(param);
            RightPanel.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(
                    () =>
                    {
                        var text = Singleton_TextHandler.GetInstance();
                        // Stopping one short of Count skips the last child, which is the indicator
                        // grid.
                        for (int i = 0; i < RightPanel.Children.Count - 1; i++)
                        {
                            if (RightPanel.Children[i].GetType() == typeof(Label)
                                && ((RightPanel.Children[i] as Label).Name == "passwd"))
                            {
                                (RightPanel.Children[i] as Label).Content = text.GetText("Password")
                                                                            + access;
                            }
                            else if (RightPanel.Children[i].GetType() == typeof(Label)
                                     && (RightPanel.Children[i] as Label).Name == "Number")
                            {
                                (RightPanel.Children[i] as Label).Content = text.GetText("Number")
                                                                            + serialNumber;
                            }
                        }
                    }));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the impulse weight as a double from its holding register.
        /// </summary>
        protected override double getWeightImpulse()
        {
            return (double)getDefaultRegisterValue(findRegister(start_weight_impulse, e_type_func.READHOLD));
        }




        public override int GetCountLineFilter()
        {
            return numberLineFileters;
        }

        public override int GetCountSqFilter()
        {
            return NUMBERSQFILTER;
        }

        private void warning_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sending is paused while the two high-priority commands are queued, then resumed.
        /// </summary>
        private void diogniseButton_Click(object sender, RoutedEventArgs e)
        {
            enabledSending = false;
            byte[] bytes = { START_PLOTNOST_RU };
            _outparcel.SendHighPriorityCommandToDevice(bytes);
            inquireDiagRegister();
            enabledSending = true;
        }

        /// <summary>
        /// Queues the three-byte request 8, 0, 2 and installs diogniseParcer for the reply.
        /// </summary>
        private void inquireDiagRegister()
        {
            var bytes = new byte[3];
            bytes[0] = 8;
            bytes[1] = 0;
            bytes[2] = 2;
            _outparcel.SendHighPriorityCommandToDevice(bytes);
            Singleton_COMport.GetInstance().SetHandler(diogniseParcer);
        }

        /// <summary>
        /// Accepts a reply whose function byte is 8 and whose fourth byte is 2, reading the word
        /// from bytes 4 and 5 high byte first; other replies go to the normal parser and this
        /// handler stays installed.
        /// </summary>
        private void diogniseParcer(byte[] data)
        {
            if (data[1] == 8 && data[3] == 2)
            {
                for (int i = 0; i < 16; i++)
                {
                    // Example: data[4] = 0x00 and data[5] = 0x05 set flags 0 and 2 and clear the
                    // rest.
                    int shifted = (short)((data[4] << 8) | data[5]) >> i;
                    int bit = shifted & 1;
                    diogniseRegValue[i] = bit == 1 ? true : false;
                }
                RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { ColorizeIndicators(); }));
                Singleton_COMport.GetInstance().SetHandler(_answer.parceIt);
            }
            else
            {
                _answer.parceIt(data);
            }
        }

        /// <summary>
        /// Simulator variant: takes the word from the first two bytes of the input-register map and
        /// colours the indicators the same way.
        /// </summary>
        private void diogniseParcer()
        {
            byte[] bytes = _answer.getRawBytes(0, 2, e_type_func.READINPUT);
            for (int i = 0; i < 16; i++)
            {
                int shifted = (short)((bytes[0] << 8) | bytes[1]) >> i;
                int bit = shifted & 1;
                diogniseRegValue[i] = bit == 1 ? true : false;
            }
            RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { ColorizeIndicators(); }));
        }

        public override void SetDataSimulation(byte[] map3, byte[] map4,
                                               Dictionary<int, byte[]> i_graphs)
        {
            base.SetDataSimulation(map3, map4, i_graphs);
            diogniseParcer();
        }

        /// <summary>
        /// Set bits are shown with the ReceiveRed brush and clear bits with SendGreen; grid child i
        /// must be the button for bit i.
        /// </summary>
        private void ColorizeIndicators()
        {
            foreach (UIElement child in RightPanel.Children)
            {
                if (child.GetType() == typeof(Grid))
                {
                    var grid = child as Grid;
                    for (int i = 0; i < grid.Children.Count; i++)
                    {
                        Brush color;
                        if (diogniseRegValue[i])
                        {
                            color = (Brush)Application.Current.FindResource("ReceiveRed");
                        }
                        else
                        {
                            color = (Brush)Application.Current.FindResource("SendGreen");
                        }
                        ((grid.Children[i] as Button).Content as Ellipse).Fill = color;
                    }
                }
            }
        }

        private void addDiogniseIndicatorsInRightPanel()
        {
            var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                // Four buttons per row, so sixteen bits fill four rows, with bit i in column i %
                // 4.
                if (i % 4 == 0)
                {
                    grid.RowDefinitions.Add(new RowDefinition());
                }
                if (i <= 4)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                }
                var button = new Button
                             {
                                 Background = null,
                                 BorderBrush = null,
                                 BorderThickness = new Thickness(0),
                                 MinWidth = 20,
                                 MinHeight = 20
                             };
                button.Click += diogBut_Click;
                Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                // A version-specific text key is used when it exists; otherwise the generic key
                // for that bit index is used.
                string tipTitleName = "diogniseToolTip" + version + i;
                button.ToolTip = text.CheckName(tipTitleName) ? text.GetText(tipTitleName) : text.GetText("diogniseToolTip" + i);
                var ellipse = new Ellipse
                              {
                                  Fill =
                                      (Brush)Application.Current.FindResource("IndicatorGrey"),
                                  Width = 10,
                                  Height = 10
                              };
                button.Content = ellipse;
                Grid.SetColumn(button, i % 4);
                Grid.SetRow(button, grid.RowDefinitions.Count - 1);
                grid.Children.Add(button);
            }
            RightPanel.Children.Add(grid);
        }

        /// <summary>
        /// Finds the clicked button's index in the grid and opens an information window with the
        /// bit's title and description, using the same version-then-generic key lookup.
        /// </summary>
        private void diogBut_Click(object sender, RoutedEventArgs e)
        {
            var grid = (sender as Button).Parent as Grid;
            for (int i = 0; i < grid.Children.Count; i++)
            {
                if (sender.Equals(grid.Children[i]))
                {
                    var text = Singleton_TextHandler.GetInstance();
                    string contentTitleName = "diogniseTipContent" + version + i;
                    var content = new TextBlock
                                  {
                                      TextWrapping = TextWrapping.WrapWithOverflow,
                                      Text = text.CheckName(contentTitleName) ? text.GetText(contentTitleName) : text.GetText("diogniseTipContent" + i),
                                      Background = Brushes.White,
                                      Margin = new Thickness(10),
                                      Padding = new Thickness(5)
                                  };

                    string titleName = "diogniseToolTip" + version + i;
                    var title = text.CheckName(titleName) ? text.GetText(titleName) : text.GetText("diogniseToolTip" + i);
                    new HighLevel.InformationWnd(
                        title,
                        content,
                        HighLevel.InformationWndType.INFO)
                    {
                        Title = title,
                        Owner = Application.Current.MainWindow,
                        WindowStartupLocation =
                            WindowStartupLocation.CenterScreen
                    }.Show();
                }
            }
        }

        /// <summary>
        /// Builds line filters from lowfreqN, highfreqN and percentN entries in the graph's
        /// depends, square filters when active_sq is present, and only logs when active_kol is
        /// present.
        /// </summary>
        public override SimpleElement<s_registr> RenderFilterForSpectr(ref SimpleElement<s_registr> in_graph)
        {
            var logsOb = Singleton_Logs.GetInstance();
            var graph = (Graph)in_graph;
            if (graph.depends.ContainsKey("active_line"))
            {
                var buferLineFilters = new Filter_l[numberLineFileters];
                const string lowFreq = "lowfreq";
                const string highFreq = "highfreq";
                const string percent = "percent";
                // N runs from 1 to 4; at the first missing key a message is logged and the loop
                // stops, so that slot and the later ones stay null.
                for (int i = 1; i < buferLineFilters.Length + 1; i++)
                {
                    if (graph.depends.ContainsKey(lowFreq + i) && graph.depends.ContainsKey(highFreq + i)
                        && graph.depends.ContainsKey(percent + i))
                    {
                        buferLineFilters[i - 1] = new Filter_l(
                            graph.depends[lowFreq + i],
                            graph.depends[highFreq + i],
                            graph.depends[percent + i]) { active = graph.depends["active_line"] };
                    }
                    else
                    {
                        var text = Singleton_TextHandler.GetInstance();
                        logsOb.AddEvent(text.GetText("ErrorParsingLineFilt") + GetType());
                        break;
                    }
                }
                graph.SetLineFilters(buferLineFilters);
            }
            if (graph.depends.ContainsKey("active_sq"))
            {
                createSqFileters(graph);
            }
            if (graph.depends.ContainsKey("active_kol"))
            {
                var text = Singleton_TextHandler.GetInstance();
                logsOb.AddEvent(text.GetText("AlgorithmNotFoundKol"));
            }
            return in_graph;
        }

        /// <summary>
        /// Reads six gas and six liquid coefficients from depends; all twelve keys and active_sq
        /// must be there.
        /// </summary>
        protected virtual void createSqFileters(Graph graph)
        {
            var buferUfilters = new Filter_U[NUMBERSQFILTER];
            buferUfilters[0] = new Filter_U(
                graph.depends["a_gas"],
                graph.depends["b_gas"],
                graph.depends["c_gas"],
                graph.depends["a1_gas"],
                graph.depends["b1_gas"],
                graph.depends["c1_gas"],
                "gas") { active = graph.depends["active_sq"] };
            buferUfilters[1] = new Filter_U(
                graph.depends["a"],
                graph.depends["b"],
                graph.depends["c"],
                graph.depends["a1"],
                graph.depends["b1"],
                graph.depends["c1"],
                "liquid") { active = graph.depends["active_sq"] };
            graph.SetSquareFilters(buferUfilters);
        }

        /// <summary>
        /// Builds half-spectrum points from the cached spectrum: the point-count code 0, 1, 2 or 3
        /// means 1024, 512, 256 or 128 points, and x spacing is 2 * Fmax / count.
        /// </summary>
        protected Point[] getGraphAccordFurie(s_registr[] regs)
        {
            int[] response = _answer.getSpectr(regs);
            var regfFmax = new s_registr[] { new s_registr { i_quantity = 2, i_start = start_fmax, level = 6, type = e_type_func.READHOLD, type_val = e_type_val.FLOAT } };
            var fmax = (double)getDefaultRegisterValue(regfFmax);
            var regfSkrDiskr = new s_registr[] { new s_registr { i_quantity = 1, i_start = startPointNum, level = 6, type = e_type_func.READHOLD, type_val = e_type_val.INT } };
            var typeOfMsrmntPoints = (int)getDefaultRegisterValue(regfSkrDiskr);
            int countOfMsrmntPoints;
            switch (typeOfMsrmntPoints)
            {
                case 0:
                    {
                        countOfMsrmntPoints = 1024;
                        break;
                    }
                case 1:
                    {
                        countOfMsrmntPoints = 512;
                        break;
                    }
                case 2:
                    {
                        countOfMsrmntPoints = 256;
                        break;
                    }
                case 3:
                    {
                        countOfMsrmntPoints = 128;
                        break;
                    }
                // For any other code the count is 1, so count / 2 is 0 and an empty array is
                // returned.
                default:
                    {
                        countOfMsrmntPoints = 1;
                        break;
                    }
            }
            // A reply shorter than half the point count gives a single point at the origin.
            if (response.Length < countOfMsrmntPoints / 2) return new[] { new Point(0, 0) };
            // Example: Fmax 500 and code 1 give 512 points, spacing 1000 / 512 ≈ 1.95, and 256
            // points up to about 498.
            var dFreq = fmax * 2 / countOfMsrmntPoints;
            var graphPoints = new Point[countOfMsrmntPoints / 2];
            for (int i = 0; i < (countOfMsrmntPoints / 2); i++)
            {
                graphPoints[i] = new Point(dFreq * i, response[i]);
            }
            return graphPoints;
        }

        /// <summary>
        /// Reads Fmax from the same register as getGraphAccordFurie and passes it to the base graph
        /// builder.
        /// </summary>
        protected Point[] getGraphNoise(s_registr[] regs)
        {
            var regfFmax = new s_registr[] { new s_registr { i_quantity = 2, i_start = START_FMAX, level = 6, type = e_type_func.READHOLD, type_val = e_type_val.FLOAT } };
            var fmax = (double)getDefaultRegisterValue(regfFmax);
            return getGraph(regs, fmax);
        }

        /// <summary>
        /// Queues reads of the access-level input register and the serial holding register, then
        /// enables sending.
        /// </summary>
        protected override void InquireInitData()
        {
            InquireOneRegister(RegPassword, e_type_func.READINPUT);
            InquireOneRegister(start_serial_num, e_type_func.READHOLD);
            enabledSending = true;
        }

        /// <summary>
        /// Method to parce number of device
        /// </summary>
        /// <param name="data"></param>
        /// <returns> True - if number of device was possible to parse </returns>
        private bool ParseDeviceNumber(byte[] data)
        {
            _answer.parceIt(data);
            var param = new s_registr
                        {
                            i_start = START_SERIALNUM,
                            i_quantity = 2,
                            type_val = e_type_val.INT,
                            type = e_type_func.READHOLD
                        };
            serialNumber = (int)getDefaultRegisterValue(param);
            attemptInquireCount = serialNumber == 0 ? ++attemptInquireCount : 0;
            if (serialNumber <= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Process of reading holding registers after open com port
        /// </summary>
        /// <param name="data">response of device</param>
        protected void initReceived(byte[] data)
        {
            // Every startup reply is parsed and the access level updated, even before the serial
            // is known.
            _answer.parceIt(data);
            var param = new s_registr
                        {
                            i_start = RegPassword,
                            i_quantity = 2,
                            type = e_type_func.READINPUT,
                            type_val = e_type_val.INT
                        };
            access = (int)getDefaultRegisterValue(param);
            // Startup ends once a positive serial arrives or after repeated zero serials; the
            // panel is refreshed, the normal parser is restored and RaiseLetsPlayEvent fires.
            if (ParseDeviceNumber(data) || attemptInquireCount > MAX_ATTEMPT_COUNT)
            {
                UpdateRightPanelContent();
                Singleton_COMport.GetInstance().SetHandler(_answer.parceIt);
                RaiseLetsPlayEvent();
            }
        }

        /// <summary>
        /// Left empty; the access level is read from the password register in initReceived and
        /// UpdateRightPanelContent.
        /// </summary>
        protected override void ParsePassWD(byte[] data)
        {
        }

        /// <summary>
        /// Drops pending high-priority commands, sends byte 67 and then the password as four bytes,
        /// and queues a fresh read of the access and serial registers.
        /// </summary>
        public override void EnterPasswd(IDataIndexator[] regs, object val)
        {
            _outparcel.ClearHighPriorityQueue();
            var command = new ArrayList();
            command.Add((byte)67);
            // On a little-endian host the swaps reverse the bytes, so 12345 (0x3039) is sent as 00
            // 00 30 39, high byte first.
            byte[] rawBytes = BitConverter.GetBytes((int)val);
            var tempBytes = new byte[2];
            tempBytes[0] = rawBytes[0];
            tempBytes[1] = rawBytes[1];
            rawBytes[0] = rawBytes[3];
            rawBytes[1] = rawBytes[2];
            rawBytes[3] = tempBytes[0];
            rawBytes[2] = tempBytes[1];
            command.AddRange(rawBytes);
            _outparcel.SendHighPriorityCommandToDevice((byte[])command.ToArray(typeof(byte)));
            var logs = Singleton_Logs.GetInstance();
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            logs.AddAlarmEvent(text.GetText("passwdSent"));
            // The update handler refreshes the right panel so the new access level shows once the
            // read completes.
            InquireInitData();
            AddHandlerUpdate(
                (e, o) =>
                {
                    UpdateRightPanelContent();
                });
        }

        /// <summary>
        /// Medium codes 0 and anything above 4 count as liquid; codes 1 to 4 do not.
        /// </summary>
        public override bool isMediumLiquid()
        {
            var reg = findRegister(START_REGISTER_MEDIUM, e_type_func.READHOLD);
            var medium = (int)getDefaultRegisterValue(reg);

            if (medium == 0 | medium > 4) return true;

            return false;
        }

        /// <summary>
        /// Accepts integer input of 200 or more, stores it as factDU and recalculates S; other
        /// input only raises an alarm message.
        /// </summary>
        public void SetFactDU(s_registr[] regs, object val)
        {
            object buf;
            var logs = Singleton_Logs.GetInstance();
            var text = Singleton_TextHandler.GetInstance();
            if (Card.CheckRightValue(val.ToString(), typeof(int), out buf) && (double)val >= 200)
            {
                factDU = (int)buf;
                if (Kn != 0) calcAndUpdSheetForDip();
            }
            else
            {
                logs.AddAlarmEvent(text.GetText("ValueMustBe") + " > 200");
            }
        }


        /// <summary>
        /// Place-of-point coefficients: point 1 gives Kn 1.65 and Kv 0.84, any other value gives
        /// 1.42 and 1, which are also the initial values.
        /// </summary>
        private float Kn = 1.42f;

        private float Kv = 1f;
        public void setPlaceOfMeasuringPOint(s_registr[] regs, object val)
        {
            var value = (int)((double)val);
            // Kn and Kv are always updated so a later size entry uses the chosen point.
            if (factDU != 0)
            {
                Kn = value == 1 ? 1.65f : 1.42f;
                Kv = value == 1 ? 0.84f : 1f;
                calcAndUpdSheetForDip();
                return;
            }
            Kn = value == 1 ? 1.65f : 1.42f;
            Kv = value == 1 ? 0.84f : 1f;
        }

        /// <summary>
        /// Sizes missing from switchK3forDU give Kd 0, so S becomes 0 and GetS shows an empty cell.
        /// </summary>
        private void calcAndUpdSheetForDip()
        {
            var Kd = switchK3forDU(factDU);
            // Example: size 250 at point 0 (Kv 1, Kn 1.42): (250 / 40)² = 39.0625, giving
            // S = 0.921 * 1 * 1.42 * 39.0625 ≈ 51.1.
            S = Kd * Kv * Kn * ((factDU / 40f) * (factDU / 40f));
        }

        /// <summary>
        /// Maps listed pipe sizes from 200 to 2000 to a coefficient; any other size returns 0.
        /// </summary>
        private float switchK3forDU(int factDU)
        {
            float Kd = 0;
            switch (factDU)
            {
                case 200:
                    Kd = 0.905f;
                    break;
                case 250:
                    Kd = 0.921f;
                    break;
                case 300:
                    Kd = 0.930f;
                    break;
                case 350:
                    Kd = 0.932f;
                    break;
                case 400:
                    Kd = 0.938f;
                    break;
                case 450:
                    Kd = 0.938f;
                    break;
                case 500:
                    Kd = 0.940f;
                    break;
                case 600:
                    Kd = 0.944f;
                    break;
                case 700:
                    Kd = 0.948f;
                    break;
                case 800:
                    Kd = 0.952f;
                    break;
                case 900:
                    Kd = 0.956f;
                    break;
                case 1000:
                    Kd = 0.960f;
                    break;
                case 1100:
                    Kd = 0.963f;
                    break;
                case 1200:
                    Kd = 0.967f;
                    break;
                case 1300:
                    Kd = 0.970f;
                    break;
                case 1400:
                    Kd = 0.975f;
                    break;
                case 1500:
                    Kd = 0.976f;
                    break;
                case 1600:
                    Kd = 0.978f;
                    break;
                case 1800:
                    Kd = 0.981f;
                    break;
                case 2000:
                    Kd = 0.985f;
                    break;
                default:
                    factDU = 0;
                    break;
            }
            return Kd;
        }

        /// <summary>
        /// Flow equals kf * kmedium * klen * ktransf * Fmax, times the scale coefficient when bit
        /// 0x20 of register 924 is clear; all coefficients 1, Fmax 100 and scale 2 give 200.
        /// </summary>
        public object getCalcFlow(s_registr[] regs)
        {
            var reg = findRegister(START_KF, e_type_func.READHOLD);
            double kf = (double)getDefaultRegisterValue(reg);
            reg = findRegister(START_KF_MEDIUM, e_type_func.READHOLD);
            double kf_medium = (double)getDefaultRegisterValue(reg);
            reg = findRegister(START_KF_LEN, e_type_func.READHOLD);
            double kf_len = (double)getDefaultRegisterValue(reg);
            reg = findRegister(START_KF_TRANSF, e_type_func.READHOLD);
            double kf_tansf = (double)getDefaultRegisterValue(reg);
            reg = findRegister(START_FMAX, e_type_func.READHOLD);
            double f = (double)getDefaultRegisterValue(reg);
            var register_wrapper = new[] { findRegister(924, e_type_func.READHOLD) };
            var swtchFlwO = (bool)getSwitchOffKConvert(register_wrapper);
            var Q = kf * kf_medium * kf_len * kf_tansf * f;
            if (!swtchFlwO)
            {
                reg = findRegister(START_KF_SCALE, e_type_func.READHOLD);
                double kconvert = (double)getDefaultRegisterValue(reg);
                Q *= kconvert;
            }
            return Q;
        }

        /// <summary>
        /// Plain storage for the square-filter inputs; nothing is sent to the device until
        /// setSqFilterData runs.
        /// </summary>
        public void setQminsqFilter(s_registr[] regs, object value)
        {
            qminSqFilter = (double)value;
        }

        public object getqMinSqFilter(s_registr[] regs)
        {
            return qminSqFilter;
        }

        public void setAminSqFilter(s_registr[] regs, object value)
        {
            aminSqFilter = (double)value;
        }

        public object getAminSqFilter(s_registr[] regs)
        {
            return aminSqFilter;
        }

        public void setAMaxSqFilter(s_registr[] regs, object value)
        {
            amaxSqFilter = (double)value;
        }

        public object getAMaxSqFilter(s_registr[] regs)
        {
            return amaxSqFilter;
        }

        /// <summary>
        /// k and b stay 0 until calculateSqFilter has run.
        /// </summary>
        public object getKSqFilter(s_registr[] regs)
        {
            return kSqFilter;
        }

        public object getBSqFilter(s_registr[] regs)
        {
            return bSqFilter;
        }

        /// <summary>
        /// Fits the amplitude threshold line through (q, Amin) and (Fmax, Amax), where q is the
        /// frequency for Qmin after dividing out all five coefficients.
        /// </summary>
        public void calculateSqFilter(s_registr[] regs, object value)
        {
            var reg = findRegister(START_KF, e_type_func.READHOLD);
            double kf = (double)getDefaultRegisterValue(reg);
            reg = findRegister(START_KF_MEDIUM, e_type_func.READHOLD);
            double kf_medium = (double)getDefaultRegisterValue(reg);
            reg = findRegister(START_KF_LEN, e_type_func.READHOLD);
            double kf_len = (double)getDefaultRegisterValue(reg);
            reg = findRegister(START_KF_TRANSF, e_type_func.READHOLD);
            double kf_tansf = (double)getDefaultRegisterValue(reg);
            reg = findRegister(START_FMAX, e_type_func.READHOLD);
            double f = (double)getDefaultRegisterValue(reg);
            reg = findRegister(START_KF_SCALE, e_type_func.READHOLD);
            double kf_scale = (double)getDefaultRegisterValue(reg);
            // Example: Qmin 10 with a coefficient product of 0.5 gives q = 20; with Fmax 500, Amin
            // 1 and Amax 5, k = 4 / 480 ≈ 0.00833 and b ≈ 0.833.
            var q = qminSqFilter / kf / kf_medium / kf_len / kf_tansf / kf_scale;
            kSqFilter = (amaxSqFilter - aminSqFilter) / (f - q);
            bSqFilter = aminSqFilter - q * kSqFilter;
        }

        /// <summary>
        /// Writes b, k and fixed values into one of two holding-register blocks chosen by the
        /// medium code; calculateSqFilter must run first, or zeros for k and b are written.
        /// </summary>
        public void setSqFilterData(s_registr[] regs, object value)
        {
            var reg = findRegister(START_REGISTER_MEDIUM, e_type_func.READHOLD);
            var ru = (int)getDefaultRegisterValue(reg);
            reg = findRegister(START_FMAX, e_type_func.READHOLD);
            double f = (double)getDefaultRegisterValue(reg);
            int curCreg, kCreg, QminACreg, QminBCreg, corKAcreg, corMinAcreg, corBcreg, corABcreg;
            // Codes below 5 use registers 98 to 112, all others 114 to 128.
            if (ru < 5)
            {
                curCreg = 98;
                kCreg = 100;
                QminACreg = 102;
                QminBCreg = 108;
                corKAcreg = 106;
                corMinAcreg = 104;
                corBcreg = 110;
                corABcreg = 112;
            }
            else
            {
                curCreg = 114;
                kCreg = 116;
                QminACreg = 118;
                QminBCreg = 124;
                corKAcreg = 122;
                corMinAcreg = 120;
                corBcreg = 126;
                corABcreg = 128;
            }
            var register = findRegister(curCreg, e_type_func.READHOLD);
            setValueForSingleRegister(register, bSqFilter);
            register = findRegister(kCreg, e_type_func.READHOLD);
            setValueForSingleRegister(register, kSqFilter);
            register = findRegister(QminACreg, e_type_func.READHOLD);
            setValueForSingleRegister(register, 0.0f);
            register = findRegister(QminBCreg, e_type_func.READHOLD);
            setValueForSingleRegister(register, 0.0f);
            register = findRegister(corKAcreg, e_type_func.READHOLD);
            setValueForSingleRegister(register, 0.0f);
            register = findRegister(corMinAcreg, e_type_func.READHOLD);
            setValueForSingleRegister(register, 70000f);
            register = findRegister(corBcreg, e_type_func.READHOLD);
            setValueForSingleRegister(register, 0.0f);
            register = findRegister(corABcreg, e_type_func.READHOLD);
            // The last register gets one above the current Fmax.
            setValueForSingleRegister(register, f + 1);
        }

        /// <summary>
        /// Cells whose register start is not a multiple of 4 are shown times 100, so a stored 0.5
        /// at register 806 shows as 50, while register 808 is shown as stored.
        /// </summary>
        public virtual object getTableValue(s_registr[] reg)
        {
            var curvalue = (double)getDefaultRegisterValue(reg);
            if (reg[0].i_start % 4 != 0)
            {
                curvalue *= 100;
            }
            return curvalue;
        }

        /// <summary>
        /// Reverses getTableValue: the same cells are divided by 100 before writing.
        /// </summary>
        public virtual void setTableValue(s_registr[] reg, object value)
        {
            double buferValue;
            if (reg[0].i_start % 4 != 0)
            {
                buferValue = (double)value / 100;
            }
            else
            {
                buferValue = (double)value;
            }
            setValueForSingleRegister(reg, buferValue);
        }

        #region Access to registers alghorithms

        /// <summary>
        /// Bit getters test one bit of the second byte returned by getRegisterBytes; setters change
        /// only that bit and keep the first byte as read.
        /// </summary>
        public object getSwitchOffKConvert(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if ((value[1] & 0x20) == 0x20)
            {
                return true;
            }
            return false;
        }

        public void setSwitchOffKConvert(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x20) : (byte)(bytes[1] & 0xDF);
            var newBytes = new byte[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public object getSwitchOffTemperatureCorr(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if ((value[1] & 0x80) == 0x80)
            {
                return true;
            }
            return false;
        }

        public void setSwitchOfTemperatureCorr(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x80) : (byte)(bytes[1] & 0x7f);
            var newBytes = new byte[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        /// <summary>
        /// Установка значения предельной частоты на выходе 0-10кГц
        /// </summary>
        /// <param name="regs"></param>
        /// <param name="val"></param>
        public void setHighLimitFreqOut(s_registr[] regs, object val)
        {
            // The coefficient is 2500 divided by the entered limit, so a limit of 1000 gives 2.5;
            // it is written before the limit itself.
            var Kf = 2500 / (double)val;
            var curReg = ((getElementById(START_PLOTNOST_RU) as SimpleElementModBus).po_registr);
            setValueForSingleRegister(curReg, Kf);
            setValueForSingleRegister(regs, val);
        }

        /// <summary>
        /// The device stores display choices counting from 1 while the UI counts from 0;
        /// SetDisplayStringValue adds the 1 back.
        /// </summary>
        public object GetDisplayStringValue(s_registr[] regs)
        {
            return (int)getDefaultRegisterValue(regs) - 1;
        }

        public void SetDisplayStringValue(s_registr[] regs, object val)
        {
            setValueForSingleRegister(regs, (double)val + 1);
        }

        /// <summary>
        /// GetFactDU and GetS return an empty string instead of 0 so the cell stays blank until a
        /// size is entered.
        /// </summary>
        public object GetFactDU(s_registr[] regs)
        {
            if (factDU != 0)
            {
                return factDU;
            }
            return "";
        }

        public object GetS(s_registr[] regs)
        {
            if (S != 0)
            {
                return S;
            }
            return "";
        }

        /// <summary>
        /// S is derived only, so a write raises an alarm and changes nothing.
        /// </summary>
        public void SetS(s_registr[] regs, object val)
        {
            var logs = Singleton_Logs.GetInstance();
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            logs.AddAlarmEvent(text.GetText("CantBeSet"));
        }

        public object GetFlowForDip(s_registr[] regs)
        {
            var flowReg = findRegister(START_OF_FLOWREG, e_type_func.READINPUT);
            return ((double)getDefaultRegisterValue(flowReg) * S);
        }

        /// <summary>
        /// Example: mode up to 4 with Qmax 3600 and S 51.1 gives 3600 / 3600 * 51.1 = 51.1.
        /// </summary>
        public object GetMeasuringImpulse(s_registr[] regs)
        {
            double I = 0;

            var modeReg = findRegister(START_MODE, e_type_func.READHOLD);
            if ((int)getDefaultRegisterValue(modeReg) <= 4)
            {
                var qmaxReg = findRegister(START_QMAX, e_type_func.READHOLD); //Qmax
                I = (double)getDefaultRegisterValue(qmaxReg) / 3600 * S;
            }
            else
            {
                var weightImpulseReg = findRegister(START_WEIGHT_IMPULSE, e_type_func.READHOLD);//Вес импулса
                I = (double)getDefaultRegisterValue(weightImpulseReg) * S;
            }
            return I;
        }

        /// <summary>
        /// Kn 1.65 reads as 1 and Kn 1.42 as 2, so a point set to 0 or 2 reads back as 2.
        /// </summary>
        public object GetPlaceOfPoint(s_registr[] regs)
        {
            if (Kn == 1.65f)
            {
                return 1;
            }
            if (Kn == 1.42f)
            {
                return 2;
            }
            return 0;
        }


        /// <summary>
        /// get value for combobox POrts, 4 = true value
        /// </summary>
        /// <param name="regs"></param>
        /// <returns></returns>
        public object getExtSettingPort(s_registr[] regs)
        {
            int buf = (int)getDefaultRegisterValue(regs);
            // A stored 3 always reads back as combo item 4.
            buf = buf == 3 ? 4 : buf;
            return buf;
        }

        /// <summary>
        /// set value for combobox POrts, 3 = true value
        /// </summary>
        /// <param name="regs"></param>
        /// <param name="val"></param>
        public void setExtSettingPort(s_registr[] regs, object val)
        {
            // Input is clamped to 4, and combo item 4 is stored as device code 3.
            ushort buf = (double)val > 4 ? (ushort)4 : (ushort)(double)val;
            buf = buf == 4 ? (ushort)3 : buf;
            setValueForSingleRegister(regs, buf);
        }

        /// <summary>
        /// Config Analog 1 and 2 channels
        /// </summary>
        /// <param name="regs">configured registers</param>
        /// <param name="val">value of combobox</param>
        public virtual void configAnalog1(s_registr[] regs, object val)
        {
            var buf = (short)((double)val);
            var old_val = (short)(int)getDefaultRegisterValue(regs);
            short new_val = (short)(buf | old_val & 0xFFF0);
            setValueForSingleRegister(regs, (double)new_val);
        }

        public virtual object getConfigAnalog1(s_registr[] regs)
        {
            return ((int)getDefaultRegisterValue(regs) & 0x0F);
        }

        public virtual void configAnalog2(s_registr[] regs, object val)
        {
            var buf = (ushort)((double)val);
            var old_val = (ushort)(int)getDefaultRegisterValue(regs);
            // Example: old value 0x1234 and choice 7 give (7 << 4) | 0x1204 = 0x1274.
            ushort new_val = (ushort)((buf << 4) | old_val & 0xFF0F);
            setValueForSingleRegister(regs, (double)new_val);
        }

        /// <summary>
        /// Each getter masks its nibble and shifts it down, so 0x1274 reads as 7 for channel 2.
        /// </summary>
        public virtual object getConfigAnalog2(s_registr[] regs)
        {
            return (((int)getDefaultRegisterValue(regs) & 0xF0) >> 4);
        }

        public virtual void configAnalog3(s_registr[] regs, object val)
        {
            var buf = (ushort)((double)val);
            var old_val = (ushort)(int)getDefaultRegisterValue(regs);
            ushort new_val = (ushort)((buf << 8) | old_val & 0xF0FF);
            setValueForSingleRegister(regs, (double)new_val);
        }

        public virtual object getConfigAnalog3(s_registr[] regs)
        {
            return (((int)getDefaultRegisterValue(regs) & 0xF00) >> 8);
        }

        public virtual void configAnalog4(s_registr[] regs, object val)
        {
            var buf = (ushort)((double)val);
            var old_val = (ushort)(int)getDefaultRegisterValue(regs);
            ushort new_val = (ushort)((buf << 12) | old_val & 0x0FFF);
            setValueForSingleRegister(regs, (double)new_val);
        }

        public virtual object getConfigAnalog4(s_registr[] regs)
        {
            return (((int)getDefaultRegisterValue(regs) & 0xF000) >> 12);
        }

        /// <summary>
        /// Setters for ids 163 to 167 set or clear bits 0 to 4 of the second register byte,
        /// matching the getters below.
        /// </summary>
        public void SwitchAnalog(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x01) : (byte)(bytes[1] & 0xFE);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void SwitchFreq(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x02) : (byte)(bytes[1] & 0xFD);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void Switch420mA(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x04) : (byte)(bytes[1] & 0xFB);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void SwitchIntemp(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x08) : (byte)(bytes[1] & 0xF7);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void SwitchCalcDensity(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x10) : (byte)(bytes[1] & 0xEF);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        /// <summary>
        /// Same bit pattern as the other switches, with bit 0 for the square filter.
        /// </summary>
        public void SwitchSqFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x01) : (byte)(bytes[1] & 0xFE);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        /// <summary>
        /// Modes are stored in bits 6 to 8 after clearing them: 0 gives 000, 1 gives 011, 2 gives
        /// 101, 3 gives 111; any other mode writes nothing.
        /// </summary>
        public void SwitchKolFilter(s_registr[] regs, object val)
        {
            int value = (int)getDefaultRegisterValue(regs);
            value = value & 0xFE3F;
            int add;
            switch ((int)((double)val))
            {
                case 0:
                    add = 0x00;
                    value = value | add;
                    break;

                case 1:
                    add = 0xC0;
                    value = value | add;
                    break;

                case 2:
                    add = 0x140;
                    value = value | add;
                    break;

                case 3:
                    add = 0x1C0;
                    value = value | add;
                    break;
                default:
                    return;
            }
            setValueForSingleRegister(regs, (double)value);
        }

        /// <summary>
        /// The four line filters use bits 1 to 4 of the second byte, the 50 Hz filter bit 0.
        /// </summary>
        public void SwitchFstLineFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x02) : (byte)(bytes[1] & 0xFD);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void SwitchScndLineFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x04) : (byte)(bytes[1] & 0xFB);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void SwitchThrdLineFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x08) : (byte)(bytes[1] & 0xF7);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public virtual void SwitchFthLineFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x10) : (byte)(bytes[1] & 0xEF);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void Switch50HzFilter(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x01) : (byte)(bytes[1] & 0xFE);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        /// <summary>
        /// Phase, viscosity tables, density and K regulation use bits 2 to 5 of their register's
        /// second byte.
        /// </summary>
        public void SwitchPhaseDefine(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x04) : (byte)(bytes[1] & 0xFB);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void SwitchUsingTablesviscosity(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x08) : (byte)(bytes[1] & 0xF7);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void SwitchUsingDensity(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x10) : (byte)(bytes[1] & 0xEF);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void SwitchRegulatingK(s_registr[] regs, object val)
        {
            var bytes = getRegisterBytes(regs);
            byte lowByte = ((bool)val) ? (byte)(bytes[1] | 0x20) : (byte)(bytes[1] & 0xDF);
            var newBytes = new[] { bytes[0], lowByte };
            setByteValueForRegister(regs, newBytes);
        }

        public void SetNumberOfPoints(s_registr[] regs, object val)
        {
            setValueForSingleRegister(regs, val);
        }

        public object GetNumberOfPoints(s_registr[] regs)
        {
            return (int)getDefaultRegisterValue(regs);
        }

        /// <summary>
        /// Not bound in the constructor; it only scales the raw value by K_AMPL.
        /// </summary>
        public object GetClutterAmpl(s_registr[] regs)
        {
            return (double)getDefaultRegisterValue(regs) * K_AMPL;
        }
        #endregion

        #region RegistersAccess
        public object GetAnalog(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if ((value[1] & 0x01) == 0x01)
            {
                return true;
            }
            return false;
        }

        public object GetSqFilter(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if ((value[1] & 0x01) == 0x01)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reverses SwitchKolFilter by reading bits 6 to 8: 0 gives 0, 3 gives 1, 5 gives 2, 7
        /// gives 3, and any other pattern gives 4.
        /// </summary>
        public object GetKolFilter(s_registr[] regs)
        {
            int value = (int)getDefaultRegisterValue(regs);
            var mode = value >> 6;
            switch (mode & 7)
            {
                case 0x00:
                    return 0;
                case 0x03:
                    return 1;
                case 0x05:
                    return 2;
                case 0x07:
                    return 3;
                default: return 4;
            }
        }

        public object GetFreq(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if ((value[1] & 0x02) == 0x02)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets or clears bit 9 of the cached value and writes the whole register back.
        /// </summary>
        public void setCorrectReinolds(s_registr[] regs, object val)
        {
            var value = (int)getDefaultRegisterValue(regs);
            ushort new_value = 0;
            if ((bool)val)
            {
                new_value = (ushort)(value | 0x200);
            }
            else
            {
                // Turning off clears only bit 9.
                new_value = (ushort)(value & ~0x200);
            }
            setValueForSingleRegister(regs, new_value);
        }

        public object getCorrectReinolds(s_registr[] regs)
        {
            var value = (int)getDefaultRegisterValue(regs);
            return (((value & 0x200) == 0x200) ? true : false);
        }


        public object Get420mA(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if ((value[1] & 0x04) == 0x04)
            {
                return true;
            }
            return false;
        }

        public object GetIntemp(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if ((value[1] & 0x08) == 0x08)
            {
                return true;
            }
            return false;
        }

        public object GetCalcDensity(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if ((value[1] & 0x10) == 0x10)
            {
                return true;
            }
            return false;
        }

        public object GetFstLineFilter(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if (((value[1]) & 0x02) == 0x02)
            {
                return true;
            }
            return false;
        }

        public object GetScndLineFilter(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if (((value[1]) & 0x04) == 0x04)
            {
                return true;
            }
            return false;
        }

        public object GetThrdLineFilter(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if (((value[1]) & 0x08) == 0x08)
            {
                return true;
            }
            return false;
        }

        public object GetFthLineFilter(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if (((value[1]) & 0x10) == 0x10)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads all four line-filter bits from the same register in filter order.
        /// </summary>
        public override bool[] GetLineFilterIndicators(s_registr[] regs)
        {
            var value = new bool[4];
            value[0] = (bool)GetFstLineFilter(regs);
            value[1] = (bool)GetScndLineFilter(regs);
            value[2] = (bool)GetThrdLineFilter(regs);
            value[3] = (bool)GetFthLineFilter(regs);
            return value;
        }

        public object Get50HzFilter(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if (((value[1]) & 0x01) == 0x01)
            {
                return true;
            }
            return false;
        }

        public object GetPhaseDefine(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if (((value[1]) & 0x04) == 0x04)
            {
                return true;
            }
            return false;
        }

        public object GetUsingTablesviscosity(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if (((value[1]) & 0x08) == 0x08)
            {
                return true;
            }
            return false;
        }

        public object GetUsingDensity(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if (((value[1]) & 0x10) == 0x10)
            {
                return true;
            }
            return false;
        }

        public object GetRegulatingK(s_registr[] regs)
        {
            var value = getRegisterBytes(regs);
            if (((value[1]) & 0x20) == 0x20)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads holding register 52, not the passed register, and shows its inverse as a
        /// percentage: a stored 1.25 shows as 80.
        /// </summary>
        public object getRateOfDryness(s_registr[] regs)
        {
            var regRateOfDryness = findRegister(52, e_type_func.READHOLD);
            var rateOfDryness = (double)getDefaultRegisterValue(regRateOfDryness);
            return (1 / rateOfDryness) * 100;
        }

        /// <summary>
        /// Writes 100 divided by the entered percent, so 80 stores 1.25.
        /// </summary>
        public void setRateOfDryness(s_registr[] regs, object value)
        {
            setValueForSingleRegister(regs, 1 / ((double)value / 100));
        }

        /// <summary>
        /// Divides dependent value 213 by dependent value 149 and scales to percent: 30 of 120
        /// gives 25.
        /// </summary>
        public object GetFlowPercent(s_registr[] regs)
        {
            object maxFlow;
            getDependValue(149, out maxFlow);
            object curFlow;
            getDependValue(213, out curFlow);
            return ((double)curFlow * 100) / (double)maxFlow;
        }
        #endregion

        /// <summary>
        /// Keeps the highest reading since the last reset; the register value alone is never
        /// returned once a larger one was seen.
        /// </summary>
        public object getMaxAmpl(s_registr[] regs)
        {
            var max = (double)getDefaultRegisterValue(regs);
            _maxAmpl = max > _maxAmpl ? max : _maxAmpl;
            return _maxAmpl;
        }

        public object getMinAmpl(s_registr[] regs)
        {
            var min = (double)getDefaultRegisterValue(regs);
            _minAmpl = _minAmpl > min ? min : _minAmpl;
            return _minAmpl;
        }

        /// <summary>
        /// Writing any value to id 252 restores the sentinels, so the next reading becomes both
        /// extremes.
        /// </summary>
        public void resetMinMaxAmpls(s_registr[] regs, object value)
        {
            _minAmpl = Double.MaxValue;
            _maxAmpl = Double.MinValue;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Writes the temperature, 25 by default, to the temperature holding register, then turns
        /// sending back on.
        /// </summary>
        protected override void SetTemperatureForCalibrator(double temperature = 25)
        {
            var register = findRegister(start_temperature, e_type_func.READHOLD);
            setValueForSingleRegister(new[] { register }, temperature);
            _outparcel.Enabled = true;
        }

        /// <summary>
        /// The minimum amplitude is truncated to an integer before being returned as a double.
        /// </summary>
        public override double getMinAmplitudeGraph()
        {
            var minAmplReg = findRegister(start_min_ampl, e_type_func.READHOLD);
            return (int)getDefaultRegisterValue(minAmplReg);
        }


        /// <summary>
        /// Minimum flow divided by 3.6 and by kf; 36 with kf 2 gives 5.
        /// </summary>
        public override double getMinFlowForGraph()
        {
            s_registr kfReg = findRegister(start_kf, e_type_func.READHOLD);
            var kf = (double)getDefaultRegisterValue(kfReg);
            return (((double)getDefaultRegisterValue(findRegister(start_minFlow, e_type_func.READHOLD))) / 3.6 / kf);
        }

        #endregion

        #region Filter master e-

        /// <summary>
        /// Opens the first wizard page with Qmin and Qmax boxes, stops other traffic and reads the
        /// coefficients the wizard needs; the page stays disabled until filterMasterSent runs.
        /// </summary>
        private void filterSetterMaster(s_registr[] regs, object value)
        {
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            var viewGrid = new HighLevel.CalibratorViewGrid(
                new[]
                {
                    HighLevel.CalibratorButtons.CANCEL,
                    HighLevel.CalibratorButtons.NEXT
                },
                MaxRow: 6, MaxColumn: 4);
            var welcomeText = new TextBlock
                              {
                                  Text = text.GetText("wizardWelcomeSettingFilter"),
                                  TextWrapping = TextWrapping.WrapWithOverflow
                              };
            Grid.SetColumn(welcomeText, 0);
            Grid.SetColumnSpan(welcomeText, 4);
            Grid.SetRow(welcomeText, 0);
            viewGrid.Children.Add(welcomeText);
            var qminHintText = new TextBlock
                               {
                                   Text = "Введите значения минимального расхода (Qmin):",
                                   TextWrapping = TextWrapping.WrapWithOverflow
                               };
            Grid.SetColumn(qminHintText, 0);
            Grid.SetColumnSpan(qminHintText, 4);
            Grid.SetRow(qminHintText, 1);
            viewGrid.Children.Add(qminHintText);
            var qminBox = new TextBox { Name = "qmin" };
            Grid.SetColumn(qminBox, 0);
            Grid.SetRow(qminBox, 2);
            viewGrid.Children.Add(qminBox);
            var qmaxHintText = new TextBlock
                               {
                                   Text = "Введите значения максимального расхода (Qmax):",
                                   TextWrapping = TextWrapping.WrapWithOverflow
                               };
            Grid.SetColumn(qmaxHintText, 0);
            Grid.SetColumnSpan(qmaxHintText, 4);
            Grid.SetRow(qmaxHintText, 3);
            viewGrid.Children.Add(qmaxHintText);
            var qmaxBox = new TextBox { Name = "qmax" };
            Grid.SetColumn(qmaxBox, 0);
            Grid.SetRow(qmaxBox, 4);
            viewGrid.Children.Add(qmaxBox);
            var readRegs = new[]
                       {
                           findRegister(start_kf, e_type_func.READHOLD),
                           findRegister(start_fmax, e_type_func.READHOLD),
                           findRegister(startCoeffVibro, e_type_func.READHOLD),
                           findRegister(startMediumCoeff, e_type_func.READHOLD),
                           findRegister(startKConvert, e_type_func.READHOLD),
                           findRegister(startSwitchOnOff, e_type_func.READHOLD),
                           findRegister(start_freq, e_type_func.READINPUT),
                           findRegister(startSwitchOnOffLineFileter, e_type_func.READHOLD),
                       };
            // Both queues are emptied so the coefficient reads are the only commands sent.
            _outparcel.ClearCommandsQueue();
            _outparcel.ClearHighPriorityQueue();
            Card.GenerateReadCommands(readRegs, _outparcel);
            _outparcel.allSended += filterMasterSent;
            _outparcel.Enabled = true;
            HighLevel.Calibrator calibrator = HighLevel.Calibrator.GetInstance();
            calibrator.devicePicture.Source = Card.getPicture("EV200_V80", TypeDevicePicture.CALIBRATOR);
            calibrator.Owner = Application.Current.MainWindow;
            HighLevel.Calibrator.countOfSteps = 10;
            calibrator.SetContent(viewGrid);
            calibrator.IsEnabled = false;
            // Closing the calibrator at any step resumes normal polling and discards the singleton
            // window.
            calibrator.Closed += (sender, e) =>
            {
                RaiseLetsPlayEvent();
                HighLevel.Calibrator.DestroyCalibrator();
            };
            // Next leads to filterMaster0, which removes itself first so restarting the wizard
            // does not attach it twice.
            calibrator.next += filterMaster0;
        }

        /// <summary>
        /// Runs once after the coefficient reads finish: it removes itself, stops sending and
        /// enables the page on the calibrator's own thread.
        /// </summary>
        private void filterMasterSent(object sender, KeyValuePair<int, int> nums)
        {
            _outparcel.allSended -= filterMasterSent;
            _outparcel.Enabled = false;
            _outparcel.ClearCommandsQueue();
            HighLevel.Calibrator.GetInstance().Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() => { HighLevel.Calibrator.GetInstance().IsEnabled = true; }));
        }

        private void filterMaster0(object sender,
                                   HighLevel.CalibratorButtonClickArgs e)
        {
            HighLevel.Calibrator.GetInstance().next -= filterMaster0;
            var qminBox = (TextBox)e.getElementByName("qmin");
            var qmaxBox = (TextBox)e.getElementByName("qmax");
            // On bad input both boxes are marked and the wizard starts over from the first page.
            if (!setLineFiltersByMaster(qminBox, qmaxBox))
            {
                MainWindow.WrongValueBox(qminBox, false);
                MainWindow.WrongValueBox(qmaxBox, false);
                filterSetterMaster(null, null);
                return;
            }
            // Each update cycle records amplitude by frequency into freqAmpl_filterMaster while
            // the three registers are polled.
            AddHandlerUpdate(this.saveFreqAmplData_filterMaster);
            Card.GenerateReadCommands(new[]
                                      {
                                          findRegister(startAmplitude, e_type_func.READINPUT),
                                          findRegister(start_freq, e_type_func.READINPUT),
                                          findRegister(startFileterAmplitude, e_type_func.READHOLD)
                                      }, _outparcel);
            _outparcel.Enabled = true;
            freqAmpl_filterMaster = new Dictionary<double, double>();
            // Sampling lasts Fmax * 100 milliseconds, so Fmax 50 gives 5 seconds; the timer fires
            // on a pool thread, so the page update is sent to the calibrator's dispatcher.
            var timer = new Timer((double)getDefaultRegisterValue(findRegister(start_fmax, e_type_func.READHOLD)) * 0.1 * 1000);
            timer.Start();
            timer.Elapsed += new ElapsedEventHandler((timerobj, args) => 
                { 
                    (timerobj as Timer).Dispose();
                    Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                    HighLevel.Calibrator.GetInstance().Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        // The filter threshold is set to 20% above the peak amplitude; if no
                        // sample arrived during the window it is left as it is.
                        if (freqAmpl_filterMaster.Count > 0)
                        {
                            var maxAmpl = freqAmpl_filterMaster.Values.Max();
                            setValueForSingleRegister(findRegister(startFileterAmplitude, e_type_func.READHOLD), maxAmpl * 1.2);
                        }
                        var viewGrid = new HighLevel.CalibratorViewGrid(
                            new[] { HighLevel.CalibratorButtons.FINISH },
                            MaxColumn: 1, MaxRow: 1);
                        var txtbl = new TextBlock
                        {
                            Text = text.GetText("wizardFinish")
                        };
                        Grid.SetColumn(txtbl, 0);
                        Grid.SetRow(txtbl, 0);
                        viewGrid.Children.Add(txtbl);
                        HighLevel.Calibrator.GetInstance().SetContent(viewGrid);
                    }));
                });
        }

        private bool setLineFiltersByMaster(TextBox qminBox, TextBox qmaxBox)
        {
            // Both boxes are parsed with the current culture; failing either shows WrongValue and
            // returns false.
            if (Double.TryParse(qminBox.Text, out Qmin) && Double.TryParse(qmaxBox.Text, out Qmax))
            {
                var kf = (double)getDefaultRegisterValue(findRegister(start_kf, e_type_func.READHOLD));
                var km = (double)getDefaultRegisterValue(findRegister(startMediumCoeff, e_type_func.READHOLD));
                var kd = (double)getDefaultRegisterValue(findRegister(startCoeffVibro, e_type_func.READHOLD));
                var kt = (double)getDefaultRegisterValue(findRegister(startFreqVibro, e_type_func.READHOLD));
                var f = (double)getDefaultRegisterValue(findRegister(start_fmax, e_type_func.READHOLD));
                object swtchFlwO = getSwitchOffKConvert(new[] { findRegister(startSwitchOnOff, e_type_func.READHOLD) });
                double kconvert = (bool)swtchFlwO ? 1 : (double)getDefaultRegisterValue(findRegister(startKConvert, e_type_func.READHOLD));
                // Frequency matching Qmax. kconvert applies only when the switch-off bit is clear,
                // as in getCalcFlow.
                var fTOF_maxLF = Qmax / (kf * km * kd * kt * kconvert); //Qmax
                // Filters are set only if the Qmax frequency is below Fmax; otherwise QmaxTooLarge
                // is shown and nothing is written.
                if (fTOF_maxLF < f)
                {
                    SwitchFthLineFilter(new[] { findRegister(startSwitchOnOffLineFileter, e_type_func.READHOLD) }, true);
                    // Example: coefficient product 2, Qmax 100 and Fmax 200 give a last-filter
                    // band from 52.5 to 200; Qmin 10 gives a first-filter band from 0 to 4.75.
                    setValueForSingleRegister(findRegister(lineFilterLstFrom, e_type_func.READHOLD), fTOF_maxLF + fTOF_maxLF * 0.05);
                    setValueForSingleRegister(findRegister(lineFilterLstTo, e_type_func.READHOLD), f);
                    setValueForSingleRegister(findRegister(startLineFileterAmplLst, e_type_func.READHOLD), 5d);
                    var fTOF_minLF = Qmin / (kf * km * kd * kt * kconvert); //Qmin
                    SwitchFstLineFilter(new[] { findRegister(startSwitchOnOffLineFileter, e_type_func.READHOLD) }, true);
                    setValueForSingleRegister(findRegister(lineFilterFstFrom, e_type_func.READHOLD), 0d);
                    setValueForSingleRegister(findRegister(lineFilterFstTo, e_type_func.READHOLD), fTOF_minLF - fTOF_minLF * 0.05);
                    setValueForSingleRegister(findRegister(startLineFileterAmplFst, e_type_func.READHOLD), 5d);
                    return true;
                }
                MessageBox.Show(Singleton_TextHandler.GetInstance().GetText("QmaxTooLarge"));
                return false;
            }
            MessageBox.Show(Singleton_TextHandler.GetInstance().GetText("WrongValue"));
            return false;
        }

        private void saveFreqAmplData_filterMaster(object sender, EventArgs e)
        {
            // Readings are rounded to three decimals so nearby frequencies share one key.
            var ampl = Math.Round((double)getDefaultRegisterValue(findRegister(startAmplitude, e_type_func.READINPUT)), 3);
            var freq = Math.Round((double)getDefaultRegisterValue(findRegister(start_freq, e_type_func.READINPUT)), 3);
            // A sample equal to the previous one is skipped; otherwise the highest amplitude per
            // frequency is kept, so 0.8 then 1.1 at one frequency stores 1.1 and a later 0.9 is
            // ignored.
            if (ampl != lastAmplVal || freq != lastFreqVal)
            {
                if (freqAmpl_filterMaster.ContainsKey(freq) && ampl >= freqAmpl_filterMaster[freq])
                {
                    freqAmpl_filterMaster[freq] = ampl;
                }
                else if (!freqAmpl_filterMaster.ContainsKey(freq))
                {
                    freqAmpl_filterMaster.Add(freq, ampl);
                }
                lastAmplVal = ampl;
                lastFreqVal = freq;
            }
        }

        private void filterMaster1(object sender,
                                   HighLevel.CalibratorButtonClickArgs e)
        {
        }
        #endregion
    }
}
