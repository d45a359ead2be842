/*
 * A button element placed at row _row and column col that writes a fixed 1 to its register through
 * setValueHandler on each click. Spans are applied only when set to a non-zero value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Integrator.lowLevel
{
    class MyButton<T>
        : SimpleElement<T>
        where T : class, IDataIndexator
    {

        public MyButton(XmlNode node, int count = 0, Func<XmlNode, T[]> iDataIndexerRender = null)
            : base(node, count, iDataIndexerRender)
        {
            this.view = node.Name;
        }

        public override void updateVisualComponent()
        {}

        public override Control createVisualComponent()
        {
            Button result = new Button
            {
                Content = this.ps_caption,
                Style = (Style)Application.Current.Resources["DeviceButton"]
            };
            result.Click += ButtonElementClick;
            result.Margin = new Thickness(1, 5, 1,0);
            visualComponent = result;
            if (pi_colspan != 0)
            {
                Grid.SetColumnSpan(result, pi_colspan);
            }
            if (pi_rowspan != 0)
            {
                Grid.SetRowSpan(result, pi_rowspan);
            }
            Grid.SetRow(result, _row);
            Grid.SetColumn(result, col);
            return result;
        }

        public void ButtonElementClick(object sender, RoutedEventArgs e)
        {
            // The value is always 1, so the button acts as a trigger rather than an input.
            this.setValueHandler(po_registr, 1);
        }
        /// <summary>
        /// Returns null, so no separate caption label is made for the button.
        /// </summary>
        public override Label CreateLabel()
        {
            return null;
        }
    }
}
