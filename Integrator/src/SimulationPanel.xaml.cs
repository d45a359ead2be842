/*
 * Shows the playback position of a simulated device and lets the user seek and toggle a recording
 * indicator. prepare must be given a device before UpdateValues runs. UpdateValues is an event
 * handler that posts UI changes through the Dispatcher, because it may be raised off the UI
 * thread. Dragging the slider suppresses automatic position updates, and releasing it raises
 * changeState with the chosen value. The recording buttons swap their enabled states while a
 * one-second timer blinks an ellipse. clearState empties the fields, and addSheetItems fills the
 * sheet list that recSheetActive reads from.
 */
using Spectr;
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Integrator
{
    /// <summary>
    /// Логика взаимодействия для SimulationPanel.xaml
    /// </summary>
    public partial class SimulationPanel : UserControl
    {
        Integrator.lowLevel.SimulatedDevice device;
        Integrator.lowLevel.Sheet[] sheetArr;
        /// <summary>
        /// Combo items are added in the same order as sheetArr, so the selected index maps straight
        /// to a sheet. The result is null with no selection or when the placeholder entry is
        /// selected.
        /// </summary>
        public Integrator.lowLevel.Sheet recSheetActive
        {
            get
            {
                if (v_sheetToRec.SelectedIndex>=0)
                    return sheetArr[v_sheetToRec.SelectedIndex];
                return null;
            }
        }
        Timer timerRec = null;
        bool sliderCapturedByMouse = false;
        public SimulationPanel()
        {
            InitializeComponent();
            Singleton_TextHandler text_handler = Singleton_TextHandler.GetInstance();
            ((XmlDataProvider)this.Resources["Lang"]).Source = new Uri(text_handler.GetFullPath());

           

        }

        public void prepare(Integrator.lowLevel.SimulatedDevice dev)
        {
            device = dev;
            // Slider positions are zero-based record indices, e.g. 100 records give a maximum of
            // 99.
            v_slider.Maximum = device.countofRecs - 1;
        }

        public void UpdateValues(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                tex_current.Text = device.curRec.ToString();
                // Shows days, then hours, minutes and seconds, e.g. 1.02:03:04.
                text_time.Text = device.curState.time.ToString(@"d\.hh\:mm\:ss");
                tex_ammount.Text = device.countofRecs.ToString();
                // Skipped while the user drags, so incoming positions don't move the thumb under
                // the mouse.
                if (!sliderCapturedByMouse)
                    v_slider.Value = device.curRec;
            }));

        }

        public event changeState changeState;

        public void but_Rec_Click()
        {
            but_Rec.IsEnabled = false;

            // System.Timers.Timer raises Elapsed on a pool thread, hence the Dispatcher call in
            // its handler. Setting Enabled starts it at once.
            timerRec = new System.Timers.Timer(1000);
            timerRec.Enabled = true;
            but_ClearRec.IsEnabled = true;
            but_StopRec.IsEnabled = true;
            timerRec.Elapsed += TimerRec_Elapsed;

        }

        private void TimerRec_Elapsed(object sender, ElapsedEventArgs e)
        {
            elipse.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (elipse.Visibility == Visibility.Hidden)
                    elipse.Visibility = Visibility.Visible;
                else
                    elipse.Visibility = Visibility.Hidden;
            }));
        }

        private void but_StopRec_Click(object sender, RoutedEventArgs e)
        {
            but_StopRec.IsEnabled = false;
            but_ClearRec.IsEnabled = false;
            but_Rec.IsEnabled = true;
            // Detaching the handler ends the blinking; the ellipse keeps whichever visibility it
            // had last.
            timerRec.Elapsed -= TimerRec_Elapsed;
            clearState();

        }



        private void v_slider_GotMouseCapture(object sender, MouseEventArgs e)
        {
            sliderCapturedByMouse = true;
        }
        private void v_slider_LostMouseCapture(object sender, MouseEventArgs e)
        {

            // The seek request is raised only on release, with the slider's double value, before
            // automatic updates resume.
            changeState?.Invoke(sender, v_slider.Value);
            sliderCapturedByMouse = false;
        }
        /// <summary>
        /// For empty fields in ui
        /// </summary>
        public void clearState()
        {
            device = null;
            v_slider.Value = 0;
            tex_ammount.Text = "";
            tex_current.Text = "";
            text_time.Text = "";
            timerRec = null;
            // Re-enables the sheet list, which addSheetItems disables when it has no sheets.
            v_sheetToRec.IsEnabled = true;
        }

        public void addSheetItems(Integrator.lowLevel.Sheet[] sheets)
        {
            if ((sheets != null)&&(sheets.Length!=0))
            {
                sheetArr = sheets;
                foreach (Integrator.lowLevel.Sheet sheet in sheetArr)
                {
                    System.Windows.Controls.ComboBoxItem item = new System.Windows.Controls.ComboBoxItem();
                    item.Content = sheet.ps_caption;
                    v_sheetToRec.Items.Add(item);
                }
                v_sheetToRec.SelectedIndex = 0;
                return;
        }
            // With no sheets, a one-element array holding null keeps index 0 valid, so
            // recSheetActive returns null while the disabled list shows the localized
            // current-sheet caption.
            sheetArr = new Integrator.lowLevel.Sheet[1];
            sheetArr[0] = null;
            System.Windows.Controls.ComboBoxItem itemNull = new System.Windows.Controls.ComboBoxItem();

            Singleton_TextHandler txt = Singleton_TextHandler.GetInstance();
            itemNull.Content = txt.GetText("currentSheet");
            
            v_sheetToRec.Items.Add(itemNull);
            v_sheetToRec.SelectedItem = itemNull;
            v_sheetToRec.IsEnabled = false;

        }
    }

}
