/*
 * Runs a wizard that writes a two-point pressure calibration from pressures the user types. The
 * welcome view's next handler sends control mode 3 and reads the primary-variable units from the
 * READ_PRIM_VAR_TRANSDUCER node. Only then does it build the lower-point, upper-point and finish
 * views, so their labels carry those units. The lower point is written with WRITE_PRESS mode 0 and
 * the upper point with mode 1, after which control mode goes back to 0. A value that does not
 * parse as a double sends nothing and steps currentStep back.
 */
using Integrator.HighLevel;
using Integrator.Interface;
using Integrator.lowLevel;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Integrator.HART.CalibrationALTATEC_BAR
{
    internal class Pressure2PointCalibration : AbstractCalibration
    {
        /// <summary>
        /// Only the welcome view exists after construction; View1_next appends the other three.
        /// </summary>
        public Pressure2PointCalibration(MainWindow wnd, IParcel parcel, Dictionary<e_hartCmd, HARTCommandNode> cmdNodes, byte[] address) : base(wnd, parcel, cmdNodes, address)
        {
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            CalibratorViewGrid calibratorWelcome = new CalibratorViewGrid(new CalibratorButtons[]
                                {CalibratorButtons.CANCEL, CalibratorButtons.NEXT}, 2, 1);
            calibratorWelcome.AddTextBlock(text.GetText("WelcomeWizard"), 1);
            calibratorWelcome.AddTextBlock(text.GetText("hartcalibrationIntroduce"), 2);
            calibratorWelcome.next += View1_next;
            calibratorViews.Add(calibratorWelcome);
        }
        private void View1_next(object sender, CalibratorButtonClickArgs e)
        {
            HARTCommandNode fixedCommandNode = commandNodes[e_hartCmd.FIXED_CURR_CONTROL];
            var controlMode = fixedCommandNode.findNodeByName("mode", false);
            controlMode.byteValue = new byte[1] { 3 };
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(fixedCommandNode.cmd, Address, fixedCommandNode.generateDataToSend()));

            // The units text comes from the node's ToString at the moment this handler runs.
            string units = commandNodes[e_hartCmd.READ_PRIM_VAR_TRANSDUCER].findNodeByName("primunits", false).ToString();
            CalibratorViewGrid lowerPointView = new CalibratorViewGrid(new CalibratorButtons[]
                                { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 4, 1);
            lowerPointView.AddTextBlock(text.GetText("SetPressure0"), 1);
            // Both point views name their box "pressure" and prefill it with "0"; View2_next and
            // View3_next find the box by that name.
            lowerPointView.AddTextBox("pressure", text.GetText("CurrentPressure") + ", " + units, 2, 0, "0");
            lowerPointView.next += View2_next;
            calibratorViews.Add(lowerPointView);
            CalibratorViewGrid upperPointView = new CalibratorViewGrid(new CalibratorButtons[]
                                { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 4, 1);
            upperPointView.AddTextBlock(text.GetText("SetPressure100"), 1);
            upperPointView.AddTextBox("pressure", text.GetText("CurrentPressure") + ", " + units,2, 0, "0");
            calibratorViews.Add(upperPointView);
            // Subscribing after Add still takes effect, because the list holds the same view
            // object.
            upperPointView.next += View3_next;

            CalibratorViewGrid finish = new CalibratorViewGrid(new CalibratorButtons[]
                            { CalibratorButtons.FINISH }, 2, 1);
            finish.AddTextBlock(text.GetText("hartcallibrationfinished"), 1);
            // Finish only closes the wizard; control mode 0 is sent on View3_next's success path,
            // not here.
            finish.finish += (object o, CalibratorButtonClickArgs ev)  => { Calibrator.DestroyCalibrator(); };
            calibratorViews.Add(finish);
        }

        /// <summary>
        /// Upper-point view's next handler. It checks only that the text parses, with no range, so
        /// a negative pressure is written as typed.
        /// </summary>
        private void View3_next(object sender, CalibratorButtonClickArgs e)
        {
            var textBox = e.getElementByName("pressure") as TextBox;
            if (Card.CheckRightValue(textBox.Text, typeof(double), out object pressure))
            {
                double p = (double)pressure;
                HARTCommandNode press18ma = commandNodes[e_hartCmd.WRITE_PRESS];
                var mode = press18ma.findNodeByName("mode", false);
                // Mode 1 is used for this point, while View2_next uses mode 0 for the lower point.
                mode.byteValue = new byte[1] { 1 };
                var pressvalue = press18ma.findNodeByName("pressure", false);
                pressvalue.value = p;
                var data = press18ma.generateDataToSend();
                byte[] pressmessage = HARTImplementation.generateCommand(e_hartCmd.WRITE_PRESS, Address, data);
                outparcel.TransparentSendCommand(pressmessage);

                // Control mode 0 is sent only after the pressure write, and only when the value
                // parsed.
                HARTCommandNode fixedCommandNode = commandNodes[e_hartCmd.FIXED_CURR_CONTROL];
                var controlMode = fixedCommandNode.findNodeByName("mode", false);
                controlMode.byteValue = new byte[1] { 0 };
                byte[] fixedCurrentMessage = HARTImplementation.generateCommand(fixedCommandNode.cmd, Address, fixedCommandNode.generateDataToSend());
                outparcel.TransparentSendCommand(fixedCurrentMessage);
            }
            else
            {
                System.Windows.MessageBox.Show("Неверное значение");
                MainWindow.WrongValueBox(textBox, false);
                // Steps currentStep back before the base handler runs; nothing is sent to the
                // device.
                currentStep--;
                AllSentReceivedHandler(null, null);
            }
        }
        /// <summary>
        /// Lower-point view's next handler. It writes the typed pressure with mode 0 and leaves
        /// control mode 3 in place for the upper point.
        /// </summary>
        private void View2_next(object sender, CalibratorButtonClickArgs e)
        {
            var textBox = e.getElementByName("pressure") as TextBox;
            if (Card.CheckRightValue(textBox.Text, typeof(double), out object pressure))
            {
                double p = (double)pressure;
                HARTCommandNode press12ma = commandNodes[e_hartCmd.WRITE_PRESS];
                var mode = press12ma.findNodeByName("mode", false);
                mode.byteValue = new byte[1] { 0 };
                var pressvalue = press12ma.findNodeByName("pressure", false);
                pressvalue.value = p;
                var data = press12ma.generateDataToSend();
                byte[] pressmessage = HARTImplementation.generateCommand(e_hartCmd.WRITE_PRESS, Address, data);
                outparcel.TransparentSendCommand(pressmessage);
            }
            else
            {
                System.Windows.MessageBox.Show("Неверное значение");
                MainWindow.WrongValueBox(textBox, false);
                currentStep--;
                AllSentReceivedHandler(null, null);
            }
        }
    }
}
