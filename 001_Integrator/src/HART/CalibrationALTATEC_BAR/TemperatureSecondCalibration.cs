using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Integrator.HighLevel;

namespace Integrator.HART.CalibrationALTATEC_BAR
{
    //Калибровка температуры
    class TemperatureSecondCalibration : AbstractCalibration
    {
        /// <summary>
        /// Raw device codes read after each hold step; the first five build the curve and the fit
        /// runs when the fifth arrives.
        /// </summary>
        List<double> temperatures = new List<double>();
        /// <summary>
        /// Reference temperatures typed in on the second screen, in the order T0..T4; only entries
        /// that parse are kept.
        /// </summary>
        List<double> inputTemper = new List<double>();
        public TemperatureSecondCalibration(MainWindow wnd, Interface.IParcel parcel, Dictionary<e_hartCmd, HARTCommandNode> cmdNodes, byte[] address)
            : base(wnd, parcel, cmdNodes, address) 
        {           
            Singleton_TextHandler t = Singleton_TextHandler.GetInstance();
            CalibratorViewGrid view1 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 1, 1);
            view1.AddTextBlock(t.GetText("WelcomeWizard"), 1, 0);
            view1.AddTextBlock(t.GetText("temperatureCalubration2"), 2, 0);
            view1.next += View1_next;
            this.calibratorViews.Add(view1);

            CalibratorViewGrid view2 = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 10, 1);
            view2.AddTextBox("temp0", t.GetText("enterTemperature") + " T0", 1, 0, "-40");            
            view2.AddTextBox("temp1", t.GetText("enterTemperature") + " T1", 3, 0, "-10");
            view2.AddTextBox("temp2", t.GetText("enterTemperature") + " T2", 5, 0, "23");
            view2.AddTextBox("temp3", t.GetText("enterTemperature") + " T3", 7, 0, "55");
            view2.AddTextBox("temp4", t.GetText("enterTemperature") + " T4", 9, 0, "85");
            view2.next += View2_next;
            this.calibratorViews.Add(view2);

            // Six hold screens are added, but the fit and the wizard's close happen on the fifth
            // Next, so the sixth is not reached.
            for (int i = 0; i <6; i++)
            {
                CalibratorViewGrid viewI = new CalibratorViewGrid(new CalibratorButtons[] { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 1, 1);
                // The name "temp"+i makes this text block part of the data passed to the Next
                // handler.
                viewI.AddTextBlock(t.GetText("temperatureHold"), 1, 0, "temp"+i);                
                viewI.AddTextBlock(t.GetText("temperatureOk"), 2, 0);
                viewI.next +=  ViewTemp_next;
                this.calibratorViews.Add(viewI);
            }

            CalibratorViewGrid view3 = new CalibratorViewGrid(new CalibratorButtons[] {  CalibratorButtons.FINISH  }, 2, 1);            
            view3.AddTextBlock(t.GetText("hartcallibrationfinished"), 1, 0);
            view3.finish += (o, e) =>
                {
                    Integrator.HighLevel.Calibrator.DestroyCalibrator();
                };
            this.calibratorViews.Add(view3);
        }

        private  void View2_next(object sender, CalibratorButtonClickArgs e)
        {
            // A box that fails to parse is skipped, so inputTemper can hold fewer than five values
            // and later entries shift down a slot.
            for (int i = 0; i < 5; i++)
            {
                double temp;
                // Parsing uses the current culture, so the decimal separator follows the system
                // settings.
                if (double.TryParse((e.getElementByName("temp" + i) as TextBox).Text, out temp))
                {
                    this.inputTemper.Add(temp);
                    // Add throws if "temp"+i is already in inputValues, for example when this
                    // screen's Next handler runs a second time.
                    this.inputValues.Add("temp" + i, temp.ToString());
                }
            }
            HARTCommandNode node = commandNodes[e_hartCmd.CALIBRATE_ADDITIONAL_INPUT];
            node.findNodeByName("mode").byteValue = new byte[] { 0x06 };
            // Mode 0x06 asks the device for its first raw code, which the first hold screen then
            // reads back.
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));
        }

        private  void ViewTemp_next(object sender, CalibratorButtonClickArgs e)
        {
            HARTCommandNode node = commandNodes[e_hartCmd.CALIBRATE_ADDITIONAL_INPUT];
            // The code read here is the answer to the request sent by the previous step; the cast
            // to float drops precision before the fit.
            temperatures.Add((float)node.findNodeByName("code").value);
            node.findNodeByName("mode").byteValue = new byte[] { 0x06 };
            // Each step requests the next code, so reading and requesting are always one step
            // apart.
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));

            // Only the first four points enter the 4x4 system; the fifth code and T4 are collected
            // but left out of the fit.
            if (temperatures.Count == 5)
            {
                // Each row is [c^3, c^2, c, 1] for raw code c; solving gives a, b, c, d with
                // a*code^3 + b*code^2 + c*code + d = reference temperature. For code 2 the row is
                // 8, 4, 2, 1.
                Double[,] matrix = new Double[,] { 
                { Math.Pow(temperatures[0], 3), Math.Pow(temperatures[0], 2), Math.Pow(temperatures[0], 1), Math.Pow(temperatures[0], 0) },
                { Math.Pow(temperatures[1], 3), Math.Pow(temperatures[1], 2), Math.Pow(temperatures[1], 1), Math.Pow(temperatures[1], 0) },
                { Math.Pow(temperatures[2], 3), Math.Pow(temperatures[2], 2), Math.Pow(temperatures[2], 1), Math.Pow(temperatures[2], 0) },
                { Math.Pow(temperatures[3], 3), Math.Pow(temperatures[3], 2), Math.Pow(temperatures[3], 1), Math.Pow(temperatures[3], 0) },                
                };
                // Throws ArgumentOutOfRangeException if fewer than four temperatures parsed; this
                // happens before the try block, so calibration mode is not left.
                Double[] vector = new Double[] { inputTemper[0], inputTemper[1], inputTemper[2], inputTemper[3] };
                try
                {
                    Gauss.LinearSystem systemG = new Gauss.LinearSystem(matrix, vector);

                    HARTCommandNode node2 = commandNodes[e_hartCmd.CALIBRATION_OUTPUT_SCALING];
                    node2.findNodeByName("mode").byteValue = new byte[] { 0x06 };
                    // num = 4 tells the device how many coefficients follow; value0..value3 hold
                    // the cubic term first and the constant last.
                    node2.findNodeByName("num").byteValue = new byte[] { 4 };
                    node2.findNodeByName("value0").value = systemG.XVector[0];
                    node2.findNodeByName("value1").value = systemG.XVector[1];
                    node2.findNodeByName("value2").value = systemG.XVector[2];
                    node2.findNodeByName("value3").value = systemG.XVector[3];
                    outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node2.cmd, Address, node2.generateDataToSend()));
                }
                catch (Exception ex)
                {
                    Integrator.Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
                }
                finally
                {

                    HARTCommandNode node3 = commandNodes[e_hartCmd.ENTRY_MODE_OF_CALIBRATION];
                    node3.findNodeByName("mode").byteValue = new byte[1] { 0x00 };
                    outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node3.cmd, Address, node3.generateDataToSend()));

                    Integrator.HighLevel.Calibrator.DestroyCalibrator();
                }
            }
        }

        private  void View1_next(object sender, CalibratorButtonClickArgs e)
        {
            // Puts the device into calibration mode before any raw codes are requested.
            HARTCommandNode node = commandNodes[e_hartCmd.ENTRY_MODE_OF_CALIBRATION];
            node.findNodeByName("mode").byteValue = new byte[] { 0x06 };
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));
        }


    }
}
