/*
 * A caption-only element that shows ps_caption as bold text and never changes afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Integrator.lowLevel
{
    class Label<T>
        : SimpleElement<T>
        where T : class, IDataIndexator
    {
        public override void updateVisualComponent()
        {}

        public Label(XmlNode node, int count, Func<XmlNode, T[]> iDataIndexerRender = null)
            : base(node, count, iDataIndexerRender)
        {
            this.view = node.Name;
        }

        /// <summary>
        /// Returns null instead of a separate caption label, since this element is the caption
        /// itself.
        /// </summary>
        public override System.Windows.Controls.Label CreateLabel()
        {
            return null;
        }

        public override Control createVisualComponent()
        {
            System.Windows.Controls.Label label = new System.Windows.Controls.Label
            {
                Content = this.ps_caption,
                Style = (Style)Application.Current.Resources["DeviceLabel"],
                FontWeight = FontWeights.Bold
            };
            Grid.SetRow(label, _row);
            Grid.SetColumn(label, 0);
            // Without an explicit span the caption spans both columns starting at column 0.
            if (pi_colspan > 1)
            {
                Grid.SetColumnSpan(label, pi_colspan);
            }
            else
            {
                Grid.SetColumnSpan(label, 2);
            }
            return label;
        }
    }
}
