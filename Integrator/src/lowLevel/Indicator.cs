/*
 * Shows one register value as a round lamp. createVisualComponent must run first: it builds a
 * Label around a 30x30 ellipse in column 1 of the element's row and stores it in visualComponent.
 * updateVisualComponent then asks updateHandler for the value of po_registr and recolours that
 * ellipse.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace Integrator.lowLevel
{
    class Indicator<T>
        : SimpleElement<T>
        where T : class, IDataIndexator
    {
        public Indicator(XmlNode node, int count, Func<XmlNode, T[]> iDataIndexerRender = null)
            : base(node, count, iDataIndexerRender)
        {
        }

        /// <summary>
        /// A Boolean is used as is, an Int32 counts as on when non-zero, and any other result,
        /// including null, shows as off.
        /// </summary>
        public override void updateVisualComponent()
        {
            Boolean value;
            Object response = this.updateHandler(po_registr);
            if (response is Boolean)
            {
                value = (Boolean)response;
            }
            else if (response is Int32)
            {
                value = (Int32)response == 0 ? false : true;
            }
            else
            {
                value = false;
            }
            ((visualComponent as Label).Content as Ellipse).Fill = value == false ?
                (Brush)Application.Current.FindResource("IndicatorGrey")
                : (Brush)Application.Current.FindResource("ReceiveRed");
        }

        public override Control createVisualComponent()
        {
            Label result = new Label
            {
                Style = (Style)Application.Current.Resources["DeviceLabel"],
                FontWeight = FontWeights.Bold
            };
            Ellipse indicator = new Ellipse();
            // Dark grey is only the look until the first update.
            indicator.Fill = Brushes.DarkGray;
            indicator.Width = 30;
            indicator.Height = 30;
            result.Content = indicator;

            Grid.SetRow(result, _row);
            Grid.SetColumn(result, 1);
            visualComponent = result;
            if (pi_colspan > 1)
            {
                Grid.SetColumnSpan(result, pi_colspan);
            }
            return result;
        }
    }
}
