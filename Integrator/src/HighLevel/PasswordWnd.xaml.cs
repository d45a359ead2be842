/*
 * Code-behind for the password window; the constructor only loads the window's markup through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Логика взаимодействия для PasswordWnd.xaml
    /// </summary>
    public partial class PasswordWnd : Window
    {
        public PasswordWnd()
        {
            InitializeComponent();
        }
    }
}
