/*
 * A password field: pressing Return parses the typed text as an Int32 and passes it to
 * Card.EnterPasswd with this element's registers. Text that does not parse logs an alarm instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace Integrator.lowLevel
{
    class Passwd<T>
        : SimpleElement<T>
        where T : class, IDataIndexator
    {

        public Passwd(XmlNode node, int count = 0, Func<XmlNode, T[]> iDataIndexerRender = null)
            : base(node, count, iDataIndexerRender)
        {
        }

        public override void updateVisualComponent()
        {}

        public override Control createVisualComponent()
        {
            PasswordBox result = new PasswordBox();
            // The handler is attached to KeyDown, so the password is sent as soon as Return is
            // pressed.
            result.KeyDown += PasswdElementKeyUp;
            visualComponent = result;
            visualComponent = result;
            result.Style = (Style)Application.Current.Resources["PassWd"];
            Grid.SetRow(result, _row);
            Grid.SetColumn(result, col);
            return result;
        }

        public void PasswdElementKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Int32 res;
                // TryParse accepts a leading sign, so "1234" sends 1234 and "-5" sends -5, while
                // "12a" goes to the alarm branch.
                if (Int32.TryParse((sender as PasswordBox).Password, out res))
                {
                    Card card = Card.getInstance();
                    card.EnterPasswd(po_registr, res);
                }
                else
                {
                    Singleton_Logs log = Singleton_Logs.GetInstance();
                    log.AddAlarmEvent("Неверное значение для поля");
                }
            }
        }
    }
}
