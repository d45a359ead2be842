/*
 * Collects five temperatures and five pressures from the user, then leads through a fixed series
 * of hold views, reading two device codes at each pressure point. Each pressure-hold view's next
 * handler sets collectData and sends READ_CURR with mode 2. The overridden AllSentReceivedHandler
 * stores the reply's "code" and "code2" values at [tempIndex, pressureIndex] and advances both
 * indexes. After the 40th reading it averages the up and down readings into NMatrix and TMatrix,
 * and Solve builds and solves a 25-unknown linear system. The coefficients, scaled by 10^21, go
 * out with WRITE_PRESS_CURVE, followed by control mode 0. Calls with no pending reading pass
 * through to the base class.
 */
using Integrator.HighLevel;
using Integrator.Interface;
using Integrator.lowLevel;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Integrator.HART.CalibrationALTATEC_BAR
{
    /// <summary>
    /// Multi-point pressure curve: 5 temperatures × 5 pressures. At each temperature the pressure
    /// is stepped up through P0..P4 and back down through P3..P1, giving 8 readings, and a
    /// 25-coefficient polynomial is solved and written to the device.
    /// </summary>
    internal class PressureCalibration : AbstractCalibration
    {

        /// <summary>
        /// Row of the next reading: 0..4 while collecting, and 5 once all 40 readings are stored,
        /// which stops any further storing.
        /// </summary>
        private int tempIndex = 0;
        /// <summary>
        /// Column 0..7 of the next reading within the current temperature row.
        /// </summary>
        private int pressureIndex = 0;
        /// <summary>
        /// Filled by View2_next through SaveInputValues. Its Count sets how many rows are averaged
        /// and, together with pressure.Count, the size of the system in Solve.
        /// </summary>
        private List<double> temperature = new List<double>();
        /// <summary>
        /// Filled by View3_next through SaveInputValues; Solve reads it as the right-hand side of
        /// the system.
        /// </summary>
        private List<double> pressure = new List<double>();
        /// <summary>
        /// Rows are temperature steps 0..4. Columns hold the 8 readings in visiting order: indexes
        /// 0..4 for P0..P4 and 5..7 for P3..P1.
        /// </summary>
        private double[,] ADCCodes = new double[5, 8];
        /// <summary>
        /// Same layout as ADCCodes, holding the reply's "code2" value for each reading.
        /// </summary>
        private double[,] temp2Codes = new double[5, 8];
        /// <summary>
        /// Set by viewPress_next just before a READ_CURR request and cleared once one reading is
        /// stored. Calls made while it is false go straight to the base handler.
        /// </summary>
        private bool collectData = false;
        /// <summary>
        /// For each temperature row, the "code" value at each of the five pressures. Column 0 is
        /// P0, columns 1..3 average the up and down readings of P1..P3, and column 4 is P4.
        /// </summary>
        private double[,] NMatrix = new double[5, 5];
        /// <summary>
        /// Built the same way as NMatrix, but from temp2Codes.
        /// </summary>
        private double[,] TMatrix = new double[5, 5];

        /// <summary>
        /// Views are added in this order: welcome, temperature input, pressure input, five groups
        /// of 9 hold views, finish, then the pressure input view again, giving 50 views in all.
        /// </summary>
        public PressureCalibration(MainWindow wnd, IParcel parcel, Dictionary<e_hartCmd, HARTCommandNode> cmdNodes, byte[] address) : base(wnd, parcel, cmdNodes, address)
        {
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            CalibratorViewGrid calibratorWelcome = new CalibratorViewGrid(new CalibratorButtons[]
                                {CalibratorButtons.CANCEL, CalibratorButtons.NEXT}, 1, 1);
            calibratorWelcome.AddTextBlock(text.GetText("WelcomeWizard"), 1);
            calibratorWelcome.AddTextBlock(text.GetText("temperatureCurCalubration"), 2);
            calibratorWelcome.next += View1_next;
            calibratorViews.Add(calibratorWelcome);

            CalibratorViewGrid temperatureInputView = new CalibratorViewGrid(new CalibratorButtons[]
                                { CalibratorButtons.CANCEL, CalibratorButtons.PREVIOUS, CalibratorButtons.NEXT }, 12, 1);
            // The boxes are named temp0..temp4 because SaveInputValues looks them up as "temp" +
            // i; the defaults span -40 to 85.
            temperatureInputView.AddTextBox("temp0", text.GetText("enterTemperature") + " T0",1, 0, "-40");
            temperatureInputView.AddTextBox("temp1", text.GetText("enterTemperature") + " T1",3, 0, "-10");
            temperatureInputView.AddTextBox("temp2", text.GetText("enterTemperature") + " T2",5, 0, "23");
            temperatureInputView.AddTextBox("temp3", text.GetText("enterTemperature") + " T3",7, 0, "55");
            temperatureInputView.AddTextBox("temp4", text.GetText("enterTemperature") + " T4",9, 0, "85");
            temperatureInputView.next += View2_next;
            calibratorViews.Add(temperatureInputView);
            CalibratorViewGrid pressureInputView = new CalibratorViewGrid(new CalibratorButtons[]
                                { CalibratorButtons.CANCEL,  CalibratorButtons.PREVIOUS, CalibratorButtons.NEXT }, 12, 1);
            // Named press0..press4 for the same lookup; the defaults step from 0.005 up to 500.
            pressureInputView.AddTextBox("press0", text.GetText("enterPressure") + " P0",1, 0, "0.005");
            pressureInputView.AddTextBox("press1", text.GetText("enterPressure") + " P1",3, 0, "125");
            pressureInputView.AddTextBox("press2", text.GetText("enterPressure") + " P2",5, 0, "250");
            pressureInputView.AddTextBox("press3", text.GetText("enterPressure") + " P3",7, 0, "375");
            pressureInputView.AddTextBox("press4", text.GetText("enterPressure") + " P4",9, 0, "500");
            pressureInputView.next += View3_next;
            calibratorViews.Add(pressureInputView);

            // View order must match the indexing in AllSentReceivedHandler: one temperature-hold
            // view followed by 8 pressure views per temperature.
            for (int h = 0; h < 5; h++)
            {
                // Hold view for temperature h. Its text block name "temp" + h equals the
                // inputValues key that SaveInputValues stored for that temperature.
                CalibratorViewGrid tempHoldView = new CalibratorViewGrid(new CalibratorButtons[]
                                            { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 1, 1);
                tempHoldView.AddTextBlock(text.GetText("temperatureHold"), 1, 0, "temp" + h);
                tempHoldView.AddTextBlock(text.GetText("temperatureOk"), 2);
                // Calls the handler directly; with collectData false, no reading is taken and the
                // base handler runs.
                tempHoldView.next += (object o, CalibratorButtonClickArgs e) => { AllSentReceivedHandler(null, null); };
                calibratorViews.Add(tempHoldView);
                for (int i = 0; i < 5; i++)
                {
                    CalibratorViewGrid pressureHoldView = new CalibratorViewGrid(new CalibratorButtons[]
                                                                    { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 1, 1);
                    // The ascending pass P0..P4 fills columns 0..4; each block name "press" + i
                    // matches an inputValues key.
                    pressureHoldView.AddTextBlock(text.GetText("pressureHold"), 1, 0, "press" + i);
                    pressureHoldView.AddTextBlock(text.GetText("pressureOk"), 2);
                    pressureHoldView.next += viewPress_next;
                    calibratorViews.Add(pressureHoldView);
                }
                // The descending pass i = 3, 2, 1 fills columns 5, 6 and 7 with P3, P2 and P1, so
                // P0 and P4 are read only once.
                for (int i = 3; i > 0; i--)
                {
                    CalibratorViewGrid pressureHoldView = new CalibratorViewGrid(new CalibratorButtons[]
                                                                    { CalibratorButtons.CANCEL, CalibratorButtons.NEXT }, 1, 1);
                    pressureHoldView.AddTextBlock(text.GetText("pressureHold"), 1, 0, "press" + i);
                    pressureHoldView.AddTextBlock(text.GetText("pressureOk"), 2);
                    pressureHoldView.next += viewPress_next;
                    calibratorViews.Add(pressureHoldView);
                }
            }

            CalibratorViewGrid finish = new CalibratorViewGrid(new CalibratorButtons[]
                            { CalibratorButtons.FINISH }, 2, 1);
            finish.AddTextBlock(text.GetText("hartcallibrationfinished"), 1);
            // View2_cancel ignores its arguments, so nulls are passed.
            finish.finish += (object o, CalibratorButtonClickArgs e)  => { View2_cancel(null, null); Calibrator.DestroyCalibrator(); };
            calibratorViews.Add(finish);
            // pressureInputView is appended after the finish view, so it also sits in the view list after
            // finish.
            calibratorViews.Add(pressureInputView);
        }

        /// <summary>
        /// Sends a fixed current of 0, then control mode 0. In this class it is called only from
        /// the finish view.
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
        /// collectData is set before the request goes out, so AllSentReceivedHandler's next call
        /// stores a reading instead of passing straight to the base class.
        /// </summary>
        void viewPress_next(object sender, CalibratorButtonClickArgs e)
        {
            collectData = true;
            HARTCommandNode readCurr = commandNodes[e_hartCmd.READ_CURR];
            var readCurrMode = readCurr.findNodeByName("mode", false);
            // This class sends READ_CURR with mode 2, while CurrentCalibration uses mode 1.
            readCurrMode.byteValue = new byte[1] { 2 };
            var readCurrCommand = HARTImplementation.generateCommand(e_hartCmd.READ_CURR, Address, readCurr.generateDataToSend());
            outparcel.TransparentSendCommand(readCurrCommand);
        }

        /// <summary>
        /// Stores one reading per pending request and advances the indexes. After the 40th reading
        /// it computes and writes the curve, then returns without calling the base handler.
        /// </summary>
        public override void AllSentReceivedHandler(object sender, EventArgs e)
        {

            if (collectData)
            {
                if (tempIndex < 5)
                {
                    HARTCommandNode readCurr = commandNodes[e_hartCmd.READ_CURR];
                    // The float cast means the stored code has float precision.
                    ADCCodes[tempIndex, pressureIndex] = (float)readCurr.findNodeByName("code", false).value;
                    temp2Codes[tempIndex, pressureIndex] = (float)readCurr.findNodeByName("code2", false).value;
                    // Each request gives one reading; the temperature hold view only moves on.
                    collectData = false;
                    // Eight readings per temperature, at column indexes 0..7, then the next
                    // temperature starts.
                    if (pressureIndex == 7)
                    {
                        // Example: the 8th reading at temperature 0 lands at [0, 7], after which
                        // tempIndex becomes 1 and pressureIndex 0.
                        tempIndex++;
                        pressureIndex = 0;
                    }
                    else
                    {
                        pressureIndex++;
                    }
                }
                // Reached only right after the 40th reading; the temperature index then equals 5,
                // so no further readings are stored.
                if (tempIndex == 5 && pressureIndex == 0)
                {
                    // Runs once per entered temperature, which gives 5 rows of NMatrix and
                    // TMatrix.
                    for (int i = 0; i < temperature.Count; i++)
                    {
                        // For 5 pressures j runs 1..3 and pairs the ascending column j with the
                        // descending column 8-j of the same pressure; P0 and P4 are read once.
                        for (int j = 1; j < pressure.Count - 1; j++)
                        {
                            //Высчитывается среднее между симметричными точками амплитуды. Если у нас 5 точек, значит кодом с шагом +2, -2
                            double average = (ADCCodes[i, j] + ADCCodes[i, 2 * (pressure.Count - 1) - j]) / 2;
                            NMatrix[i, j] = average;
                            double temp2Codes_Aver = (temp2Codes[i, j] + temp2Codes[i, 2 * (pressure.Count - 1) - j]) / 2;
                            TMatrix[i, j] = temp2Codes_Aver;
                        }
                        //Оставшиеся 2 кода с шагом 1, 0 (в нашем случае)
                        NMatrix[i, 0] = ADCCodes[i, 0];
                        TMatrix[i, 0] = temp2Codes[i, 0];
                        // Column 4 is read by its literal index; with five pressures entered, that
                        // is the P4 reading.
                        NMatrix[i, pressure.Count - 1] = (ADCCodes[i, 4]);
                        TMatrix[i, pressure.Count - 1] = temp2Codes[i, 4];
                    }
                    // With 5 temperatures and 5 pressures, Solve returns the 25 values read below
                    // as CFs[0]..CFs[24].
                    double[] CFs = Solve(NMatrix, TMatrix, temperature, pressure);
                    HARTCommandNode press18ma = commandNodes[e_hartCmd.WRITE_PRESS_CURVE];
                    var mode = press18ma.findNodeByName("mode", false);
                    // Mode 2 is used here, and num is set to 25 to match the value0..value24
                    // fields filled below.
                    mode.byteValue = new byte[1] { 2 };
                    var num = press18ma.findNodeByName("num", false);
                    num.byteValue = new byte[1] { 25 };
                    // параметр расчета (_c1)
                    var setPress0 = press18ma.findNodeByName("value0", false);
                    // Every coefficient is multiplied by 10^21 before writing, so a coefficient of
                    // 2.5e-20 is sent as 25.
                    setPress0.value = CFs[0] * Math.Pow(10, 21);
                    // параметр расчета (_c2)
                    var setPress1 = press18ma.findNodeByName("value1", false);
                    setPress1.value = CFs[1] * Math.Pow(10, 21);
                    // параметр расчета (_c3)
                    var setPress2 = press18ma.findNodeByName("value2", false);
                    setPress2.value = CFs[2] * Math.Pow(10, 21);
                    // параметр расчета (_c4)
                    var setPress3 = press18ma.findNodeByName("value3", false);
                    setPress3.value = CFs[3] * Math.Pow(10, 21);
                    // параметр расчета (_c5)
                    var setPress4 = press18ma.findNodeByName("value4", false);
                    setPress4.value = CFs[4] * Math.Pow(10, 21);

                    // параметр расчета (_c6)
                    var setPress5 = press18ma.findNodeByName("value5", false);
                    setPress5.value = CFs[5] * Math.Pow(10, 21);
                    // параметр расчета (_c7)
                    var setPress6 = press18ma.findNodeByName("value6", false);
                    setPress6.value = CFs[6] * Math.Pow(10, 21);
                    // параметр расчета (_c8)
                    var setPress7 = press18ma.findNodeByName("value7", false);
                    setPress7.value = CFs[7] * Math.Pow(10, 21);
                    // параметр расчета (_c9)
                    var setPress8 = press18ma.findNodeByName("value8", false);
                    setPress8.value = CFs[8] * Math.Pow(10, 21);
                    // параметр расчета (_c10)
                    var setPress9 = press18ma.findNodeByName("value9", false);
                    setPress9.value = CFs[9] * Math.Pow(10, 21);

                    var setPress10 = press18ma.findNodeByName("value10", false);
                    setPress10.value = CFs[10] * Math.Pow(10, 21);
                    // параметр расчета (_c12)
                    var setPress11 = press18ma.findNodeByName("value11", false);
                    setPress11.value = CFs[11] * Math.Pow(10, 21);
                    // параметр расчета (_c13)
                    var setPress12 = press18ma.findNodeByName("value12", false);
                    setPress12.value = CFs[12] * Math.Pow(10, 21);
                    // параметр расчета (_c14)
                    var setPress13 = press18ma.findNodeByName("value13", false);
                    setPress13.value = CFs[13] * Math.Pow(10, 21);
                    // параметр расчета (_c15)
                    var setPress14 = press18ma.findNodeByName("value14", false);
                    setPress14.value = CFs[14] * Math.Pow(10, 21);

                    var setPress15 = press18ma.findNodeByName("value15", false);
                    setPress15.value = CFs[15] * Math.Pow(10, 21);
                    // параметр расчета (_c17)
                    var setPress16 = press18ma.findNodeByName("value16", false);
                    setPress16.value = CFs[16] * Math.Pow(10, 21);
                    // параметр расчета (_c18)
                    var setPress17 = press18ma.findNodeByName("value17", false);
                    setPress17.value = CFs[17] * Math.Pow(10, 21);
                    // параметр расчета (_c19)
                    var setPress18 = press18ma.findNodeByName("value18", false);
                    setPress18.value = CFs[18] * Math.Pow(10, 21);
                    // параметр расчета (_c20)
                    var setPress19 = press18ma.findNodeByName("value19", false);
                    setPress19.value = CFs[19] * Math.Pow(10, 21);

                    var setPress20 = press18ma.findNodeByName("value20", false);
                    setPress20.value = CFs[20] * Math.Pow(10, 21);
                    // параметр расчета (_c22)
                    var setPress21 = press18ma.findNodeByName("value21", false);
                    setPress21.value = CFs[21] * Math.Pow(10, 21);
                    // параметр расчета (_c23)
                    var setPress22 = press18ma.findNodeByName("value22", false);
                    setPress22.value = CFs[22] * Math.Pow(10, 21);
                    // параметр расчета (_c24)
                    var setPress23 = press18ma.findNodeByName("value23", false);
                    setPress23.value = CFs[23] * Math.Pow(10, 21);
                    // параметр расчета (_c25)
                    var setPress24 = press18ma.findNodeByName("value24", false);
                    setPress24.value = CFs[24] * Math.Pow(10, 21);

                    // A single command carries all 25 scaled coefficients.
                    byte[] writecmd = HARTImplementation.generateCommand(press18ma.cmd, Address, press18ma.generateDataToSend());
                    outparcel.TransparentSendCommand(writecmd);

                    // Control mode 0 is sent only after the curve write.
                    HARTCommandNode fixedCommandNode = commandNodes[e_hartCmd.FIXED_CURR_CONTROL];
                    var controlMode = fixedCommandNode.findNodeByName("mode", false);
                    controlMode.byteValue = new byte[1] { 0 };
                    byte[] fixedCurrentMessage = HARTImplementation.generateCommand(fixedCommandNode.cmd, Address, fixedCommandNode.generateDataToSend());
                    outparcel.TransparentSendCommand(fixedCurrentMessage);
                    // collectData was already cleared above; the return skips the base call at the
                    // end of the method.
                    collectData = false;
                    return;
                }
            }
            // Reached for every call without a pending reading, and after each of readings 1..39.
            base.AllSentReceivedHandler(sender, e);
        }

        /// <summary>
        /// Builds a square system with temperature.Count * pressure.Count rows and columns (25 for
        /// 5 × 5) and solves it with Gauss.LinearSystem.
        /// </summary>
        private double[] Solve(double[,] NMatrix, double[,] TMatrix, List<double> temperature, List<double> pressure)
        {
            int rowCount = temperature.Count * pressure.Count;
            double[,] A_Matrix = new double[rowCount, rowCount];
            double[] Pressure_Vector = new double[rowCount];
            int i = 0, temperatureIndex = 0, pressureIndex = 0;
            // The first matrix index advances every row and wraps at 5, and the second advances on
            // each wrap. So row i reads cell [i % 5, i / 5] of both matrices; for example, row 7
            // reads [2, 1].
            for (; i < rowCount; i++)
            {
                int k = 0, t_index = 0, p_index = 0;
                // Column k holds T^t_index · N^p_index, with t_index = k % 5 and p_index = k / 5.
                // For example, column 7 is T² · N and column 0 is 1.
                for (; k < rowCount; k++)
                {
                    A_Matrix[i, k] = Math.Pow(TMatrix[pressureIndex, temperatureIndex], t_index) * Math.Pow(NMatrix[pressureIndex, temperatureIndex], p_index);
                    t_index++;
                    if (t_index == 5)
                    {
                        p_index++;
                        t_index = 0;
                    }
                }
                // The right-hand side of row i is pressure[i / 5], indexed by the second counter.
                Pressure_Vector[i] = pressure[temperatureIndex];
                pressureIndex++;
                if (pressureIndex == 5)
                {
                    temperatureIndex++;
                    pressureIndex = 0;
                }
            }

            // XVector is returned unscaled; the caller applies the 10^21 factor.
            Gauss.LinearSystem ls = new Gauss.LinearSystem(A_Matrix, Pressure_Vector,1e-25);
            return ls.XVector;
        }

        private void View3_next(object sender, CalibratorButtonClickArgs e)
        {
            // Pressures must be strictly greater than 0 because min is exclusive, so 0 fails and
            // the default 0.005 passes.
            SaveInputValues(e, "press", pressure, 0);
            // A wrong value has shown this screen again; control mode waits for all five.
            if (pressure.Count < 5)
                return;
            HARTCommandNode fixCurrNode = commandNodes[e_hartCmd.FIXED_CURR_CONTROL];
            var controlMode = fixCurrNode.findNodeByName("mode", false);
            // Control mode 2 is sent only once all five pressures are valid.
            controlMode.byteValue = new byte[1] { 2 };

            byte[] fixedCurrentMessage = HARTImplementation.generateCommand(fixCurrNode.cmd, Address, fixCurrNode.generateDataToSend());
            outparcel.TransparentSendCommand(fixedCurrentMessage);
        }

        private void View2_next(object sender, CalibratorButtonClickArgs e)
        {
            // Temperatures must be strictly above -273. Once all five are valid, the handler call
            // that follows has collectData false and so reaches the base handler.
            SaveInputValues(e, "temp", temperature, -273);
            // A wrong value has shown this screen again; the wizard goes on with all five.
            if (temperature.Count == 5)
                AllSentReceivedHandler(null, null);
        }
        /// <summary>
        /// Reads the boxes typeParam + 0..4 and keeps values strictly between min and max. Each
        /// kept value is recorded with its unit in inputValues under the box name.
        /// </summary>
        private void SaveInputValues(CalibratorButtonClickArgs e, string typeParam, List<double> storage, double min = double.MinValue, double max = double.MaxValue)
        {
            bool error = false;
            // The list is cleared first, so a repeated submission replaces it rather than
            // extending it. After an error it holds only the valid entries, which is why both
            // callers check Count.
            storage.Clear();
            // All five boxes are checked even after a failure, so every bad box gets marked.
            for (int i = 0; i < 5; i++)
            {
                if (Card.CheckRightValue(((e.getElementByName(typeParam + i)) as TextBox).Text, typeof(double), out object enteredParam))
                {
                    if ((double)enteredParam > min && (double)enteredParam < max)
                    {
                        storage.Add((double)enteredParam);
                        string param_type;
                        // Any typeParam other than "temp" gets the pressure unit.
                        if (typeParam == "temp")
                            param_type = " °С";
                        else
                            param_type = " кПа";
                        inputValues[typeParam + i] = ((double)enteredParam) + param_type;
                    }
                    else
                    {
                        MainWindow.WrongValueBox(((e.getElementByName(typeParam + i)) as TextBox), false);
                        error = true;
                    }
                }
                else
                {
                    MainWindow.WrongValueBox(((e.getElementByName(typeParam + i)) as TextBox), false);
                    error = true;
                }
            }
            if (error)
            {
                // One message covers every failure; currentStep is stepped back before the base
                // handler runs.
                System.Windows.MessageBox.Show("Неверное значение, допустимые значения от 3.1 до 11.9 мА");
                currentStep--;
                AllSentReceivedHandler(null, null);
            }
        }

        /// <summary>
        /// Welcome view's next handler. collectData is false here, so the call reaches the base
        /// handler without taking a reading.
        /// </summary>
        private void View1_next(object sender, CalibratorButtonClickArgs e)
        {
            AllSentReceivedHandler(null, null);
        }
    }
}
