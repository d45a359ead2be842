/*
 * Shows a register value as a WPF ComboBox whose entries come from the node's "list.items" child,
 * each entry mapping an integer device value to display text. createVisualComponent builds the
 * ComboBox with each entry's key kept in the item's Tag. updateVisualComponent reads the value
 * through updateHandler on the dispatcher, converts it to Int32 and selects the item with a
 * matching Tag. A user's selection goes back through setValueHandler. pd_items rebuilds the
 * entries on the UI thread, and createVisualComponent must run before either updateVisualComponent
 * or the pd_items setter, since both reach the control through it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;

namespace Integrator.lowLevel
{
    class ListElement<T>
       : SimpleElement<T>
       where T : class, IDataIndexator
    {
        /// <summary>
        /// Maps the integer read from the device to the text shown for it; keys must be distinct,
        /// since a repeated key makes ParceListItems fall back to its error entry.
        /// </summary>
        private Dictionary<int, String> items;

        public ListElement(XmlNode node, int count = 0, Func<XmlNode, T[]> iDataIndexerRender = null)
                : base(node, count, iDataIndexerRender)
        {
            // If the node has no "list.items" child, reading its child nodes throws inside
            // ParceListItems' try block, and the list becomes the single error entry.
            items = ParceListItems(node["list.items"]);
        }

        public ListElement(ListElement<T> otherObj)
            : base(otherObj)
        {
            // The copy shares the same dictionary object with otherObj rather than duplicating it.
            this.items = otherObj.items;
        }

        public override object getVisualComponentContent()
        {
            // A device value that is not a listed key is given as the number itself.
            Int32 value = Convert.ToInt32(this.updateHandler(po_registr));
            // With items {0:"Off", 1:"On"}, a value of 1 gives "On" and a value of 2 gives "2".
            return items.ContainsKey(value) ? items[value] : value.ToString();
        }

        public Dictionary<int, string> pd_items
        {
            get { return this.items; }
            set 
            {
                // An empty list is ignored and the current items stay.
                if (value.Count > 0)
                {
                    // Items belong to the control's thread, so the rebuild is queued on its
                    // Dispatcher; until it runs, the getter still returns the old dictionary,
                    // because items is replaced inside the action.
                    this.visualComponent.Dispatcher.BeginInvoke
                    (
                        DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            (visualComponent as ComboBox).SelectionChanged -= ComboBoxElementChange;
                            (visualComponent as ComboBox).Items.Clear();
                            foreach (KeyValuePair<Int32, String> pair in value)
                            {
                                (visualComponent as ComboBox).Items.Add(new ComboBoxItem()
                                {
                                    Tag = pair.Key,
                                    Content = pair.Value
                                });
                            }
                            this.items = value;
                            this.updateHandler(po_registr);
                            (this.visualComponent as ComboBox).SelectionChanged += ComboBoxElementChange;
                        })
                    );
                }
            }
        }

        public override void updateVisualComponent()
        {
            // The work is queued, so this returns before the selection changes and may be called
            // from a thread other than the UI thread.
            this._visualComponent.Dispatcher.BeginInvoke
            (
            DispatcherPriority.Normal,
            (Action)(() =>
            {
                ComboBox component = (ComboBox)this.visualComponent;
                object response = this.updateHandler(po_registr);
                if (response == null)
                {
                    // A null response leaves the current selection as it is.
                    return;
                }
                Int32 value;
                if (response is double)
                {
                    // The cast truncates toward zero, so 2.9 selects the item tagged 2.
                    value = (Int32)Convert.ToDouble(response);
                }
                else if (response is uint)
                {
                    value = (Int32)Convert.ToUInt32(response);
                }
                else if (response is Int32 || response is Byte)
                {
                    value = Convert.ToInt32(response);
                }
                else if (response is bool)
                {
                    // Flags map to 0 for false and 1 for true, matching list keys 0 and 1.
                    value = (bool)response ? 1 : 0;
                }
                else if (response is Int16 || response is UInt16)
                {
                    value = Convert.ToInt32(response);
                }
                else
                {
                    // An unknown response type maps to 10, so the item tagged 10 is selected if
                    // one exists.
                    value = 10; // Костыль
                }
                // Setting the selection from the device must not echo a write back, so the handler
                // is detached around it.
                component.SelectionChanged -= ComboBoxElementChange;
                // The first item whose Tag equals value is selected; if none matches, the previous
                // selection stays.
                foreach (ComboBoxItem item in component.Items)
                {
                    if (item.Tag is Int32 && (int)item.Tag == value)
                    {
                        component.SelectedItem = item;
                        break;
                    }
                }
                component.SelectionChanged += ComboBoxElementChange;
            }));
        }

        public override Control createVisualComponent()
        {
            ComboBox result = new ComboBox();
            // The Tag carries the key, so selection later matches on the device value, not on the
            // item's position in the list.
            foreach (KeyValuePair<Int32, String> elementItem in pd_items)
            {
                ComboBoxItem newElementCBox = new ComboBoxItem()
                {
                    Content = elementItem.Value,
                    Tag = elementItem.Key
                };
                result.Items.Add(newElementCBox);
            }
            if (this.toolTip != null)
            {
                result.ToolTip = new TextBlock
                {
                    Text = this.toolTip,
                    TextWrapping = TextWrapping.WrapWithOverflow,
                    Width = 200
                };
            }
            result.Style = (Style)Application.Current.Resources["MyComboBox"];
            result.SelectionChanged += ComboBoxElementChange;
            visualComponent = result;
            Grid.SetRow(result, _row);
            // A read-only element disables the control, so no user selection reaches
            // setValueHandler.
            result.IsEnabled = !isReadOnly;
            Grid.SetColumn(result, col);
            return result;
        }
        private Dictionary<Int32, String> ParceListItems(XmlNode node)
        {
            try
            {
                Dictionary<Int32, String> result = new Dictionary<int, string>(node.ChildNodes.Count);
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    Int32 val;
                    if (node.ChildNodes[i].Attributes["value"] == null || !Int32.TryParse(node.ChildNodes[i].Attributes["value"].Value, out val))
                    {
                        // A missing or non-integer value attribute falls back to the item's
                        // position; a repeated value throws and the whole list becomes a single
                        // error entry.
                        val = i;
                    }
                    // With three children whose value attributes are "5", missing and "7", the
                    // keys become 5, 1 and 7.
                    result.Add(val, node.ChildNodes[i].InnerText);
                }
                return result;
            }
            catch
            {
                Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
                // Any failure gives one entry keyed 0 with the localized parse-error text, so the
                // ComboBox still has an item to show.
                Dictionary<Int32, String> result = new Dictionary<int, string>(1);
                result.Add(0, text.GetText("ErrorParseListItem"));
                return result;
            }
        }
        public void ComboBoxElementChange(object sender, SelectionChangedEventArgs e)
        {
            // The Tag is always the int key set when items were added.
            Double value = (Int32)((sender as ComboBox).SelectedItem as ComboBoxItem).Tag;
            // The key is passed on as a double, the type setValueHandler takes here.
            this.setValueHandler(po_registr, value);
        }
    }
}
