/*
 * Floating tip window; callers fill it with any elements through AddElement, and ShowTip makes it
 * visible. The OK button hides it and raises Dispose. It stays half transparent except while the
 * mouse is over it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Описание
    /// Модель с данными
    /// Действие
    /// </summary>
    public partial class TipInformation : Window
    {
        public event EventHandler Dispose;

        public TipInformation()
        {
            InitializeComponent();
        }

        public void AddElement(UIElement el)
        {
            this.v_contentPanel.Children.Add(el);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The window is hidden rather than closed, so ShowTip can show it again.
            this.Visibility = Visibility.Hidden;
            this.Dispose?.Invoke(this, new EventArgs());
        }

        public void ShowTip()
        {

            this.Visibility = Visibility.Visible;
        }

        private void UserControl_MouseEnter_1(object sender, MouseEventArgs e)
        {
            this.Opacity = 1;
        }

        private void UserControl_MouseLeave_1(object sender, MouseEventArgs e)
        {
            this.Opacity = 0.50;
        }
    }
}
