/*
 * Calibrates the device's current output against temperature at five points and writes ten
 * polynomial coefficients. For each point the device's temperature is read, the user enters the
 * meter readings at a fixed 4 mA and at 20 mA, and the DAC code read at each level is kept. Each
 * completed point becomes a line, current = intercept + slope × code, stored under the device
 * temperature. The next hold view, or the final view for the last point, finishes that line.
 * CalculateAndCalibrate fits the intercepts and the slopes each to a polynomial in temperature,
 * whose degree is one less than the number of points. View2_cancel switches off fixed current and
 * mode 4 on cancel and on finish.
 */
using Gauss;
using Integrator.HighLevel;
using Integrator.Interface;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Integrator.HART.CalibrationALTATEC_BAR
{
    class TemperatureCurrentOutput : AbstractCalibration
    {
        /// <summary>
        /// Device temperature read for the point in progress; it becomes the key in coeffs. It is
        /// reset to -1 once the point is stored.
        /// </summary>
        double temperDevice;

        /// <summary>
        /// Measured 4 mA current, code read at 4 mA, and measured 20 mA current for the point in
        /// progress. Each is 0 at start and -1 after a point is stored, so the &gt; 0 checks treat
        /// both states as no pending point.
        /// </summary>
        double measCur4;
        double DACCodeN1;
        double measCur20;

        /// <summary>
        /// Entered reference temperatures, in box order.
        /// </summary>
        List<double> inputTemper = new List<double>();
        /// <summary>
        /// Device temperature mapped to Point(intercept, slope) of that point's current line.
        /// </summary>
        Dictionary<double, Point> coeffs = new Dictionary<double, Point>();

       public TemperatureCurrentOutput(MainWindow wnd, IParcel parcel, Dictionary<e_hartCmd, HARTCommandNode> cmdNodes, byte[] address) : base(wnd, parcel, cmdNodes, address)
        {
            Singleton_TextHandler _handler = Singleton_TextHandler.GetInstance();

            CalibratorViewGrid view = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 1, 1);
            view.AddTextBlock(_handler.GetText("WelcomeWizard"), 1, 0);
            view.AddTextBlock(_handler.GetText("temperatureCurCalubration"), 2, 0);



            // Five entry boxes, prefilled with -40, -10, 23, 55 and 85.
            CalibratorViewGrid view1 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.PREVIOUS, CalibratorButtons.NEXT }, 12, 1);
            view1.AddTextBox("temp0", _handler.GetText("enterTemperature") + " T0", 1, 0, "-40");
            view1.AddTextBox("temp1", _handler.GetText("enterTemperature") + " T1", 3, 0, "-10");
            view1.AddTextBox("temp2", _handler.GetText("enterTemperature") + " T2", 5, 0, "23");
            view1.AddTextBox("temp3", _handler.GetText("enterTemperature") + " T3", 7, 0, "55");
            view1.AddTextBox("temp4", _handler.GetText("enterTemperature") + " T4", 9, 0, "85");

            view.next += View1_next;

            view1.next += View2_next;
            view1.cancel += View2_cancel;

            calibratorViews.Add(view);
            calibratorViews.Add(view1);

            // Three views per point, 15 in all, in step order: hold the temperature, enter the 4
            // mA reading, enter the 20 mA reading.
            for (int i = 0; i < 5; i++)
            {
                CalibratorViewGrid holdView = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.PREVIOUS, CalibratorButtons.NEXT }, 3, 1);
                holdView.AddTextBlock(_handler.GetText("temperatureHold"), 1, 0, "temp"+i);
                holdView.AddTextBlock(_handler.GetText("temperatureOk"), 2, 0);
                // Finishes the previous point, if one is pending, using the code now in the node
                // as the 20 mA code. It then asks for a fresh temperature reading for the next
                // point.
                holdView.next += (o, e) =>
                {
                    // The first hold view finds the fields still 0, so it adds nothing.
                    if(DACCodeN1 > 0 && measCur4 > 0 && measCur20 > 0)
                    {
                        double DACCodeN2 = (float)commandNodes[e_hartCmd.READ_TEMP_C_T].findNodeByName("code", false).value;
                        Point Acoeff = CalculateA(measCur4, measCur20, DACCodeN1, DACCodeN2);
                        // Dictionary.Add throws if two points produce the same device temperature.
                        coeffs.Add(temperDevice, Acoeff);

                        DACCodeN1 = DACCodeN2 = measCur20 = measCur4 = temperDevice = -1;
                    }
                    // The mode-3 reply fills code with the temperature that ViewTemp_next4 stores
                    // as temperDevice.
                    HARTCommandNode node = commandNodes[e_hartCmd.READ_TEMP_C_T];
                    node.findNodeByName("mode", false).byteValue = new byte[] { 3 };
                    outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));
                };

                holdView.cancel += View2_cancel;
                calibratorViews.Add(holdView);
                // Reading taken while the output is fixed at 4 mA; ViewTemp_next4 handles it.
                CalibratorViewGrid current4maView = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 3, 1);
                current4maView.AddTextBox("current", _handler.GetText("measCurrentValue"), 0, 0);

                current4maView.next += ViewTemp_next4;
     
                current4maView.cancel += View2_cancel;
                calibratorViews.Add(current4maView);

                // Reading taken at 20 mA; ViewTemp_next20 handles it.
                CalibratorViewGrid current20maView = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 3, 1);
                current20maView.AddTextBox("current", _handler.GetText("measCurrentValue"), 0, 0);
                current20maView.next += ViewTemp_next20;
                current20maView.cancel += View2_cancel;
                calibratorViews.Add(current20maView);
            }

            // Its Next finishes the fifth point and sends the fit.
            CalibratorViewGrid ViewTemper = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.NEXT, CalibratorButtons.CANCEL }, 2, 1);
            ViewTemper.AddTextBlock(_handler.GetText("CalibrationAlmostDone"), 1, 0);
            ViewTemper.next += CalculateAndCalibrate;

            ViewTemper.cancel += View2_cancel;
            calibratorViews.Add(ViewTemper);

            // Finish first restores normal output and mode, then closes the calibrator.
            CalibratorViewGrid view2 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.FINISH }, 2, 1);
            view2.AddTextBlock(_handler.GetText("hartcallibrationfinished"), 1, 0);
            view2.finish += (o, e) => { View2_cancel(null, null); Calibrator.DestroyCalibrator(); };

            calibratorViews.Add(view2);
        }

        /// <summary>
        /// Finishes the last pending point with the same line formula as CalculateA. It then solves
        /// two Vandermonde systems over the stored points and writes both coefficient vectors in
        /// one WRITE_COEFF command.
        /// </summary>
        private void CalculateAndCalibrate(object sender, CalibratorButtonClickArgs e)
        {
            if (DACCodeN1 > 0 && measCur4 > 0 && measCur20 > 0)
            {
                double DACCodeN2 = (float)commandNodes[e_hartCmd.READ_TEMP_C_T].findNodeByName("code", false).value;

                // Example: 4.0 and 20.0 mA measured at codes 1000 and 5000 give a slope of 16 /
                // 4000 = 0.004 and an intercept of 4.0 - 0.004 × 1000 = 0.
                double slope = (measCur20 - measCur4) / (DACCodeN2 - DACCodeN1);
                double intercept = measCur4 - slope * DACCodeN1;
                Point Acoeff = new Point(intercept, slope);
                coeffs.Add(temperDevice, Acoeff);

                DACCodeN1 = DACCodeN2 = measCur20 = measCur4 = temperDevice = -1;
            }

            int i = 0;
            // The matrices are square in the number of stored points. Both matrices hold the same
            // powers; only the right-hand sides differ.
            double[,] temperMatrix = new double[coeffs.Count, coeffs.Count];
            double[,] currentMatrix = new double[coeffs.Count, coeffs.Count];
            double[] bRes = new double[coeffs.Count];
            double[] currentRes = new double[coeffs.Count];

            // Rows follow the dictionary's enumeration order; since each row and its right-hand
            // value are written together, the order does not change the solution.
            foreach (KeyValuePair<double, Point> pair in coeffs)
            {
                int j = 0;

                for (int degree = 0; degree < coeffs.Count; degree++)
                {
                    // Column j holds temperature to the power j. A point at 23 with five points
                    // gives the row 1, 23, 529, 12167, 279841.
                    temperMatrix[i, j] = Math.Pow(pair.Key, degree);
                    bRes[i] = pair.Value.X;
                    currentMatrix[i, j] = Math.Pow(pair.Key, degree); ;
                    currentRes[i] = pair.Value.Y;
                    j++;
                }
                i++;
            }

            // Solved with the Gauss library's LinearSystem; XVector is read as the polynomial
            // coefficients in ascending degree.
            LinearSystem tempSystem = new LinearSystem(temperMatrix, bRes);
            LinearSystem currentSystem = new LinearSystem(currentMatrix, currentRes);

            HARTCommandNode node = commandNodes[e_hartCmd.WRITE_COEFF];
            // Mode 1 with ten values: five for the intercept polynomial and five for the slope
            // polynomial.
            node.findNodeByName("mode", false).byteValue = new byte[] { 1 };
            node.findNodeByName("num", false).byteValue = new byte[] { 10 };
            // value0 to value4 are the intercept polynomial's coefficients, constant term first.
            node.findNodeByName("value0", false).value = tempSystem.XVector[0];
            node.findNodeByName("value1", false).value = tempSystem.XVector[1];
            node.findNodeByName("value2", false).value = tempSystem.XVector[2];
            node.findNodeByName("value3", false).value = tempSystem.XVector[3];
            node.findNodeByName("value4", false).value = tempSystem.XVector[4];


            // value5 to value9 are the slope polynomial's coefficients, constant term first.
            node.findNodeByName("value5", false).value = currentSystem.XVector[0];
            node.findNodeByName("value6", false).value = currentSystem.XVector[1];
            node.findNodeByName("value7", false).value = currentSystem.XVector[2];
            node.findNodeByName("value8", false).value = currentSystem.XVector[3];
            node.findNodeByName("value9", false).value = currentSystem.XVector[4];
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));

        }

        /// <summary>
        /// Same line as in CalculateAndCalibrate: slope p from the two currents over the code
        /// difference, intercept measCur4 - p × code1. The currents are read from the fields
        /// measCur4 and measCur20; the codes come from the arguments.
        /// </summary>
        Point CalculateA(double meas4ma, double meas20ma, double DACCodeN1, double DACCodeN2)
        {
            double p = (measCur20 - measCur4) / (DACCodeN2 - DACCodeN1);
            return new Point(measCur4 - p * DACCodeN1, p);
        }

        /// <summary>
        /// Sets the fixed current to 0 and the mode to 0, as two commands in that order. It runs on
        /// cancel in most views and before Finish closes the calibrator.
        /// </summary>
        private void View2_cancel(object sender, CalibratorButtonClickArgs e)
        {
            HARTCommandNode f_currShort = commandNodes[e_hartCmd.FIXED_CURR];
            f_currShort.findNodeByName("fixedcurrent", false).value = (double)0;
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.FIXED_CURR, Address, f_currShort.generateDataToSend()));

            //Change mode to default
            HARTCommandNode modeNode = commandNodes[e_hartCmd.MODE];
            modeNode.findNodeByName("mode", false).byteValue = new byte[] { 0 };
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(modeNode.cmd, Address, modeNode.generateDataToSend()));
            
        }

        /// <summary>
        /// Parses each of the five boxes. Every value that parses is kept and also stored as
        /// display text under its box name, so the matching hold view can show it. It then requests
        /// the first temperature reading.
        /// </summary>
        private void View2_next(object sender, CalibratorButtonClickArgs e)
        {
            for (int i = 0; i < 5; ++i)
            {
                object value;

                if (Integrator.lowLevel.Card.CheckRightValue((e.getElementByName("temp" + i.ToString()) as TextBox).Text, typeof(double), out value))
                {
                    inputTemper.Add((double)value);
                    // Example: 23 shows as "+23 °С", 0 as "0 °С", and -40 as "-40 °С", with the
                    // sign written out explicitly.
                    if ((double)value > 0)
                    {
                        inputValues.Add("temp" + i.ToString(), "+" + value.ToString() + " °С");
                    }
                    else
                    {
                        if ((double)value == 0)
                        {
                            inputValues.Add("temp" + i.ToString(), value.ToString() + " °С");
                        }
                        else
                        {
                            inputValues.Add("temp" + i.ToString(), "-" + (-(double)value).ToString() + " °С");
                        }
                    }
                }
            }

            // The mode-3 reading requested here is the one the first hold view sends on from.
            HARTCommandNode node2 = commandNodes[e_hartCmd.READ_TEMP_C_T];
            node2.findNodeByName("mode", false).byteValue = new byte[] { 3 };
            
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node2.cmd, Address, node2.generateDataToSend()));
        }

        /// <summary>
        /// Starts calibration: mode 4, then a fixed output of 4 mA for the first point's first
        /// reading.
        /// </summary>
        private void View1_next(object sender, CalibratorButtonClickArgs e)
        {
            //Change mode to calibration
            HARTCommandNode modeNode = commandNodes[e_hartCmd.MODE];
            modeNode.findNodeByName("mode", false).byteValue = new byte[] { 4 };
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(modeNode.cmd, Address, modeNode.generateDataToSend()));

            HARTCommandNode f_currShort = commandNodes[e_hartCmd.FIXED_CURR];
            f_currShort.findNodeByName("fixedcurrent", false).value = (double)4;
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.FIXED_CURR, Address, f_currShort.generateDataToSend()));
        }

        /// <summary>
        /// Accepts the 4 mA reading and stores the device temperature for this point. It then asks
        /// for the DAC code while the output is still at 4 mA, and only then switches the output to
        /// 20 mA.
        /// </summary>
        private void ViewTemp_next4(object sender, CalibratorButtonClickArgs e)
        {
            object value;

            // Only 3.9 to 4.1 mA pass; 4.15 is rejected.
            if (Integrator.lowLevel.Card.CheckRightValue((e.getElementByName("current") as TextBox).Text, typeof(double), out value) && Math.Abs(4 - (double)value) <= 0.1)
            {
                HARTCommandNode node3 = commandNodes[e_hartCmd.READ_TEMP_C_T];
                // code still holds the mode-3 temperature requested by the hold view's Next.
                temperDevice = (float)node3.findNodeByName("code", false).value;
                measCur4 = (double)value;
                // Mode 1 asks for the DAC code; it is sent before the switch to 20 mA, so the
                // reply pairs with 4 mA.
                node3.findNodeByName("mode", false).byteValue = new byte[] { 1 };
               
                outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.READ_TEMP_C_T, Address, node3.generateDataToSend()));

                HARTCommandNode f_currShort = commandNodes[e_hartCmd.FIXED_CURR];
                f_currShort.findNodeByName("fixedcurrent", false).value = (double)20;
                outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.FIXED_CURR, Address, f_currShort.generateDataToSend()));
            }
            else
            {
                MessageBox.Show("Неверное значение, допустимые значения от 3.9 до 4.1 мА");
                MainWindow.WrongValueBox(e.getElementByName("current") as TextBox, false);
                currentStep--;
                AllSentReceivedHandler(null, null);
            }
        }

        /// <summary>
        /// Accepts the 20 mA reading and takes the 4 mA code from the mode-1 read that
        /// ViewTemp_next4 requested. It then requests another mode-1 read while the output is still
        /// at 20 mA; that read becomes the second code in the next hold view or in
        /// CalculateAndCalibrate.
        /// </summary>
        private void ViewTemp_next20(object sender, CalibratorButtonClickArgs e)
        {
            object value;

            // Only 19.9 to 20.1 mA pass.
            if (Integrator.lowLevel.Card.CheckRightValue((e.getElementByName("current") as TextBox).Text, typeof(double), out value) && Math.Abs(20 - (double)value) <= 0.1)
            {
                HARTCommandNode node3 = commandNodes[e_hartCmd.READ_TEMP_C_T];
                DACCodeN1 = (float)node3.findNodeByName("code", false).value;
                measCur20 = (double)value;
                node3.findNodeByName("mode", false).byteValue = new byte[] { 1 };
           
                outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.READ_TEMP_C_T, Address, node3.generateDataToSend()));

                HARTCommandNode f_currShort = commandNodes[e_hartCmd.FIXED_CURR];
                // The output goes back to 4 mA for the next temperature point.
                f_currShort.findNodeByName("fixedcurrent", false).value = (double)4;
                outparcel.TransparentSendCommand(HARTImplementation.generateCommand(e_hartCmd.FIXED_CURR, Address, f_currShort.generateDataToSend()));
            }
            else
            {
                // On rejection the box is marked, currentStep is stepped back and the handler is
                // re-entered with null arguments, the same as for the 4 mA view.
                MessageBox.Show("Неверное значение, допустимые значения от 19.9 до 20.1 мА");
                MainWindow.WrongValueBox(e.getElementByName("current") as TextBox, false);
                currentStep--;
                AllSentReceivedHandler(null, null);
            }
        }
    }
}
