/*
 * Code-behind for the second EM261 test imitation window; the constructor only loads its markup
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Логика взаимодействия для TestImitation_EM261_scnd.xaml
    /// </summary>
    public partial class TestImitation_EM261_scnd : Window
    {
        public TestImitation_EM261_scnd()
        {
            InitializeComponent();
        }
    }
}
