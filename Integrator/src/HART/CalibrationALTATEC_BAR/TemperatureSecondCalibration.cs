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
        /// Raw device codes: the first is read before the first hold, each later one right after a
        /// hold's Next; the fit runs when the sixth arrives and takes codes 1..5.
        /// </summary>
        List<double> temperatures = new List<double>();
        /// <summary>
        /// Reference temperatures typed in on the second screen, in the order T0..T4; a box that
        /// does not parse shows the screen again.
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

            // Six hold screens are added: the code of each held temperature arrives with the next
            // screen, so the sixth screen's Next brings the code of T4, the fit and the close.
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
            // A box that fails to parse shows this screen again, so inputTemper holds T0..T4 in order.
            this.inputTemper.Clear();
            for (int i = 0; i < 5; i++)
            {
                double temp;
                // Parsing uses the current culture, so the decimal separator follows the system
                // settings.
                if (double.TryParse((e.getElementByName("temp" + i) as TextBox).Text, out temp))
                {
                    this.inputTemper.Add(temp);
                    this.inputValues["temp" + i] = temp.ToString();
                }
                else
                {
                    MainWindow.WrongValueBox(e.getElementByName("temp" + i) as TextBox, false);
                    currentStep--;
                    AllSentReceivedHandler(null, null);
                    return;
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
            // The code read here is the answer to the request sent by the previous step, that is
            // the code of the temperature held on the previous screen; the cast to float drops
            // precision before the fit.
            temperatures.Add((float)node.findNodeByName("code").value);
            node.findNodeByName("mode").byteValue = new byte[] { 0x06 };
            // Each step requests the next code, so reading and requesting are always one step
            // apart.
            outparcel.TransparentSendCommand(HARTImplementation.generateCommand(node.cmd, Address, node.generateDataToSend()));

            // The first code was read before the first hold; codes 1..5 belong to T0..T4.
            if (temperatures.Count == 6)
            {
                // Each point gives a row [c^3, c^2, c, 1] for raw code c; the least-squares
                // solution of these five rows gives a, b, c, d with
                // a*code^3 + b*code^2 + c*code + d = reference temperature. For code 2 the row is
                // 8, 4, 2, 1. The 4x4 system holds the sums of the rows' products.
                Double[,] matrix = new Double[4, 4];
                Double[] vector = new Double[4];
                for (int k = 0; k < 5; k++)
                    for (int r = 0; r < 4; r++)
                    {
                        vector[r] += Math.Pow(temperatures[k + 1], 3 - r) * inputTemper[k];
                        for (int c = 0; c < 4; c++)
                            matrix[r, c] += Math.Pow(temperatures[k + 1], 6 - r - c);
                    }
                try
                {
                    Gauss.LinearSystem systemG = new Gauss.LinearSystem(matrix, vector);

                    HARTCommandNode scalingNode = commandNodes[e_hartCmd.CALIBRATION_OUTPUT_SCALING];
                    scalingNode.findNodeByName("mode").byteValue = new byte[] { 0x06 };
                    // num = 4 tells the device how many coefficients follow; value0..value3 hold
                    // the cubic term first and the constant last.
                    scalingNode.findNodeByName("num").byteValue = new byte[] { 4 };
                    scalingNode.findNodeByName("value0").value = systemG.XVector[0];
                    scalingNode.findNodeByName("value1").value = systemG.XVector[1];
                    scalingNode.findNodeByName("value2").value = systemG.XVector[2];
                    scalingNode.findNodeByName("value3").value = systemG.XVector[3];
                    outparcel.TransparentSendCommand(HARTImplementation.generateCommand(scalingNode.cmd, Address, scalingNode.generateDataToSend()));
                }
                catch (Exception ex)
                {
                    Integrator.Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
                }
                finally
                {

                    HARTCommandNode entryModeNode = commandNodes[e_hartCmd.ENTRY_MODE_OF_CALIBRATION];
                    entryModeNode.findNodeByName("mode").byteValue = new byte[1] { 0x00 };
                    outparcel.TransparentSendCommand(HARTImplementation.generateCommand(entryModeNode.cmd, Address, entryModeNode.generateDataToSend()));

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
