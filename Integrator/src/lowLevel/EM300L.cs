/*
 * Reads an access level, a serial number and a five-bit diagnostic status from the card's
 * registers and shows them in the right-hand panel, with one indicator button per status bit. The
 * constructor maps numeric keys to read and set methods, including hex-string values and a running
 * min/max spread for two values that only gives results after the set handler for key 67 resets
 * it. In live mode InitCard queues reads of the access and serial registers and installs
 * initReceive. initReceive fills the panel once and then hands every later update to
 * updateRightPanel. Grid child order equals bit order, and both updateRightPanel and the click
 * handler depend on that.
 */
using System;
using System.Xml;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Threading;

using Integrator.HighLevel;

namespace Integrator.lowLevel
{
    public class EM300L : Card
    {
        /// <summary>
        /// One flag per diagnostic bit 0 to 4, filled by updateRightPanel. Its length also sets how
        /// many indicator buttons are built.
        /// </summary>
        protected bool[] diogniseRegValue = new bool[5];

        /// <summary>
        /// Each descriptor spans two registers read as one UINT32, starting at register 2, 8 and 0
        /// respectively.
        /// </summary>
        protected s_registr passWdREg = new s_registr { i_start = 2, type = e_type_func.READINPUT, type_val = e_type_val.UINT32, i_quantity = 2 };
        protected s_registr numberReg = new s_registr { i_start = 8, type = e_type_func.READHOLD, type_val = e_type_val.UINT32, i_quantity = 2 };
        protected s_registr diagStartReg = new s_registr { i_start = 0, type = e_type_func.READINPUT, type_val = e_type_val.UINT32, i_quantity = 2 };
        // регистры для расчета нессиметрии
        private bool isCalcNonSymetric = false;
        /// <summary>
        /// The maxima start at 0, so only a positive sample can raise them. The minima start at
        /// double.MaxValue, so the first sample always becomes the minimum.
        /// </summary>
        private double fmax1 = 0;
        private double fmax2 = 0;
        private double fmin1 = double.MaxValue;
        private double fmin2 = double.MaxValue;
        
        /// <summary>
        /// The integer keys select which method answers a read (UpdateHandler) or a write
        /// (SetHandler) for a given parameter. Keys 4 and 64 share one reader, and so do keys 16
        /// and 17.
        /// </summary>
        public EM300L() : base()
        {
            UpdateHandler.Add(4, this.GetSummator);
            UpdateHandler.Add(64, this.GetSummator);
            
            UpdateHandler.Add(16, GetStringValue);
            UpdateHandler.Add(17, GetStringValue);

            UpdateHandler.Add(63, GetDate);
            SetHandler.Add(63, SetDate);
            UpdateHandler.Add(62, getTime);
            SetHandler.Add(62, setTime);

            SetHandler.Add(67, StartCalcNonSym);
            UpdateHandler.Add(65, CalcNonSym1);
            UpdateHandler.Add(66, CalcNonSym2);
        }

        /// <summary>
        /// Returns the spread between the largest and smallest value seen since StartCalcNonSym, as
        /// a percentage of the largest. For example, 220 then 210 gives (220 - 210) / 220 * 100 ≈
        /// 4.55, and the first sample alone gives 0.
        /// </summary>
        private object CalcNonSym1(s_registr[] regs)
        {

            if(isCalcNonSymetric)
            {
                double value = (double)getDefaultRegisterValue(regs);
                if(value > fmax1)
                {
                    fmax1 = value;
                }
                if(value < fmin1)
                {
                    fmin1 = value;
                }
                // Avoids dividing by zero when no positive value has been seen yet. Like the
                // not-started case, it reports -1.
                if(fmax1 == 0)
                    return -1;

                return (fmax1 - fmin1) / fmax1 * 100;
            }
            return -1;
        }

        /// <summary>
        /// Same calculation as CalcNonSym1, but it keeps its own extremes in fmax2 and fmin2, so
        /// the two values never affect each other.
        /// </summary>
        private object CalcNonSym2(s_registr[] regs)
        {

            if (isCalcNonSymetric)
            {
                double value = (double)getDefaultRegisterValue(regs);
                if (value > fmax2)
                {
                    fmax2 = value;
                }
                if (value < fmin2)
                {
                    fmin2 = value;
                }
                if (fmax2 == 0)
                    return -1;

                return (fmax2 - fmin2) / fmax2 * 100;
            }
            return -1;
        }

        /// <summary>
        /// The written value is ignored; any write starts the calculation and clears both pairs of
        /// extremes. Without this call, both calculators keep returning -1.
        /// </summary>
        private void StartCalcNonSym(s_registr[] regs, object value)
        {
            isCalcNonSymetric = true;

            fmax1 = 0;
            fmax2 = 0;
            fmin1 = double.MaxValue;
            fmin2 = double.MaxValue;
        }

        /// <summary>
        /// After the base commands, queues reads of the diagnostic and access registers, so
        /// updateRightPanel has fresh values for them.
        /// </summary>
        public override void GenerateComandsForSheet(object sender, RoutedEventArgs e)
        {
            base.GenerateComandsForSheet(sender, e);

            // Генерация команды для чтения регистров
            Card.GenerateReadCommands(new s_registr[] { diagStartReg, passWdREg }, this._outparcel);
        }
        
        /// <summary>
        /// Formats the register value as uppercase hex, for example 255 becomes "FF".
        /// </summary>
        public object GetStringValue(s_registr[] regs)
        {
            int regValue = (int) this.getDefaultRegisterValue(regs);
            return regValue.ToString("X");
        }
        
        /// <summary>
        /// Parses a hex string such as "FF" into 255 before writing it. A non-string value throws
        /// InvalidCastException, and non-hex text throws FormatException.
        /// </summary>
        public void SetStringValue(s_registr[] regs, object value)
        {
            int int32_16 = Int32.Parse((string)value, System.Globalization.NumberStyles.HexNumber);
            this.setValueForSingleRegister(regs, int32_16);
        }

        public override StackPanel CreateRightPanelContent()
        {            
            // Пароль
            Label labelPasswd = new Label
            {
                FontSize = 18,
                Name = "passwd"
            };
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            // The "passwd" and "Number" names are how updateRightPanel finds these labels again.
            // The number label starts without a value until the first update.
            labelPasswd.Content = text.GetText("Password") + this.GetAccessLevel().ToString();
            labelPasswd.HorizontalAlignment = HorizontalAlignment.Center;
            this.RightPanel.Children.Add(labelPasswd);

            Label labelNumber = new Label
            {
                FontSize = 18,
                Name = "Number"
            };

            labelNumber.Content = text.GetText("Number");
            labelNumber.HorizontalAlignment = HorizontalAlignment.Center;
            this.RightPanel.Children.Add(labelNumber);


            addDiogniseIndicatorsInRightPanel();
            return RightPanel;
        }

        /// <summary>
        /// Builds the indicator grid, four buttons per row, each holding a grey dot that
        /// updateRightPanel later recolors.
        /// </summary>
        protected virtual void addDiogniseIndicatorsInRightPanel()
        {
            Grid diogniseGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Center };

            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                // A new row starts at i = 0 and i = 4, so the five indicators fill row 0 columns
                // 0–3, and then row 1 column 0.
                if (i % 4 == 0)
                {
                    diogniseGrid.RowDefinitions.Add(new RowDefinition());
                }
                // Adds a column for every i from 0 to 4, giving five column definitions. Placement
                // uses only i % 4, columns 0 to 3.
                if (i <= 4)
                {
                    diogniseGrid.ColumnDefinitions.Add(new ColumnDefinition());
                }
                Button tmpButton = new Button
                {
                    Background = null,
                    BorderBrush = null,
                    BorderThickness = new Thickness(0),
                    MinWidth = 20,
                    MinHeight = 20
                };
                tmpButton.Click += diogBut_Click;
                Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                // Tooltip text is looked up by bit index, so the key suffix must match the bit
                // that the button shows.
                tmpButton.ToolTip = text.GetText("diogniseToolTipEM300L" + i);

                var tmpEllipse = new System.Windows.Shapes.Ellipse { Fill = (Brush)Application.Current.FindResource("IndicatorGrey") };
                tmpEllipse.Width = 10;
                tmpEllipse.Height = 10;
                tmpButton.Content = tmpEllipse;

                int columnNum = i % 4;
                Grid.SetColumn(tmpButton, columnNum);
                Grid.SetRow(tmpButton, diogniseGrid.RowDefinitions.Count - 1);
                // Buttons are added in bit order, so a button's child index is its bit number.
                diogniseGrid.Children.Add(tmpButton);
            }

            RightPanel.Children.Add(diogniseGrid);
        }

        /// <summary>
        /// Finds the clicked button's index among the grid's children and uses that bit number to
        /// pick the help text and header. The window opens with Show, so it does not block the main
        /// window.
        /// </summary>
        protected virtual void diogBut_Click(object sender, RoutedEventArgs e)
        {
            Grid parent = (sender as Button).Parent as Grid;
            for (int i = 0; i < parent.Children.Count; i++)
            {
                if (!sender.Equals(parent.Children[i]))
                {
                    continue;
                }
                Singleton_TextHandler text = Singleton_TextHandler.GetInstance();

                TextBlock tmpInfoText = new TextBlock
                {
                    TextWrapping = TextWrapping.WrapWithOverflow,
                    Text = text.GetText("diogniseTipContentEM300L" + i),
                    Background = Brushes.White,
                    Margin = new Thickness(10),
                    Padding = new Thickness(5)
                };
                string header = text.GetText("diogniseToolTipEM300L" + i);
                InformationWnd informationWnd = new InformationWnd(header, tmpInfoText, InformationWndType.INFO)
                {
                    Title = header,
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                informationWnd.Show();
            }
        }

        /// <summary>
        /// Simulated cards skip the register reads and the handler set-up, and sending is not
        /// enabled here for them.
        /// </summary>
        public override void InitCard(XmlNode deviceXml)
        {
            base.InitCard(deviceXml);

            if (isSim == false)
            {
                Singleton_COMport port = Singleton_COMport.GetInstance();

                // чтение пароля и номера
                Card.GenerateReadCommands(new s_registr[]{passWdREg, numberReg}, this._outparcel);

                // устанавливаем обработчики, которые уберем в handler
                this.AddHandlerUpdate(initReceive);

                // можно пересылать
                this.enabledSending = true;
            }
        }

        /// <summary>
        /// Runs once: it stores the access level and serial number, and then replaces itself with
        /// updateRightPanel. This way the one-time start-up work and RaiseLetsPlayEvent do not
        /// repeat on later updates.
        /// </summary>
        private void initReceive(Object sender, EventArgs e)
        {
            // The value is unboxed as uint first, then converted to int.
            access = (int)(uint)this.getDefaultRegisterValue(passWdREg);
            serialNumber = (int)(uint)this.getDefaultRegisterValue(numberReg);
            this.UpdateRightPanelContent();
            AddHandlerUpdate(updateRightPanel);
            DeleteHandlerUpdate(initReceive);
            RaiseLetsPlayEvent();
        }

        /// <summary>
        /// Decodes the low five bits of the diagnostic register into flags, rereads the access
        /// level, and then recolors the panel.
        /// </summary>
        public virtual void updateRightPanel(Object sender, System.EventArgs e)
        {
            s_registr diogniseReg = diagStartReg;
            int diogniseRegVal = (int)(uint)this.getDefaultRegisterValue(diogniseReg);
            for (int i = 0; 
                i < diogniseRegValue.Length; 
                i++)
            {
                // Shifts bit i down and masks it. For example, 18 (binary 10010) sets flags 1 and
                // 4.
                int currBitState = (diogniseRegVal >> i) & 0x01;
                diogniseRegValue[i] = currBitState == 1 ? true : false;
            }

            // проверим, не пришел ли новый пароль от счетчика
            s_registr accessReg = passWdREg;
            // Reread on every update, so a changed access level on the meter shows in the label.
            access = (int)(uint)this.getDefaultRegisterValue(accessReg);
            // The controls can only be touched on the UI thread, so the update goes through the
            // panel's dispatcher. The captured access and serialNumber are read when the delegate runs, not
            // when it is queued.
            this.RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                for (int i = 0; i < RightPanel.Children.Count; i++)
                {
                    object currEl = RightPanel.Children[i];

                    // найдем панель пароля
                    if ((RightPanel.Children[i] is Label) && ((RightPanel.Children[i] as Label).Name == "passwd"))
                    {
                        Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                        (currEl as Label).Content = text.GetText("Password") + access;
                        continue;
                    }

                    if ((RightPanel.Children[i].GetType() == typeof(Label)) && ((RightPanel.Children[i] as Label).Name == "Number"))
                    {
                        Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                        (RightPanel.Children[i] as Label).Content = text.GetText("Number") + serialNumber;
                    }

                    // Every Grid child of the panel is treated as an indicator grid.
                    if (RightPanel.Children[i] is Grid)
                    {
                        Grid tmpGrid = RightPanel.Children[i] as Grid;
                        int regCounter = 0;
                        for (int diogniseCounter = 0; diogniseCounter < this.diogniseRegValue.Length; diogniseCounter++)
                        {
                            // Stops early if a grid holds fewer buttons than there are diagnostic
                            // bits.
                            if (regCounter == tmpGrid.Children.Count)
                            {
                                break;
                            }
                            Brush diogniseBrush;
                            // авар бит
                            if (this.diogniseRegValue[diogniseCounter])
                            {
                                diogniseBrush = (Brush)Application.Current.FindResource("ReceiveRed");
                            }
                            else
                            {
                                diogniseBrush = (Brush)Application.Current.FindResource("SendGreen");
                            }
                            ((tmpGrid.Children[regCounter] as Button).Content as System.Windows.Shapes.Ellipse).Fill = diogniseBrush;
                            regCounter += 1;
                        }
                    }
                }
            }));
        }
    }
}
