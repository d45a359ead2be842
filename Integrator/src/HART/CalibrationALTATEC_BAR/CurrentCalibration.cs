/*
 * Runs a four-view wizard that fits a straight line from device codes to the current the user
 * measures, at 4 and 20 mA. Each view's next handler prepares the view that follows it. The
 * welcome view sends control mode 1, a fixed current of 4 and a READ_CURR request. The 4 mA view
 * stores that code with the typed current, then moves to 20. The 20 mA view computes slope and
 * offset and writes them with WRITE_CURR. The HART command nodes in commandNodes are shared and
 * changed in place, so each handler sets every field it needs before generating a command. Cancel
 * and finish both send a fixed current of 0, then control mode 0.
 */
using Integrator.HighLevel;
using Integrator.Interface;
using Integrator.lowLevel;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Integrator.HART.CalibrationALTATEC_BAR
{
    internal class CurrentCalibration : AbstractCalibration
    {
        /// <summary>
        /// Code read back from the READ_CURR "code" node while 4 mA was fixed; together with
        /// input4ma it is one point of the line fitted in View3_next.
        /// </summary>
        private double read4ma = 0;
        /// <summary>
        /// Current the user measured and typed on the 4 mA view; it is kept only when it lies
        /// within 3..5.
        /// </summary>
        private double input4ma = 0;
        /// <summary>
        /// Code read back while 20 mA was fixed; it pairs with input20ma as the second point of the
        /// line.
        /// </summary>
        private double read20ma = 0;
        /// <summary>
        /// Current typed on the 20 mA view; it is kept only when it lies within 19..21.
        /// </summary>
        private double input20ma = 0;
        /// <summary>
        /// Views are added in display order: welcome, 4 mA, 20 mA, finish. The handler names run
        /// one view ahead, so View1_next belongs to the welcome view and View3_next to the 20 mA
        /// view.
        /// </summary>
        public CurrentCalibration(MainWindow wnd, IParcel parcel, Dictionary<e_hartCmd, HARTCommandNode> cmdNodes, byte[] address) : base(wnd, parcel, cmdNodes, address)
        {
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            CalibratorViewGrid calibratorWelcome = new CalibratorViewGrid(new CalibratorButtons[]
                                {CalibratorButtons.CANCEL, CalibratorButtons.NEXT}, 2, 1);
            calibratorWelcome.AddTextBlock(text.GetText("WelcomeWizard"), 1);
            calibratorWelcome.AddTextBlock(text.GetText("hartcalibrationIntroduce"), 2);
            calibratorWelcome.next += View1_next;
            calibratorViews.Add(calibratorWelcome);

            CalibratorViewGrid View1 = new CalibratorViewGrid(new CalibratorButtons[]
                                { CalibratorButtons.CANCEL, CalibratorButtons.NEXT}, 2, 1);
            View1.AddTextBlock(text.GetText("current4ma"),0);
            View1.AddTextBox("currentReal", text.GetText("hartreadcurrentvalue"), 1);
            // This name is the same string as the inquiredValue key that View1_next registers for
            // this step.
            View1.AddTextBlock(text.GetText("ADPCode"),3, 0, "ADPCode");
            View1.next += View2_next;
            View1.cancel += View2_cancel;
            calibratorViews.Add(View1);

            CalibratorViewGrid View2 = new CalibratorViewGrid(new CalibratorButtons[]
                                { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 2, 1);
            View2.AddTextBlock(text.GetText("current20ma"),0);
            View2.AddTextBox("currentReal", text.GetText("hartreadcurrentvalue"), 1);
            View2.AddTextBlock(text.GetText("hartcalibrationcurrentvalue"), 3, 0, "hartcalibrationcurrentvalue");
            View2.next += View3_next;
            View2.cancel += View2_cancel;
            calibratorViews.Add(View2);

            CalibratorViewGrid finish = new CalibratorViewGrid(new CalibratorButtons[]
                            { CalibratorButtons.FINISH }, 2, 1);
            finish.AddTextBlock(text.GetText("hartcallibrationfinished"),1);
            // View2_cancel ignores its arguments, so nulls are passed.
            finish.finish += (object o, CalibratorButtonClickArgs e)  => { View2_cancel(null, null); Calibrator.DestroyCalibrator(); };
            calibratorViews.Add(finish);
        }

        /// <summary>
        /// Sends a fixed current of 0 first, then control mode 0. It is wired to cancel on both
        /// measuring views and is also called by finish.
        /// </summary>
        private void View2_cancel(object sender, CalibratorButtonClickArgs e)
        {
            HARTCommandNode fixCurrNode = commandNodes[e_hartCmd.FIXED_CURR];
            var fixCurrValueNode = fixCurrNode.findNodeByName("fixedcurrent", false);
            fixCurrValueNode.value = (double)0;
            byte[] fixCurrNullData = HARTImplementation.generateCommand(e_hartCmd.FIXED_CURR, Address, fixCurrNode.generateDataToSend());
            outparcel.TransparentSendCommand(fixCurrNullData);

            HARTCommandNode fixedCommandNode = commandNodes[e_hartCmd.FIXED_CURR_CONTROL];
            var controlMode = fixedCommandNode.findNodeByName("mode", false);
            controlMode.byteValue = new byte[1] { 0 };
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(fixedCommandNode.cmd, Address, fixedCommandNode.generateDataToSend()));
        }
        /// <summary>
        /// Welcome view's next handler. It sends control mode 1, a fixed current of 4, then
        /// READ_CURR with mode 1. The reply's "code" node is registered under
        /// inquiredValue[currentStep] with the key "ADPCode".
        /// </summary>
        private void View1_next(object sender, CalibratorButtonClickArgs e)
        {
            HARTCommandNode fixedCommandNode = commandNodes[e_hartCmd.FIXED_CURR_CONTROL];
            var controlMode = fixedCommandNode.findNodeByName("mode", false);
            controlMode.byteValue = new byte[1] { 1 };
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(fixedCommandNode.cmd, Address, fixedCommandNode.generateDataToSend()));

            HARTCommandNode fixCurrNode4ma = commandNodes[e_hartCmd.FIXED_CURR];
            var fixCurrValueNode = fixCurrNode4ma.findNodeByName("fixedcurrent", false);
            fixCurrValueNode.value = (double)4;
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.FIXED_CURR, Address, fixCurrNode4ma.generateDataToSend()));

            HARTCommandNode readCurrNode = commandNodes[e_hartCmd.READ_CURR];
            var readCurrMode = readCurrNode.findNodeByName("mode", false);
            readCurrMode.byteValue = new byte[1] { 1 };
            var readCurrCommand = HARTImplementation.generateCommand(e_hartCmd.READ_CURR, Address, readCurrNode.generateDataToSend());
            outparcel.TransparentSendCommand(readCurrCommand);
            inquiredValue.Add(currentStep, new Dictionary<string, HARTNode>());
            inquiredValue[currentStep].Add("ADPCode", readCurrNode.findNodeByName("code", false));
        }
        private void View2_next(object sender, CalibratorButtonClickArgs e)
        {
            HARTCommandNode readCurrNode = commandNodes[e_hartCmd.READ_CURR];
            // Reads the same "code" node that View1_next registered; the float cast narrows it
            // before it is stored.
            this.read4ma = (float)readCurrNode.findNodeByName("code", false).value;

            TextBox currentValue = (TextBox)e.getElementByName("currentReal");
            // A value is accepted only when CheckRightValue parses it and it lies within 1 of 4,
            // so 3 and 5 pass and 5.2 fails.
            if (Card.CheckRightValue(currentValue.Text, typeof(double), out object value) && Math.Abs((double)value - 4) <= 1)
            {
                this.input4ma = (double)value;
                HARTCommandNode fixCurrNode20ma = commandNodes[e_hartCmd.FIXED_CURR];
                var fixCurrValueNode = fixCurrNode20ma.findNodeByName("fixedcurrent", false);
                fixCurrValueNode.value = (double)20;
                outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.FIXED_CURR, Address, fixCurrNode20ma.generateDataToSend()));

                var readCurrMode = readCurrNode.findNodeByName("mode", false);
                readCurrMode.byteValue = new byte[1] { 1 };
                var readCurrCommand = HARTImplementation.generateCommand(e_hartCmd.READ_CURR, Address, readCurrNode.generateDataToSend());
                outparcel.TransparentSendCommand(readCurrCommand);
                // Registered under the key that names the 20 mA view's text block.
                inquiredValue.Add(currentStep, new Dictionary<string, HARTNode>());
                inquiredValue[currentStep].Add("hartcalibrationcurrentvalue", readCurrNode.findNodeByName("code", false));
            }
            else
            {
                MainWindow.WrongValueBox(currentValue, false);
                System.Windows.MessageBox.Show("Неверное значение, допустимые значения от 3 до 5 мА");
                // On a bad entry nothing is sent to the device, and currentStep is stepped back by
                // one before the base handler runs.
                this.currentStep--;
                AllSentReceivedHandler(null, null);
            }
        }
        private void View3_next(object sender, CalibratorButtonClickArgs e)
        {
            HARTCommandNode readCurrNode = commandNodes[e_hartCmd.READ_CURR];
            // Like read4ma, this comes from the code node that View2_next requested while 20 mA
            // was fixed.
            this.read20ma = (float)readCurrNode.findNodeByName("code", false).value;

            TextBox currentValue = (TextBox)e.getElementByName("currentReal");
            // The accepted range is 19..21 inclusive, so 21.5 fails.
            if (Card.CheckRightValue(currentValue.Text, typeof(double), out object value) && Math.Abs((double)value - 20) <= 1)
            {
                this.input20ma = (double)value;
                // Slope and offset of the line through (read4ma, input4ma) and (read20ma,
                // input20ma). Example: codes 1000 and 5000 with measured 4.0 and 20.0 mA give a =
                // 16 / 4000 = 0.004 and b = 4.0 - 0.004 * 1000 = 0, so code 3000 maps to 12 mA.
                // Equal codes make the divisor 0, which gives infinity or NaN rather than an
                // exception.
                double aCoef = (input20ma - this.input4ma) / (read20ma - read4ma);
                double bCoef = this.input4ma - (aCoef * read4ma);
                // WRITE_CURR with mode 1 and num 2 carries both coefficients: the offset goes in
                // value0 and the slope in value1.
                HARTCommandNode readCurrSetting = commandNodes[e_hartCmd.WRITE_CURR];
                var mode = readCurrSetting.findNodeByName("mode", false);
                mode.byteValue = new byte[1] { 1 };
                var num = readCurrSetting.findNodeByName("num", false);
                num.byteValue = new byte[1] { 2 };
                // параметр расчета A
                var value0 = readCurrSetting.findNodeByName("value0", false);
                value0.value = bCoef;
                // параметр расчета B
                var value1 = readCurrSetting.findNodeByName("value1", false);
                value1.value = aCoef;

                byte[] calibmessage = HARTImplementation.generateCommand(e_hartCmd.WRITE_CURR, Address, readCurrSetting.generateDataToSend());
                outparcel.TransparentSendCommand(calibmessage);

                // After the write comes the same sequence as View2_cancel: current 0, then control
                // mode 0.
                HARTCommandNode fixCurrNode = commandNodes[e_hartCmd.FIXED_CURR];
                var fixCurrValueNode = fixCurrNode.findNodeByName("fixedcurrent", false);
                fixCurrValueNode.value = (double)0;
                byte[] fixCurrNullData = HARTImplementation.generateCommand(e_hartCmd.FIXED_CURR, Address, fixCurrNode.generateDataToSend());
                outparcel.TransparentSendCommand(fixCurrNullData);

                HARTCommandNode fixedCommandNode = commandNodes[e_hartCmd.FIXED_CURR_CONTROL];
                var controlMode = fixedCommandNode.findNodeByName("mode", false);
                controlMode.byteValue = new byte[1] { 0 };
                outparcel.TransparentSendCommand(HARTImplementation.generateCommand(fixedCommandNode.cmd, Address, fixedCommandNode.generateDataToSend()));
            }
            else
            {
                System.Windows.MessageBox.Show("Неверное значение, допустимые значения от 19 до 21 мА");
                MainWindow.WrongValueBox(currentValue, false);
                this.currentStep--;
                AllSentReceivedHandler(null, null);
            }
        }
    }
}
