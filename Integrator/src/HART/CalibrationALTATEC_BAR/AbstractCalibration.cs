/*
 * Drives a step-by-step calibration window. OpenCalibration shows the singleton Calibrator window
 * and renders the first step. Each later call to AllSentReceivedHandler fills the grid for the
 * current step with device readings and user-entered values, shows that grid and advances the step
 * counter. Subclasses supply the per-step grids in calibratorViews, or override GetGridForStep,
 * and fill inquiredValue, afterInquiredValueText and inputValues before the handler runs. Closing
 * the window sends a FORCED_MODE_DEVICE command with mode 0 to the device at Address and then
 * raises Closed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Integrator.lowLevel;
using Integrator.HighLevel;
using System.Threading;
using System.Windows.Threading;
using Integrator.HART;
using Integrator.Interface;

namespace Integrator.HART.CalibrationALTATEC_BAR
{
    abstract class AbstractCalibration
    {
        /// <summary>
        /// Index of the grid that the next AllSentReceivedHandler call will show; it starts at 0,
        /// so OpenCalibration renders calibratorViews[0].
        /// </summary>
        protected int _currentStep = 0;
        protected int currentStep
        {
            get
            {
                return _currentStep;
            }
            set
            {
                // Only writes take currentStepMutex; reads go straight to the field.
                currentStepMutex.WaitOne();
                _currentStep = value;
                currentStepMutex.ReleaseMutex();
            }
        }
        public event EventHandler Closed;

        protected MainWindow Wnd { get; }
        protected IParcel outparcel { get; }
        protected Dictionary<e_hartCmd, HARTCommandNode> commandNodes { get; }
        protected byte[] Address { get; }

        /// <summary>
        /// Keyed by step, then by control Name, giving the node whose value is written into that
        /// control when that step is shown. A step's entry is removed once used, so its values are
        /// appended only once.
        /// </summary>
        protected Dictionary<int, Dictionary<string, HARTNode>> inquiredValue = new Dictionary<int, Dictionary<string, HARTNode>>();
        /// <summary>
        /// Optional suffix per step and control name, added after the inquired value; a missing
        /// entry gives an empty suffix.
        /// </summary>
        protected Dictionary<int, Dictionary<string, string>> afterInquiredValueText = new Dictionary<int, Dictionary<string, string>>();
        /// <summary>
        /// Maps a control name to user-entered text. Unlike inquiredValue it is neither keyed by
        /// step nor removed, so it is applied to every grid that has a control of that name.
        /// </summary>
        protected Dictionary<string, string> inputValues = new Dictionary<string, string>();

        protected Mutex currentStepMutex = new Mutex();
        protected Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
        protected List<CalibratorViewGrid> calibratorViews = new List<CalibratorViewGrid>();

        public AbstractCalibration(MainWindow wnd, IParcel parcel, Dictionary<e_hartCmd, HARTCommandNode> cmdNodes, byte[] address)
        {
            Wnd = wnd;
            outparcel = parcel;
            commandNodes = cmdNodes;
            Address = address;
        }

        public virtual void OpenCalibration()
        {
            var w = Calibrator.GetInstance();
            w.devicePicture.Source = Card.getPicture("EV200_V80", TypeDevicePicture.CALIBRATOR);
            w.Owner = this.Wnd;
            Calibrator.countOfSteps = 5;
            w.Show();

            // Renders step 0 right away, with sender and e null, so the window opens on the first
            // grid and currentStep becomes 1.
            AllSentReceivedHandler(null, null);
            w.Closed += this.CloseCalibration;

        }

        private void CloseCalibration(object sender, EventArgs e)
        {
            HARTCommandNode node = commandNodes[e_hartCmd.FORCED_MODE_DEVICE];
            // Uses the default findNodeByName arguments, so request nodes are searched for SETTING
            // commands and response nodes otherwise. A one-byte 0 goes into mode before the
            // request bytes are built from the request nodes.
            node.findNodeByName("mode").byteValue = new byte[] { 0 };

            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));
            Closed?.Invoke(this, e);
        }

        public virtual void AllSentReceivedHandler(object sender, EventArgs e)
        {
            CalibratorViewGrid grid = GetGridForStep(currentStep);
            // Заполнение запрошеных нами данных
            if (inquiredValue.ContainsKey(currentStep))
            {
                foreach (var field in inquiredValue[currentStep])
                {
                    // Each field is posted to the grid's dispatcher and waited for, so the control
                    // texts are set before the step's entry is removed below.
                    grid.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        foreach (FrameworkElement f in grid.Children)
                        {
                            if (f.Name == field.Key)
                            {
                                string postText = (afterInquiredValueText.ContainsKey(currentStep) && afterInquiredValueText[currentStep].ContainsKey(field.Key))
                                    ? afterInquiredValueText[currentStep][field.Key] : "";
                                // TextBlocks keep their label and get the value appended after a
                                // space, while TextBoxes are overwritten. Example: a TextBlock
                                // reading 'Zero', with value 4.5 and suffix ' mA', becomes 'Zero
                                // 4.5 mA'.
                                if (f is TextBlock)
                                {
                                    (f as TextBlock).Text += " " + field.Value.value.ToString() + postText;
                                }
                                else if (f is TextBox)
                                {
                                    (f as TextBox).Text = field.Value.value.ToString() + postText;
                                }
                            }
                        }
                    })).Wait();
                }
                inquiredValue.Remove(currentStep);
            }

            // Выдача пользователю, записанных им данных
            grid.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (FrameworkElement f in grid.Children)
                {
                    if (f.Name != null && inputValues.ContainsKey(f.Name))
                    {
                        if (f is TextBlock)
                        {
                            (f as TextBlock).Text += " " + inputValues[f.Name];
                        }
                        else if (f is TextBox)
                        {
                            (f as TextBox).Text = inputValues[f.Name];
                        }
                    }
                }
            })).Wait();

            // Advanced before the grid is shown, so the next handler call works on the following
            // grid.
            ++currentStep;
            Calibrator.GetInstance().SetContent(grid);
        }
        
        protected virtual CalibratorViewGrid GetGridForStep(int num)
        {
            // Throws ArgumentOutOfRangeException once the step passes the end of calibratorViews.
            return calibratorViews[num];
        }
    }
}
