/*
 * Shows a window whose caption text and content element come from the caller, with its language
 * resource file set from the text handler; the close button only closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;



namespace Integrator.HighLevel
{
    public partial class InformationWnd : Window
    {
        public InformationWnd(string textInfo, UIElement content, InformationWndType type)
        {
            InitializeComponent();
            
            // The Lang provider reads its XML from the full path the shared text handler returns.
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
            ((XmlDataProvider)this.Resources["Lang"]).Source = new Uri(textHandler.GetFullPath());

            this.v_caption.Text = textInfo;
            this.v_content.Content = content;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
