/*
 * Code-behind for the EM261 test imitation window; the constructor only loads its markup through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Логика взаимодействия для TestImitation_EM261.xaml
    /// </summary>
    public partial class TestImitation_EM261 : Window
    {
        public TestImitation_EM261()
        {
            InitializeComponent();
        }
    }
}
