/*
 * Performs a one-point temperature offset calibration. The welcome view's Next requests a
 * temperature reading, and AllSentReceivedHandler then steps through its own sub-states. It
 * switches the device to mode 3, waits, reads again and binds the live reading into the entry
 * view. The user types the reference temperature. View2_next writes the difference between it and
 * the device's reading as a single coefficient and sets the device back to mode 0.
 */
using Gauss;
using Integrator.HighLevel;
using Integrator.Interface;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Integrator.HART.CalibrationALTATEC_BAR
{
    class TemperatureCalibration : AbstractCalibration
    {
        public TemperatureCalibration(MainWindow wnd, Integrator.Interface.IParcel parcel, Dictionary<e_hartCmd, HARTCommandNode> cmdNodes, byte[] address) : base(wnd, parcel, cmdNodes, address)
        {
            Singleton_TextHandler handler = Singleton_TextHandler.GetInstance();

            // Welcome view; its Next sends the first READ_TEMP_C_T request.
            CalibratorViewGrid view = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 2, 2);
            view.AddTextBlock(handler.GetText("WelcomeWizard"), 1, 0);
            view.AddTextBlock(handler.GetText("temperatureCalubration"), 2, 0);
            view.next += View1_next;


            // Entry view: a box for the reference temperature and a currentTemp block showing the
            // device's reading.
            CalibratorViewGrid view1 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 2, 2);
            view1.AddTextBox("temperatureT2", handler.GetText("temperatureT2"), 1, 0);
            view1.next += View2_next;
            view1.AddTextBlock(handler.GetText("temperatureCurrent"), 3, 0, "currentTemp");



            // Final view, which also shows currentTemp; Finish closes the calibrator.
            CalibratorViewGrid view2 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.FINISH }, 2, 1);
            view2.AddTextBlock(handler.GetText("hartcallibrationfinished"), 1, 0);
            view2.AddTextBlock(handler.GetText("temperatureCurrent"), 2, 0, "currentTemp");

            view2.finish += (o, e) => { Calibrator.DestroyCalibrator(); };
            // The order of adding fixes which view each step index shows; steps 5 and 6 used in
            // the handler lie beyond these three views.
            calibratorViews.Add(view);
            calibratorViews.Add(view1);
            calibratorViews.Add(view2);
        }
        public override void OpenCalibration()
        {
            base.OpenCalibration();
        }

        /// <summary>
        /// Validates the reference temperature, then writes the offset and returns the device to
        /// mode 0, sending the two commands one after the other.
        /// </summary>
        private void View2_next(object sender, CalibratorButtonClickArgs e)
        {
            object value;

            // Only values within 10 of 23 pass, so 13 to 33 °С, matching the message below; 12.9
            // or 33.5 is rejected.
            if (Integrator.lowLevel.Card.CheckRightValue((e.getElementByName("temperatureT2") as TextBox).Text, typeof(double), out value) &&
                Math.Abs(23.0 - (double)value) <= 10)
            {
                // Example: entering 23.0 while the device reports 22.4 gives an offset of 0.6.
                double DACCode = (float)commandNodes[e_hartCmd.READ_TEMP_C_T].findNodeByName("code", false).value;
                double offset = (double)value - DACCode;

                HARTCommandNode coeffNode = commandNodes[e_hartCmd.WRITE_COEFF];
                // Mode 3 with one coefficient, so only value0 carries data.
                coeffNode.findNodeByName("mode", false).byteValue = new byte[] { 3 };
                coeffNode.findNodeByName("num", false).byteValue = new byte[] { 1 };
                coeffNode.findNodeByName("value0", false).value = offset;
                byte[] coeffData = coeffNode.generateDataToSend();

                byte[] shortCommand = HARTImplementation.generateCommand(e_hartCmd.WRITE_COEFF, Address, coeffData);

                outparcel.TransparentSendCommand(shortCommand);

                HARTCommandNode node = commandNodes[e_hartCmd.MODE];
                node.findNodeByName("mode", false).byteValue = new byte[] { 0 };
                outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));
            }
            else
            {
                // On rejection the box is marked, currentStep is stepped back and the handler is
                // re-entered with null arguments.
                MessageBox.Show("Неверное значение, допустимые значения от 13 до 33 °С");
                MainWindow.WrongValueBox(e.getElementByName("temperatureT2") as TextBox, false);
                currentStep--;
                AllSentReceivedHandler(null, null);
            }

        }

        /// <summary>
        /// Reply-driven state machine keyed on currentStep. Step 1 goes to 5 and then to 6, each
        /// sending a command and returning; step 6 goes back to 1 and only then lets the base
        /// handler run. Step 2 sends a read, binds the reading and moves to 3; step 3 goes back to
        /// 2 and calls the base handler.
        /// </summary>
        public override void AllSentReceivedHandler(object sender, EventArgs e)
        {
            if (currentStep == 1)
            {
                // The latest reading is stored as plain text with a °С suffix under currentTemp,
                // before the mode change.
                inputValues["currentTemp"] = commandNodes[e_hartCmd.READ_TEMP_C_T].findNodeByName("code", false).value.ToString()+"°С";
                //Change mode to calibration and wait 4 seconds
                HARTCommandNode node = commandNodes[e_hartCmd.MODE];
                node.findNodeByName("mode", false).byteValue = new byte[] { 3 };
                outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));
                // Step 5 is a sub-state outside the view list; the base handler is skipped until
                // step 6 hands back step 1.
                currentStep = 5;
            }
            else
            {
                if (currentStep == 5)
                {
                    // Thread.Sleep blocks whichever thread delivered the reply for the whole
                    // delay.
                    Thread.Sleep(4000);

                    HARTCommandNode node = commandNodes[e_hartCmd.READ_TEMP_C_T];
                    node.findNodeByName("mode", false).byteValue = new byte[] { 3 };
                    byte[] command = HARTImplementation.generateCommand(e_hartCmd.READ_TEMP_C_T, Address, node.generateDataToSend());
                    outparcel.TransparentSendCommand(command);

                    // The reply to this read arrives with step 6, which restores step 1 and lets
                    // the base handler continue.
                    currentStep = 6;
                    return;
                }
                else
                {
                    if (currentStep == 6)
                    {
                        currentStep = 1;
                    }
                    else
                    {
                        if (currentStep == 2)
                        {
                            // A wait view covers the 6-second block before the next reading is
                            // requested.
                            Calibrator.GetInstance().SetWaitView();
                            Thread.Sleep(6000);
                            HARTCommandNode node = commandNodes[e_hartCmd.READ_TEMP_C_T];
                            node.findNodeByName("mode", false).byteValue = new byte[] { 3 };
                            byte[] command = HARTImplementation.generateCommand(e_hartCmd.READ_TEMP_C_T, Address, node.generateDataToSend());
                            outparcel.TransparentSendCommand(command);

                            // The fixed text stored at step 1 is dropped, and currentTemp is
                            // instead bound to the node's code, with °С shown after the value.
                            inquiredValue[currentStep] = new Dictionary<string, HARTNode>();
                            inquiredValue[currentStep].Add("currentTemp", node.findNodeByName("code", false));

                            afterInquiredValueText[currentStep] = new Dictionary<string, string>();
                            if (!afterInquiredValueText[currentStep].ContainsKey("currentTemp"))
                            {
                                inputValues.Remove("currentTemp");
                                afterInquiredValueText[currentStep].Add("currentTemp", "°С");
                            }
                            // Moves to step 3 and returns, so the base handler is not called for
                            // this reply.
                            currentStep++;
                            return;
                        }
                        else
                        {
                            if (currentStep == 3)
                            {
                                // Step 3 goes back to 2 before the base handler runs.
                                currentStep = 2;
                            }
                        }
                    }
                }
                base.AllSentReceivedHandler(sender, e);
            }
        }


        /// <summary>
        /// Requests a reading with mode byte 3, whose reply starts the step-1 path of the handler.
        /// </summary>
        private void View1_next(object sender, CalibratorButtonClickArgs e)
        {
            HARTCommandNode node = commandNodes[e_hartCmd.READ_TEMP_C_T];
            node.findNodeByName("mode", false).byteValue = new byte[] { 3 };

            byte[] command = HARTImplementation.generateCommand(e_hartCmd.READ_TEMP_C_T, Address, node.generateDataToSend());

            outparcel.TransparentSendCommand(command);


        }
    }
}
