// Stand-in for the Xceed.Wpf.Toolkit date-and-time picker (the toolkit is not served by any
// registry here). It is a text box whose Value and Text stay in step; only the members that the
// program uses are here.
using System;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class DateTimePicker : TextBox
    {
        public DateTime? Value
        {
            get { DateTime d; return DateTime.TryParse(Text, out d) ? d : (DateTime?)null; }
            set { Text = value.HasValue ? value.Value.ToString() : string.Empty; }
        }
    }
}
