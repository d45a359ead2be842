/*
 * Binds SimpleElement to Modbus registers by passing s_registr.RenderRegisters as the XML register
 * parser, and makes text boxes for input registers read-only.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace Integrator.lowLevel
{
    public class SimpleElementModBus : SimpleElement<s_registr>
    {
        public SimpleElementModBus(XmlNode node, int count = 0)
            : base(node, count, s_registr.RenderRegisters)
        {}

        public SimpleElementModBus()
            : base()
        {}

        public SimpleElementModBus(SimpleElement<s_registr> otherObj)
            : base(otherObj)
        {}

        protected override TextBox createTextBox()
        {
            TextBox result = base.createTextBox();
            // Only the first register is checked, so a mixed list is treated by its first entry.
            var isReadOnly = po_registr != null && po_registr[0].type == e_type_func.READINPUT;
            result.Style = (Style)Application.Current.Resources["MyTextBox"];
            if (isReadOnly)
            {
                result.IsReadOnly = true;
                result.Background = new SolidColorBrush(Color.FromRgb(238, 238, 238));
                result.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            }
            return result;
        }
    }
}
