/*
 * Runs a short HART zero calibration wizard: a welcome screen whose Next reads the device type and
 * builds the remaining screens, then a screen whose Next sends either an upper range value with
 * the pressure the user typed or a zero command, then a finish screen that closes the calibrator.
 * The device type read in the first handler decides both which second screen is built and which
 * command its Next sends, so the two handlers must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Integrator.HighLevel;
using Integrator.lowLevel;

namespace Integrator.HART.CalibrationALTATEC_BAR
{
    class ZeroConfigCalibration : AbstractCalibration
    {
        /// <summary>
        /// Device type taken from the universal command node; 0 selects the pressure-entry path and
        /// any other value the plain zero path.
        /// </summary>
        private Int32 devType;
        public ZeroConfigCalibration(MainWindow wnd, Interface.IParcel parcel, Dictionary<e_hartCmd, HARTCommandNode> cmdNodes, byte[] address)
            : base(wnd, parcel, cmdNodes, address) 
        {
            Singleton_TextHandler t = Singleton_TextHandler.GetInstance();            
            CalibratorViewGrid view1 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 2, 1);
            view1.AddTextBlock(t.GetText("WelcomeWizard"), 1, 0);
            view1.AddTextBlock(t.GetText("hartcalibrationIntroduce"), 2, 0);
            view1.next += View1_next;
            this.calibratorViews.Add(view1);
        }

        private void View1_next(object sender, CalibratorButtonClickArgs e)
        {
            // Both values come from what the command nodes hold at this moment; the
            // READ_UNIVERSAL_COMMAND request below is sent only after they are read.
            devType = (Int32)commandNodes[e_hartCmd.READ_UNIVERSAL_COMMAND].findNodeByName("type").value;
            String pressureType = commandNodes[e_hartCmd.READ_PRIM_VAR_TRANSDUCER].findNodeByName("primunits").ToString();
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.READ_UNIVERSAL_COMMAND, Address));


            Singleton_TextHandler t = Singleton_TextHandler.GetInstance();
            // The later screens are built only here, so their content follows the device type read
            // on this step.
            CalibratorViewGrid view1 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 4, 1);
            if (this.devType == 0)
            {
                view1.AddTextBlock(t.GetText("SetPressure50"), 1, 0);
                view1.AddTextBox("pressure", t.GetText("CurrentPressure") + ", " + pressureType, 2, 0, "0");
            }
            else
            {
                view1.AddTextBlock(t.GetText("SetPressure0"), 1, 0);
            }
            view1.next += View2_next;
            this.calibratorViews.Add(view1);

            CalibratorViewGrid view2 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.FINISH }, 2, 1);
            view2.AddTextBlock(t.GetText("hartcallibrationfinished"), 1, 0);
            // Finish on the last screen closes the calibrator window and drops it.
            view2.finish += (o, ev) =>
            {
                Integrator.HighLevel.Calibrator.DestroyCalibrator();
            };

            this.calibratorViews.Add(view2);
        }

        private void View2_next(object sender, CalibratorButtonClickArgs e)
        {
            if (this.devType == 0)
            {
                Object pressureObject;
                // On a parse failure the box is marked, currentStep goes back by one and
                // AllSentReceivedHandler is called with null arguments in place of a device reply,
                // and no command is sent.
                if (Integrator.lowLevel.Card.CheckRightValue((e.getElementByName("pressure") as TextBox).Text, typeof(Double), out pressureObject))
                {
                    double pressure = (Double)pressureObject;
                    HARTCommandNode node = commandNodes[e_hartCmd.SET_UPPER_RANGE_VALUE];
                    node.findNodeByName("pressure").value = pressure;
                    byte[] bytes = HARTImplementation.generateCommand(e_hartCmd.SET_UPPER_RANGE_VALUE, Address, node.generateDataToSend());
                    outparcel.TransparentSendCommand(bytes);
                }
                else
                {
                    MessageBox.Show("Неверное значение");
                    MainWindow.WrongValueBox(e.getElementByName("pressure") as TextBox);
                    this.currentStep--;
                    this.AllSentReceivedHandler(null, null);
                    return;
                }
            }
            else
            {
                // Device types other than 0 take no user value: a bare SET_ZERO command is sent.
                byte[] bytes = HARTImplementation.generateCommand(e_hartCmd.SET_ZERO, Address);
                outparcel.TransparentSendCommand(bytes);
            }
        }

    }
}
