/*
 * Window whose constructor only loads its layout and ticks the vRange option by default.
 */
using System.Windows;
using System.Windows.Controls;
using Integrator.lowLevel;

namespace Integrator.HighLevel.deviceSpecific
{
    /// <summary>
    /// Логика взаимодействия для ReadArchives.xaml
    /// </summary>
    public partial class ReadArchivesEM261 : Window
    {

        public ReadArchivesEM261()
        {
            InitializeComponent();
            this.vRange.IsChecked = true;
        }
    }
}
