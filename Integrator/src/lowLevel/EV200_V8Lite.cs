/*
 * Extends the EV200_V8 device model with its own XML description, a larger set of hidden IDs,
 * handlers for IDs 235 to 237 and an imitation-testing check box in the right panel. The check box
 * and its update handler share the one register built by getImitationReg. A click writes bit 0x40
 * of that register, and each update pass outside simulation reads the register and mirrors the bit
 * back into the box. GetRegistersOfChildrensForSheetId appends the same register to every sheet's
 * register set.
 */
using Integrator.HighLevel;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Integrator.lowLevel
{
    class EV200_V8Lite : EV200_V8
    {
        const string PATH_XML = "Ev205-v8.20Lite.xml";
        /// <summary>
        /// IDs 235 and 236 get read handlers and 237 a write handler; the timeout port value and
        /// register mapper are set here too.
        /// </summary>
        public EV200_V8Lite()
        {
            pathXML = PATH_XML;
            _hiddenIDs.Add(163);
            _hiddenIDs.Add(165);
            _hiddenIDs.Add(166);
            _hiddenIDs.Add(169);
            _hiddenIDs.Add(172);
            _hiddenIDs.Add(72);
            _hiddenIDs.Add(227);
            _hiddenIDs.Add(228);
            _hiddenIDs.Add(64);
            _hiddenIDs.Add(229);
            _hiddenIDs.Add(194);
            _hiddenIDs.Add(72);
            _hiddenIDs.Add(100);
            _hiddenIDs.Add(82);
            _hiddenIDs.Add(224);
            _hiddenIDs.Add(225);
            _hiddenIDs.Add(226);
            _hiddenIDs.Add(98);
            _hiddenIDs.Add(180);
            _hiddenIDs.Add(170);
            _hiddenIDs.Add(171);
            _hiddenIDs.Add(197);
            _hiddenIDs.Add(99);
            _hiddenIDs.Add(198);
            _hiddenIDs.Add(71);
            _hiddenIDs.Add(57);
            _hiddenIDs.Add(67);
            _hiddenIDs.Add(214);
            _hiddenIDs.Add(53);

            UpdateHandler.Add(235, getMaxAmpl);
            UpdateHandler.Add(236, getMinAmpl);
            SetHandler.Add(237, resetMinMaxAmpls);
            timeOutPort = 80;
            registrMapper = new EV200_824To823();
        }

        /// <summary>
        /// The check box and then its caption go after the base content, so the caption is the last
        /// child; updateCheckBox scans every child but the last and so never reaches it.
        /// </summary>
        public override StackPanel CreateRightPanelContent()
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
        /// Two holding registers starting at 924, read as an integer; virtual so a derived model
        /// can point the check box at another register.
        /// </summary>
        protected virtual s_registr getImitationReg()
        {
            return new s_registr()
            {
                i_start = 924,
                i_quantity = 2,
                type = e_type_func.READHOLD,
                type_val = e_type_val.INT
            };
        }
        /// <summary>
        /// Takes the current value, sets or clears only bit 0x40 and writes it back: 0x45 with the
        /// box cleared becomes 0x05, and 0x05 with the box ticked becomes 0x45.
        /// </summary>
        private void box_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            bool val = (bool)(sender as CheckBox).IsChecked;
            s_registr sReg = getImitationReg();
            int curVal = (int)getDefaultRegisterValue(sReg);
            // The clearing mask 65535 ^ 0x40 is 0xFFBF, which also drops any bits above the low
            // 16.
            curVal = val ? curVal | 0x40 : curVal & (65535 ^ 0x40);
            setValueForSingleRegister(new s_registr[] { sReg }, curVal);
        }
        /// <summary>
        /// Copies the base set into an array one longer and puts the imitation register last, so it
        /// travels with whatever registers the sheet already uses.
        /// </summary>
        public override s_registr[] GetRegistersOfChildrensForSheetId(int id)
        {
            s_registr[] mainSetRegs = base.GetRegistersOfChildrensForSheetId(id);
            s_registr sReg = getImitationReg();
            s_registr[] resSetRegs = new s_registr[mainSetRegs.Length + 1];
            mainSetRegs.CopyTo(resSetRegs, 0);
            resSetRegs[resSetRegs.Length - 1] = sReg;

            return resSetRegs;
        }
        /// <summary>
        /// Does nothing in simulation; otherwise queues a read of the imitation register into
        /// _outparcel, takes its value and tests bit 0x40.
        /// </summary>
        private void updateCheckBox(object sender, EventArgs e)
        {
            if (isSim)
                return;
            s_registr sReg = getImitationReg();
            Card.GenerateReadCommands(new s_registr[] { sReg }, _outparcel);
            int val = (int)getDefaultRegisterValue(sReg);
            bool checkBoxVal = ((val & 0x40) == 0x40);

            // WPF controls may only be changed on their own thread, so the result is posted
            // through the panel's Dispatcher instead of being set here.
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
        }
    }
}
