/*
 * Overrides password entry and setup for the EV200_V10-based card and draws its diagnostic
 * indicators. Password values are rearranged byte-wise before being written to one register. The
 * indicators form a grid of four per row, and each button opens a window with text keyed by its
 * position.
 */
using System;
using System.Text;
using System.Windows.Controls;
using System.Windows.Shapes;
using Integrator.HighLevel;
using Integrator.lowLevel;

namespace Integrator.lowLevel
{
    class EV205_v11 : EV200_V10
    {
        public override void EnterPasswd(IDataIndexator[] regs, object val)
        {
            // Pending high-priority commands are dropped before the password is sent.
            _outparcel.ClearHighPriorityQueue();
            // The int's bytes b0 b1 b2 b3 are reordered to b2 b3 b1 b0, e.g. 0x04030201 is written
            // as 0x01020403.
            byte[] b = BitConverter.GetBytes((int)val);
            byte[] b1 = new byte[2];
            b1[0] = b[0];
            b1[1] = b[1];
            b[0] = b[2];
            b[1] = b[3];
            b[3] = b1[0];
            b[2] = b1[1];
            setValueForSingleRegister(regs as s_registr[], BitConverter.ToUInt32(b, 0));
            Singleton_Logs logs = Singleton_Logs.GetInstance();
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            logs.AddAlarmEvent(text.GetText("passwdSent"));
            // After sending, initial data is requested again and a handler is added that refreshes
            // the right panel on update.
            this.InquireInitData();
            this.AddHandlerUpdate(new EventHandler((o, e) =>
            {
                this.UpdateRightPanelContent();
            }));
        }

        public override void SetPassword(IDataIndexator[] regs, object val)
        {
            // A null register array does nothing; the passwords typed in elements 10 and 164 must
            // match, and the one from 164 must have at most four characters.
            if (regs != null)
            {
                Passwd<s_registr> passwd1 = (Passwd<s_registr>)getElementById(10);
                Passwd<s_registr> passwd2 = (Passwd<s_registr>)getElementById(164);
                string pass1 = (passwd1.visualComponent as PasswordBox).Password;
                string pass2 = (passwd2.visualComponent as PasswordBox).Password;
                if (pass2.Length > 4)
                {
                    Singleton_Logs.GetInstance().AddAlarmEvent("Пароль должен быть меньше пяти символов");
                    return;
                }
                if (pass1 == pass2)
                {
                    byte[] b = new byte[4];

                    // ASCII bytes fill a zero-padded 4-byte buffer whose halves are then swapped,
                    // e.g. "1234" gives bytes 33 34 31 32 hex, written as 0x32313433.
                    Encoding.ASCII.GetBytes(pass2.ToString(), 0, pass2.ToString().Length, b, 0);
                    byte[] b1 = new byte[2];
                    b1[0] = b[0];
                    b1[1] = b[1];
                    b[0] = b[2];
                    b[1] = b[3];
                    b[2] = b1[0];
                    b[3] = b1[1];
                    setValueForSingleRegister(regs as s_registr[], BitConverter.ToUInt32(b, 0));
                }
                else
                {
                    Singleton_Logs.GetInstance().AddAlarmEvent("Значния паролей не совпадают");
                }
            }
        }

        protected override void addDiogniseIndicatorsInRightPanel()
        {
            Grid in_grid = new Grid() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            for (int i = 0; i < diogniseRegValue.Length; ++i)
            {
                // A new row starts at every fourth indicator, and each button goes to column i % 4
                // of the newest row, e.g. indicator 5 lands in row 1, column 1.
                if (i % 4 == 0)
                {
                    in_grid.RowDefinitions.Add(new RowDefinition());
                }
                if (i <= 4)
                {
                    in_grid.ColumnDefinitions.Add(new ColumnDefinition());
                }
                // Buttons are borderless and transparent, showing only a 10-pixel grey lamp with a
                // 20-pixel minimum click area.
                Button b = new Button() { Background = null, BorderBrush = null, BorderThickness = new System.Windows.Thickness(0), MinWidth = 20, MinHeight = 20 };
                b.Click += diogBut_Click;
                Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                // The tooltip text key ends with the indicator index, e.g.
                // diogniseToolTipEV200_110 for the first.
                b.ToolTip = text.GetText("diogniseToolTipEV200_11" + (i).ToString());
                Ellipse lamp = new Ellipse() { Fill = App.Current.FindResource("IndicatorGrey") as System.Windows.Media.Brush, Width = 10, Height = 10 };
                b.Content = lamp;
                int column = i % 4;
                Grid.SetColumn(b, column);
                Grid.SetRow(b, in_grid.RowDefinitions.Count - 1);
                in_grid.Children.Add(b);
            }
            RightPanel.Children.Add(in_grid);
        }

        private void diogBut_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Grid parent = (sender as Button).Parent as Grid;
            // The grid holds only these buttons, in creation order, so the child index found here
            // equals the indicator index used for the text keys.
            for (int i = 0; i < parent.Children.Count; ++i)
            {
                if (sender.Equals(parent.Children[i]))
                {
                    Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                    TextBlock tb = new TextBlock()
                    {
                        TextWrapping = System.Windows.TextWrapping.WrapWithOverflow,
                        Text = text.GetText("diogniseTipContentEV200_11" + (i).ToString()),
                        Background = System.Windows.Media.Brushes.White,
                        Margin = new System.Windows.Thickness(10),
                        Padding = new System.Windows.Thickness(5)
                    };
                    string title = text.GetText("diogniseToolTipEV200_11" + (i).ToString());
                    InformationWnd infoWnd = new InformationWnd(title, tb, InformationWndType.INFO)
                    {
                        Title = title,
                        Owner = App.Current.MainWindow,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
                    };
                    infoWnd.Show();
                }
            }
        }
    }
}
