/*
 * Extends EM261Light with an access-dependent sheet, a spectrum graph built from one merged
 * register read, and a right-panel block of diagnostic indicators.
 * addDiogniseIndicatorsInRightPanel creates one button per kept diagnostic bit. updateRightPanel
 * later reads the diagnostic register into diogniseRegValue and recolors those buttons in the same
 * order, so both methods must keep the same index filter. Changes to panel controls are queued on
 * RightPanel's dispatcher.
 */
using System;
using System.Linq;
using Integrator.Interface;
using System.Xml;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Spectr.Graph;

namespace Integrator.lowLevel
{
    public class EM263 : EM261Light
    {
        public EM263()
        {
            imitationCheckTemplate = "testimitation_EM263.em3r";
        }
        public override void InitCard(XmlNode devXml)
        {
            base.InitCard(devXml);
            AddHandlerUpdate(new EventHandler(
                delegate(object o, EventArgs e)
                {
                    // Re-evaluated on every update: sheet 504 is shown only at access level 3 or
                    // higher and is hidden again if the level drops.
                    if (GetAccessLevel() >= 3)
                    {
                        ((Sheet)getElementById(504)).isHidden = false;
                    }
                    else
                    {
                        ((Sheet)getElementById(504)).isHidden = true;
                    }
                }));	
            // AdditInitRecieved runs on the next update and then removes itself.
            AddHandlerUpdate(new EventHandler(AdditInitRecieved));
        }
        /// <summary>
        /// Fmax comes from input register 106; getDefaultRegisterValue must return a boxed double
        /// there, or the cast throws.
        /// </summary>
        protected override Point[] getGraph(s_registr[] regs)
        {
            object Fmax = getDefaultRegisterValue(findRegister(106, e_type_func.READINPUT));
            return getGraph(regs, (double)Fmax);
        }
        /// <summary>
        /// Merges regs into one request that starts at regs[0] and covers the sum of all
        /// quantities, so the registers must follow one another. If fewer than N values come back,
        /// a single origin point is returned. Point i sits at i * Fmax / N: for example, Fmax 1000
        /// with N 500 gives a step of 2 and a last point at 998.
        /// </summary>
        protected override Point[] getGraph(s_registr[] regs, double Fmax)
        {
            s_registr buff = regs[0].Copy();
            buff.i_quantity = 0;
            foreach (var item in regs)
            {
                buff.i_quantity += item.i_quantity;
            }
            int[] val = _answer.getSpectr(new s_registr[] { buff });
            int N = buff.i_quantity;
            if (val.Length < N)
                return new Point[] { new Point(0, 0) };
            double freqStep = Fmax / N;
            Point[] points = new Point[N];
            for (int i = 0; i < N; i++)
            {
                points[i] = new Point(freqStep * i, val[i]);
            }
            return points;
        }
        /// <summary>
        /// Reads the 32-bit diagnostic word at diagReg into diogniseRegValue, bit i to entry i. The
        /// shift binds tighter than &amp;, so each test is (val &gt;&gt; i) &amp; 1. It also reads
        /// the access value from passStartReg and then queues the UI changes.
        /// </summary>
        public override void updateRightPanel(object sender, EventArgs e)
        {
            s_registr reg = new s_registr();
            reg.i_start = diagReg;
            reg.type = e_type_func.READINPUT;
            reg.type_val = e_type_val.UINT32;
            reg.i_quantity = 2;

            uint val = (uint)getDefaultRegisterValue(reg);
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                uint Bit = val >> i & 0x01;
                diogniseRegValue[i] = Bit == 1 ? true : false;
            }

            reg.i_start = passStartReg;
            access = (int)getDefaultRegisterValue(findRegister(passStartReg, e_type_func.READINPUT));
            // The queued action runs later, so it uses access, number and diogniseRegValue as they
            // are when it runs.
            RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                () =>
                {
                    for (int i = 0; i < RightPanel.Children.Count; i++)
                    {
                        var buf = RightPanel.Children[i];
                        // Labels are matched by Name: "passwd" shows the access value and "Number"
                        // shows this card's number, each after a localized prefix.
                        if (RightPanel.Children[i] is Label && ((Label)RightPanel.Children[i]).Name == "passwd")
                        {
                            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                            ((Label)buf).Content = text.GetText("Password") + access.ToString();
                            continue;
                        }
                        if (RightPanel.Children[i].GetType() == typeof(System.Windows.Controls.Label) && ((Label)RightPanel.Children[i]).Name == "Number")
                        {
                            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                            ((Label)RightPanel.Children[i]).Content = text.GetText("Number") + this.number.ToString();
                            continue;
                        }
                        if (RightPanel.Children[i] is Grid)
                        {
                            Grid indGrid = (Grid)RightPanel.Children[i];
                            // k walks all bits while j counts only kept ones, so the j-th button
                            // matches the j-th kept bit. The filter keeps 0, 1, 3, 5, 7, 9 to 14,
                            // 17, 19, 20, 23, 24, 28, 29 and 30, and must match
                            // addDiogniseIndicatorsInRightPanel. A set bit paints red and a clear
                            // bit green.
                            for (int k = 0, j = 0; k < diogniseRegValue.Length; k++)
                            {
                                if (k != 15 && k != 18 && k != 2 && k != 6 && k != 4 && k != 8 && k != 16 && k != 22 && k != 21 && (k == 28 || k == 29 || k == 30 || k < 25))
                                {
                                    // Stops when there are more kept bits than buttons, so a
                                    // smaller grid is never indexed past its children.
                                    if (j == indGrid.Children.Count)
                                        break;
                                    Brush brush;
                                    if (diogniseRegValue[k])
                                        brush = ((Brush)Application.Current.FindResource("ReceiveRed"));
                                    else
                                        brush = ((Brush)Application.Current.FindResource("SendGreen"));
                                    ((Ellipse)((Button)indGrid.Children[j]).Content).Fill = brush;
                                    j++;
                                }
                            }
                            continue;
                        }
                        
                    }
                }));
         }
        /// <summary>
        /// Buttons are tagged with their bit index and wired to diogBut_Click; their ellipses stay
        /// grey until updateRightPanel colors them.
        /// </summary>
        protected override void addDiogniseIndicatorsInRightPanel()
        {
            Grid grid = new Grid();
            grid.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            for (int i = 0; i < diogniseRegValue.Length; i++)
            {
                // A new row starts at every index divisible by 4, even a skipped one, and the four
                // columns that i%4 needs come from indices 0..3, kept or not.
                if (i % 4 == 0)
                    grid.RowDefinitions.Add(new RowDefinition());
                if (i < 4)
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                if (i != 15 && i != 18 && i != 2 && i != 6 && i != 4 && i != 8 && i != 16 && i != 22 && i != 21 && (i == 28 || i == 29 || i == 30 || i < 25))
                {
                    Button but = new Button();
                    but.Background = null;
                    but.BorderBrush = null;
                    but.BorderThickness = new Thickness(0);
                    but.MinWidth = 20;
                    but.MinHeight = 20;
                    but.Tag = i;
                    but.Click += new RoutedEventHandler(diogBut_Click);
                    Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                    // The tooltip key falls back from the EM263_1_ key to the EM261_22 key, then
                    // the EM261_205 key, then the EM261 key, which is used without a CheckName
                    // test.
                    if(text.CheckName("diogniseToolTipEM263_1_"+i.ToString()))
                        but.ToolTip = text.GetText("diogniseToolTipEM263_1_" + i.ToString());
                        else
                            if(text.CheckName("diogniseToolTipEM261_22"+i.ToString()))
                                but.ToolTip = text.GetText("diogniseToolTipEM261_22" + i.ToString());
                                else
                                        if(text.CheckName("diogniseToolTipEM261_205"+i.ToString()))
                                            but.ToolTip = text.GetText("diogniseToolTipEM261_205" + i.ToString());
                                            else
                                                but.ToolTip = text.GetText("diogniseToolTipEM261" + i.ToString());
                    Ellipse elps = new Ellipse();
                    elps.Fill = ((Brush)Application.Current.FindResource("IndicatorGrey"));
                    elps.Width = 10;
                    elps.Height = 10;
                    but.Content = elps;
                    // Example: i = 9 lands in column 1 of the third row, since rows were added at
                    // i = 0, 4 and 8.
                    int j = i % 4;
                    Grid.SetColumn(but, j);
                    Grid.SetRow(but, grid.RowDefinitions.Count - 1);
                    grid.Children.Add(but);
                }
            }
            RightPanel.Children.Add(grid);
        }
    }
}
