/*
 * Extends the EV200_v80 model with its own XML description, date handlers for ID 265,
 * temperature-correction handlers for 268, a write handler for 22, and the same imitation-testing
 * check box as the Lite model, built on holding register 924. Unlike there, updateCheckBox removes
 * itself after a run outside simulation, so the box is synced from the device once and then
 * changes only when clicked. The analog configuration overrides translate mode numbers between
 * what the user picks and what the base methods store, in both directions.
 */
using Integrator.HighLevel;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Integrator.lowLevel
{
    class EV200_v809 : EV200_v80
    {
        const string PATH_XML = "EV205-v8.09.xml";
        private List<Range> cellsToWrite = new List<Range>();

        public EV200_v809()
        {
            pathXML = PATH_XML;
            // Добавим специфические функции
            // текущих даты и времени для ЕВ-200
            UpdateHandler.Add(265, getDate);
            SetHandler.Add(265, setDate);
            UpdateHandler.Add(268, getSwitchOffTemperatureCorr);
            SetHandler.Add(268, setSwitchOfTemperatureCorr);
            SetHandler.Add(22, CreateDiogniseProtocol);
        }
        private int freezeCount = 0;

        /// <summary>
        /// Builds d/m/yyyy text from three registers holding day, month and the year as an offset
        /// from 1900, with no zero padding, so day 5 of month 3 starts as "5/3/".
        /// </summary>
        public virtual object getDate(s_registr[] regs)
        {
            int day = (int)getDefaultRegisterValue(regs[0]);
            int month = (int)getDefaultRegisterValue(regs[1]);
            int yearOffset = (int)getDefaultRegisterValue(regs[2]);

            return day.ToString() + "/" + month.ToString() + "/" + (yearOffset + 1900).ToString();
        }
        /// <summary>
        /// Reverse of getDate: the value must be a string and is parsed under the current culture,
        /// so an unparseable string throws before any register is written; the year goes back as
        /// Year - 1900.
        /// </summary>
        public virtual void setDate(s_registr[] regs, object value)
        {
            string s = (string)value;
            DateTime dtParse = DateTime.Parse(s);
            setValueForSingleRegister(regs[0], dtParse.Day);
            setValueForSingleRegister(regs[1], dtParse.Month);
            setValueForSingleRegister(regs[2], dtParse.Year - 1900);
        }
        /// <summary>
        /// Same layout as the Lite model: check box then caption, so the caption is the last child
        /// and the update loop's Count - 1 bound leaves it out.
        /// </summary>
        public override System.Windows.Controls.StackPanel CreateRightPanelContent()
        {
            StackPanel spRes = base.CreateRightPanelContent();
            CheckBox checkBox = new CheckBox();
            checkBox.Click += box_Checked;
            checkBox.IsChecked = false;
            TextBox textBox = new TextBox() { Text = Singleton_TextHandler.GetInstance().GetText("imitaionTesting") };
            spRes.Children.Add(checkBox);
            spRes.Children.Add(textBox);
            AddHandlerUpdate(updateCheckBox);

            return spRes;
        }

        /// <summary>
        /// The passed value is ignored; the current value of input register 43 is copied into the
        /// given registers instead.
        /// </summary>
        public void copyValueToACP(s_registr[] regs, object value)
        {
            int val = (int)getDefaultRegisterValue(findRegister(43, e_type_func.READINPUT));
            setValueForSingleRegister(regs, val);
        }

        /// <summary>
        /// In simulation it returns early and stays registered; otherwise it queues a read, tests
        /// bit 0x40, posts the result to the UI thread and then unregisters itself, so only the
        /// first real update sets the box.
        /// </summary>
        private void updateCheckBox(object sender, EventArgs e)
        {
            if (isSim)
                return;
            s_registr sReg = new s_registr()
            { 
                i_start = 924,
                i_quantity = 2,
                type = e_type_func.READHOLD,
                type_val = e_type_val.INT
            };
            
            Card.GenerateReadCommands(new s_registr[] { sReg }, _outparcel);
            int val = (int)getDefaultRegisterValue(sReg);
            bool checkBoxVal = ((val & 0x40) == 0x40);

            RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(

              delegate ()
              {
                  for (int i = 0; i < RightPanel.Children.Count - 1; i++)
                  {
                      if (RightPanel.Children[i] is CheckBox)
                      {
                          (RightPanel.Children[i] as CheckBox).IsChecked = checkBoxVal;
                      }
                  }
              }));
            DeleteHandlerUpdate(updateCheckBox);
        }

        /// <summary>
        /// Writes bit 0x40 from the box state and keeps the other low 16 bits: with the box
        /// cleared, 0x4C becomes 0x0C.
        /// </summary>
        private void box_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            bool val = (bool)(sender as CheckBox).IsChecked;
            s_registr sReg = new s_registr()
            {
                i_start = 924,
                i_quantity = 2,
                type = e_type_func.READHOLD,
                type_val = e_type_val.INT
            };
            int curVal = (int)getDefaultRegisterValue(sReg);
            curVal = val ? curVal | 0x40 : curVal & (65535 ^ 0x40);
            setValueForSingleRegister(new s_registr[] { sReg }, curVal);
        }


        public object getHeatEnergy(s_registr[] regs)
        {
            // The first register holds the fraction in thousandths and the second the whole part:
            // thousandths = 250 and whole = 12 give "12.25".
            double thousandths = (double)getDefaultRegisterValue(regs[0]);
            int whole = (int)getDefaultRegisterValue(regs[1]);
            // The sum is turned into text with the current culture's decimal separator.
            return (whole + (thousandths / 1000)).ToString();
        }

        /// <summary>
        /// The value must be a boxed double; user mode 6 is stored as 7 and 7 as 9, while any other
        /// mode, such as 3, passes through unchanged.
        /// </summary>
        public override void configAnalog2(s_registr[] regs, object val)
        {
            double mode = (double)val;
            if (mode == 6) mode = 7;
            else if (mode == 7) mode = 9;
            base.configAnalog2(regs, mode);
        }
        /// <summary>
        /// Inverse of configAnalog2: stored 7 reads back as 6 and 9 as 7; the base result must be a
        /// boxed int for the cast to succeed.
        /// </summary>
        public override object getConfigAnalog2(s_registr[] regs)
        {
            int res = (int)base.getConfigAnalog2(regs);
            if (res == 7) res = 6;
            else if (res == 9) res = 7;
            return res;
        }

        /// <summary>
        /// Same translation as configAnalog2, applied through configAnalog3.
        /// </summary>
        public override void configAnalog3(s_registr[] regs, object val)
        {
            double mode = (double)val;
            if (mode == 6) mode = 7;
            else if (mode == 7) mode = 9;
            base.configAnalog3(regs, mode);
        }
        /// <summary>
        /// Same reverse translation as getConfigAnalog2, so a stored 9 shows as 7.
        /// </summary>
        public override object getConfigAnalog3(s_registr[] regs)
        {
            int res = (int)base.getConfigAnalog3(regs);
            if (res == 7) res = 6;
            else if (res == 9) res = 7;
            return res;
        }

        /// <summary>
        /// Same translation as configAnalog2, applied through configAnalog4.
        /// </summary>
        public override void configAnalog4(s_registr[] regs, object val)
        {
            double mode = (double)val;
            if (mode == 6) mode = 7;
            else if (mode == 7) mode = 9;
            base.configAnalog4(regs, mode);
        }
        /// <summary>
        /// Same reverse translation as getConfigAnalog2, so a stored 7 shows as 6.
        /// </summary>
        public override object getConfigAnalog4(s_registr[] regs)
        {
            int res = (int)base.getConfigAnalog4(regs);
            if (res == 7) res = 6;
            else if (res == 9) res = 7;
            return res;
        }


    }
}
