/*
 * Tree-view entry for one simulated device, with a header made of a checkbox and a label showing
 * the device's path. The checkbox is bound to isActive on the item itself. Ticking or clearing it
 * therefore goes through the isActive setter, which raises checkBoxClick so the owning window can
 * react.
 */
using Integrator.lowLevel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

// для дерева моделируемых устройств 
namespace Integrator.HighLevel
{
    public class MyTreeItem : TreeViewItem
    {
        private SimulatedDevice _dev;
        private bool _isActive;
        public EventHandler checkBoxClick;

        public SimulatedDevice dev { get { return this._dev; } }

        public bool isActive
        {
            get { return this._isActive; }
            set
            {
                // Every assignment raises checkBoxClick, even when the value has not changed.
                this._isActive = value;
                this.checkBoxClick?.Invoke(this, new EventArgs());
            }
        }
        private int _ind = -1; 


        public MyTreeItem(int ind, SimulatedDevice i_dev)
        {
            this._ind = ind;
            this._dev = i_dev;

            StackPanel pannel = new StackPanel() { Orientation = Orientation.Horizontal };

            CheckBox check = new CheckBox();

            // IsChecked binds two-way by default, and that is how a click reaches the isActive
            // setter.
            Binding b = new Binding("isActive") { Source = this };

            check.SetBinding(CheckBox.IsCheckedProperty, b);
            check.VerticalAlignment = VerticalAlignment.Center;
            pannel.Children.Add(check);

            this.Header = pannel;

            Label label = new Label() { Content = _dev.path, Style = (Style)Application.Current.Resources["MyLabels"] };
            pannel.Children.Add(label);

        }

    }
}
