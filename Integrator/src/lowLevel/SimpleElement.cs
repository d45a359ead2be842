/*
 * Generic element bound to a set of data indexers and built from one XML node. It creates a
 * TextBox or CheckBox plus a caption Label placed in a Grid, fills them by calling updateHandler
 * with po_registr, and writes user changes back through setValueHandler. Neither handler is set by
 * the XML constructor, so both must be assigned before a control is created or updated; otherwise
 * the call throws and the error is logged. renderSimpleElement picks the subclass from the node
 * name. Layout rows, columns, spans, limits and flags all come from node attributes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace Integrator.lowLevel
{
    public class SimpleElement<TDataIndexer> : Element
        where TDataIndexer : class, IDataIndexator
    {
        public Label CaptionElement { get; protected set; }

        /// <summary>
        /// Default to the full double range, so without min or max attributes every number passes
        /// the range check.
        /// </summary>
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        /// <summary>
        /// Shared by every element with the same TDataIndexer type, because it is static in a
        /// generic class; it sets how many decimals text boxes show.
        /// </summary>
        public static int _numSignAfterPoint = 5;
        private const int NUMOFSIGNAFTERPOINT = 5;
        /// <summary>
        /// 0-line 1-line
        /// </summary>
        protected int _row;
        protected int _col;
        /// <summary>
        /// может обновляться или нет
        /// </summary>
        public bool isReadOnly { get; private set; }
        /// <summary>
        /// Если грузим констраты и так далее, то надо ли обновлять это
        /// </summary>
        public bool isUncheckForLoadConstants { get; private set; }
        protected int rowspan;
        protected int colspan;
        /// <summary>
        /// Passed unchanged to both handlers; its contents come from the delegate given to the XML
        /// constructor.
        /// </summary>
        protected TDataIndexer[] o_registr;
        /// <summary>
        /// Called with po_registr and returns the current value as an object; a null result means
        /// there is nothing to show.
        /// </summary>
        public Update<TDataIndexer> updateHandler;
        public SetValue<TDataIndexer> setValueHandler;

        protected string toolTip;

        public int pi_row { get { return _row; } set { _row = value; } }
        public int pi_rowspan { get { return rowspan; } }
        public int pi_colspan { get { return colspan; } }
        public readonly string elementGroup;
        /// <summary>
        /// Информация о значении
        /// </summary>
        public virtual TDataIndexer[] po_registr
        {
            get { return o_registr; }
            set { o_registr = value; }
        }

        public string UpdateHandlerName { get; private set; }
        public string SetHandlerName { get; private set; }

        public int col
        {
            get { return _col; }
            set { _col = value; }
        }

        /*  // зависимые от этого части
         *  NAME ELEMENT ID
         *  
         */
        public bool CheckMinMaxRange = true;
        /// <summary>
        /// Maps a lower-cased name to an element id and is filled from the node's ".depends" child.
        /// </summary>
        public Dictionary<string, int> depends = new Dictionary<string, int>();
        public SimpleElement() : base() { }

        /// <summary>
        /// Copies field by field. The register array, the handlers and the depends dictionary are
        /// shared with the source, not duplicated. A null source leaves every field at its default.
        /// </summary>
        public SimpleElement(SimpleElement<TDataIndexer> otherObj)
        {
            if(otherObj == null)
            {
                return;
            }
            _row = otherObj._row;
            _col = otherObj._col;
            rowspan = otherObj.rowspan;
            colspan = otherObj.colspan;
            o_registr = otherObj.o_registr;
            updateHandler = otherObj.updateHandler;
            setValueHandler = otherObj.setValueHandler;
            depends = otherObj.depends;
            i_parent_id = otherObj.i_parent_id;
            visualComponent = otherObj.visualComponent;
            s_caption = otherObj.s_caption;
            view = otherObj.view;
            elementGroup = otherObj.elementGroup;
            i_id = otherObj.i_id;
            MinValue = otherObj.MinValue;
            MaxValue = otherObj.MaxValue;
            isReadOnly = otherObj.isReadOnly;
            isUncheckForLoadConstants = otherObj.isUncheckForLoadConstants;
            toolTip = otherObj.toolTip;
            UpdateHandlerName = otherObj.UpdateHandlerName;
            SetHandlerName = otherObj.SetHandlerName;
        }

        public SimpleElement(System.Xml.XmlNode node, int count = 0,
            Func<System.Xml.XmlNode, TDataIndexer[]> iDataIndexerRender = null)
        {
            // Elements
            int elementId = int.Parse(node.Attributes["id"].Value);
            // The XML row is 1-based and is stored 0-based, so row="3" becomes 2; without it the
            // caller's running count is used. A missing col means column 1, which leaves column 0
            // for the caption.
            this._row = (node.Attributes["row"] == null) ? count : int.Parse(node.Attributes["row"].Value) - 1;
            this._col = (node.Attributes["col"] == null) ? 1 : int.Parse(node.Attributes["col"].Value);
            int i_parent = int.Parse(node.ParentNode.Attributes["id"].Value);
            string caption = node.Attributes["caption"].Value;
            // Only the first letter is upper-cased, so "flow rate" becomes "Flow rate".
            caption = caption.Length > 0 ? Char.ToUpper(caption[0]).ToString() + caption.Substring(1) : caption;
            this.s_caption = caption;
            this.i_id = elementId;
            this.view = node.Name;
            this.i_parent_id = i_parent;

            UpdateHandlerName = (node.Attributes["updatehandler"] != null)
                    ? node.Attributes["updatehandler"].Value : null;
            SetHandlerName = (node.Attributes["sethandler"] != null)
                    ? node.Attributes["sethandler"].Value : null;
            // for labels
            if (node.Attributes["colspan"] != null) colspan = int.Parse(node.Attributes["colspan"].Value);
            // for labels
            if (node.Attributes["rowspan"] != null) rowspan = int.Parse(node.Attributes["rowspan"].Value);
            // зависимые, чтобы блокировать каждую часть
            if (node[node.Name + ".depends"] != null)
            {
                // The child element is named after this node plus ".depends"; for example, an
                // "edit" node looks for "edit.depends".
                System.Xml.XmlNode xnodeDepends = node[node.Name + ".depends"];
                for (int i = 0; i < xnodeDepends.ChildNodes.Count; i++)
                {
                    // A child without a name attribute gets "noname" plus its index, such as
                    // "noname0". Names are lower-cased, so "Pump" and "pump" collide, and the
                    // repeated key makes Dictionary.Add throw, which ends construction.
                    string name = "noname" + i.ToString();
                    if (xnodeDepends.ChildNodes[i].Attributes["name"] != null)
                    {
                        name = xnodeDepends.ChildNodes[i].Attributes["name"].Value;
                    }
                    int id = int.Parse(xnodeDepends.ChildNodes[i].Attributes["id"].Value);
                    //ADD TO DEPENDS
                    depends.Add(name.ToLower(), id);
                }

            }
            // добавляем группу
            if (elementId == 114)
            {
                elementGroup = null;
            }

            // Limits start at the full double range, and an attribute that fails to parse also
            // leaves that bound open.
            this.MinValue = double.MinValue;
            this.MaxValue = double.MaxValue;
            // проверяем, есть ли лимит на значение, значит это минимум
            double DminValue, DmaxValue;
            if (node.Attributes["min"] != null)
            {
                MinValue = (Double.TryParse(node.Attributes["min"].Value, out DminValue) == true) ? DminValue : double.MinValue;
            }
            // проверяем, есть ли лимит max на значение 
            if (node.Attributes["max"] != null)
            {
                MaxValue = (Double.TryParse(node.Attributes["max"].Value, out DmaxValue) == true) ? DmaxValue : double.MaxValue;
            }
            // readonly, uncheck and hidden act on presence alone, so even a value of "false" sets
            // the flag.
            if (node.Attributes["readonly"] != null) // может обновляться или нет
            {
                this.isReadOnly = true;
            }
            if (node.Attributes["uncheck"] != null)
            {
                this.isUncheckForLoadConstants = true;
            }
            if (node.Attributes["hidden"] != null)
            {
                this.isHidden = true;
            }
            if (node.Attributes["tooltip"] != null)
            {
                this.toolTip = node.Attributes["tooltip"].Value;
            }
            // The parent's group attribute is inherited, and the node's own group attribute
            // overrides it.
            this.elementGroup = (node.ParentNode.Attributes["group"] != null) ? node.ParentNode.Attributes["group"].Value.ToString() : null;
            this.elementGroup = (node.Attributes["group"] != null) ? node.Attributes["group"].Value.ToString() : this.elementGroup;
            // выставляем данные. Линки на данные по адресу
            po_registr = iDataIndexerRender != null ? iDataIndexerRender(node) : null;

        }

        /// <summary>
        /// Обновить значение визуального объекта
        /// </summary>
        public virtual void updateVisualComponent()
        {
            try
            {
                // TextBox content is formatted and range-checked; any other control is treated as
                // a CheckBox.
                if (this.visualComponent is TextBox)
                {
                    string text;
                    object readed_value = updateHandler(po_registr);

                    bool right_value = true;
                    // A null reading leaves the text box as it was.
                    if (readed_value == null) return;
                   

                    if (readed_value is double)
                    {

                        double value = (double)readed_value;
                        text = FormatFloat((double)readed_value, _numSignAfterPoint);
                        // Out-of-range numbers are still shown, but the box is marked and an alarm
                        // is logged. For example, with MaxValue 100 a reading of 120.0 shows
                        // "120.00000" and marks the box.
                        right_value = value > this.MaxValue || value < this.MinValue ? false : true;
                        MainWindow.WrongValueBox(this.visualComponent as TextBox, right_value);
                    }
                    else if (readed_value is float)
                    {
                        text = FormatFloat((float)readed_value, _numSignAfterPoint);
                        float value = (float)readed_value;
                        right_value = value > this.MaxValue || value < this.MinValue ? false : true;
                        MainWindow.WrongValueBox(this.visualComponent as TextBox, right_value);
                    }
                    else
                    {
                        // Values other than double and float are shown through ToString, with no
                        // range check.
                        text = readed_value.ToString();
                    }

                    if(!right_value)
                    {
                        Singleton_Logs.GetInstance().AddAlarmEvent("Неверное значение для поля " + this.ps_caption);
                    }
                    (this.visualComponent as TextBox).Text = text;
                }
                else
                {
                    // A control that is not a CheckBox makes this cast throw, and the catch below
                    // logs the error.
                    CheckBox checkBox = (CheckBox)this.visualComponent;
                    bool isChecked;
                    // была проблема. иногда лишний раз приходит флаг. чуть норм проверочку сделаем
                    object value = updateHandler(po_registr);
                    // A bool is used as it is, and an int counts as ticked when non-zero: 2 ticks
                    // the box and 0 clears it. Any other type clears the box.
                    if (value is bool)
                        isChecked = (bool)value;
                    else if (value is int)
                        isChecked = ((int)value == 0) ? false : true;
                    else
                        isChecked = false;

                    checkBox.IsChecked = isChecked;

                }
            }
            catch (Exception ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
            }
        }

        /// <summary>
        /// Задать свой визуальный объект
        /// </summary>
        /// <returns></returns>
        public virtual System.Windows.Controls.Control createVisualComponent()
        {
            try
            {

                // Only the "checkbox" view gets a CheckBox; every other view, including "editSTR",
                // gets a TextBox. On an exception the error is logged and null is returned.
                if (this.view == "checkbox")
                {
                    return createCheckBox();
                }
                return createTextBox();

            }
            catch (Exception ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
                return null;
            }
        }

        public virtual System.Windows.Controls.Label CreateLabel()
        {
            Label l = new Label() { Content = this.ps_caption };
            // When ids are shown the caption is prefixed with the element id, for example "12
            // Pressure".
            if (MainWindow.isIdsShowing) l.Content = this.pi_id.ToString() + " " + l.Content?.ToString();
            if (this.toolTip != null)
            {
                l.ToolTip = new TextBlock() { Text = this.toolTip, TextWrapping = TextWrapping.WrapWithOverflow, Width = 200 };
            }
            l.Style = (Style)Application.Current.Resources["DeviceLabel"];
            // A colspan of 0 or 1 leaves the label in a single column.
            if (this.pi_colspan > 1)
            {
                Grid.SetColumnSpan(l, this.pi_colspan);
            }
            Grid.SetRow(l, this.pi_row);
            // The caption sits one column left of its control: col 2 puts the label in column 1
            // and the control in column 2, while col 0 or less puts the label in column 0.
            if (this.col >= 1)
            {
                Grid.SetColumn(l, this.col - 1);
            }
            else
            {
                Grid.SetColumn(l, 0);
            }
            this.CaptionElement = l;
            return l;
        }
        /// <summary>
        /// Создание TextBox
        /// </summary>
        /// <returns></returns>
        protected virtual TextBox createTextBox()
        {

            // The initial text comes from updateHandler, which is called twice here; a null
            // reading gives an empty box.
            var mytext = new TextBox()
            {
                Text = (updateHandler(po_registr) != null) ? updateHandler(po_registr).ToString() : "",
            };
            if (this.toolTip != null)
            {
                mytext.ToolTip = new TextBlock() { Text = this.toolTip, TextWrapping = TextWrapping.WrapWithOverflow, Width = 200 };
            }
            /*
             * 13 - return key
            */
            mytext.KeyDown += TextBoxElementKeyUp;
            // Stored so that updateVisualComponent can refresh this box later.
            this.visualComponent = mytext;
            Grid.SetRow(mytext, this._row);
            Grid.SetColumn(mytext, this.col);
            // A readonly element gets a disabled box, so the user cannot send a value from it.
            mytext.IsEnabled = !(this.isReadOnly);

            return mytext;
        }
        /// <summary>
        /// Создание CheckBox
        /// </summary>
        /// <returns></returns>
        private CheckBox createCheckBox()
        {
            // IsChecked is left unset here; the first updateVisualComponent call gives the box its
            // state.
            var myCheckBox = new CheckBox();
            if (this.toolTip != null)
            {
                myCheckBox.ToolTip = new TextBlock() { Text = this.toolTip, TextWrapping = TextWrapping.WrapWithOverflow, Width = 200 };
            }
            myCheckBox.Click += CheckBoxElementClick;
            myCheckBox.HorizontalAlignment = HorizontalAlignment.Left;
            myCheckBox.Margin = new Thickness(20, 5, 1, 0);
            this.visualComponent = myCheckBox;
            // Spans are applied only when the XML gave them, since zero is the unset value.
            if (this.pi_colspan != 0)
            {
                Grid.SetColumnSpan(myCheckBox, this.pi_colspan);
            }
            if (this.pi_rowspan != 0)
            {
                Grid.SetRowSpan(myCheckBox, this.pi_rowspan);
            }
            Grid.SetRow(myCheckBox, this._row);
            Grid.SetColumn(myCheckBox, this.col);
            myCheckBox.IsEnabled = !(this.isReadOnly);

            return myCheckBox;
        }

        #region свойства объекта - обработчики
        /// <summary>
        /// Если активирован чекбокс, то...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void CheckBoxElementClick(object sender, RoutedEventArgs e)
        {
            // The new state is written straight to the registers, with no range check.
            bool isChecked = (sender as CheckBox).IsChecked.Value;
            setValueHandler((this.po_registr), isChecked);

        }

        /// <summary>
        /// Formats with a fixed number of decimals in the current culture; for example,
        /// FormatFloat(3.14159, 2) gives "3.14" where the decimal separator is a point.
        /// </summary>
        public static string FormatFloat(double num, int num_of_dig = 2)
        {
            return String.Format("{0:F" + num_of_dig.ToString() + "}", num);
        }

        /// <summary>
        ///  Если совершил KetDown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void TextBoxElementKeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                // Only the Return key sends a value; other keys just edit the text. After a
                // numeric entry the focus moves up and away from the box.
                if (e.Key == Key.Return)
                {
                    // editSTR sends the raw text without parsing or a range check, and the box
                    // keeps the focus.
                    if (this.view == "editSTR")
                    {
                        this.setValueHandler(this.po_registr, (sender as TextBox).Text);
                        return;
                    }
                    bool isValid;
                    object output;
                    // The text must parse as a double, and unless CheckMinMaxRange is false the
                    // value must also lie within MinValue..MaxValue inclusive. For example, with
                    // min 0 and max 10, "12" parses but fails the range check, so the box is
                    // marked and an alarm is logged instead of a write.
                    isValid = Card.CheckRightValue((sender as TextBox).Text, typeof(double), out output);
                    // проверка корректного значения (данные от .MinValue до .MaxValue)
                    isValid = (isValid && (!CheckMinMaxRange || ((double)output <= this.MaxValue && (double)output >= this.MinValue))) ? true : false;
                    MainWindow.WrongValueBox(sender as TextBox, isValid);
                    if (isValid)
                    {
                        this.setValueHandler(this.po_registr, output);
                    }
                    else
                    {
                        isValid = (!isValid || (double)output > this.MaxValue || (double)output < this.MinValue)
                            ? false
                            : true;

                        MainWindow.WrongValueBox(sender as TextBox, isValid);
                        if (isValid)
                        {
                            this.setValueHandler(this.po_registr, output);
                        }
                        else
                        {
                            Singleton_Logs.GetInstance().AddAlarmEvent("Неверное значение для поля");
                        }
                    }

                    (sender as TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
                }

            }
            catch (Exception ex)
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(ex.Message);
            }
        }
        #endregion
        /// <summary>
        /// Узнать содержимое визуального объекта
        /// </summary>
        /// <returns></returns>
        public virtual Object getVisualComponentContent()
        {
            try
            {
                // Normalises the reading for callers: null becomes an empty string and an int is
                // widened to double, so 5 becomes 5.0. Strings, bools, uints and floats pass
                // through unchanged.
                Object value = updateHandler(po_registr);
                if (value == null)
                {
                    return "";
                }
                if (value is int)
                {
                    value = (double)(int)value;
                }
                else if (value is string)
                {
                    value = (string)value;
                }
                else if (value is bool)
                {
                    value = (bool)value;
                }
                else if (value is uint)
                {
                    value = (uint)value;
                }
                else if (value is float)
                {
                    value = (float)value;
                }
                else
                {
                    // Any other type is unboxed as double, so a boxed long or short throws and the
                    // exception message string is returned in place of a value.
                    value = (double)value;
                }

                return value;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Визуальный объект
        /// </summary>
        /// <param name="node"></param>
        /// <param name="count"></param>
        /// <param name="iDataIndexerRender"></param>
        /// <returns></returns>
        public static SimpleElement<TDataIndexer> renderSimpleElement(System.Xml.XmlNode node, int count,
            Func<System.Xml.XmlNode, TDataIndexer[]> iDataIndexerRender = null)
        {
            try
            {
                // The node name chooses the class: edit, checkbox and editSTR use this class
                // itself, and an unknown name returns null.
                if (node.Name == "list")
                {
                    return new ListElement<TDataIndexer>(node, count, iDataIndexerRender);
                }
                else if (node.Name == "table")
                {
                    return new Table<TDataIndexer>(node, count, iDataIndexerRender);
                }
                else if(node.Name == "label")
                {
                    return new Label<TDataIndexer>(node, count, iDataIndexerRender);
                }
                else if (node.Name == "edit" |
                   node.Name == "checkbox" |
                   node.Name == "editSTR")
                {
                    return new SimpleElement<TDataIndexer>(node, count, iDataIndexerRender);
                }
                else if (node.Name == "button")
                {
                    return new MyButton<TDataIndexer>(node, count, iDataIndexerRender);
                }
                else if (node.Name == "passwd")
                {
                    return new Passwd<TDataIndexer>(node, count, iDataIndexerRender);
                }
                else if (node.Name == "indicator")
                {
                    return new Indicator<TDataIndexer>(node, count, iDataIndexerRender);
                }
                return null;
            }
            catch (Exception error)
            {
                // Errors from a constructor, such as a missing id or caption attribute, are logged
                // and produce null, so callers must expect a null result.
                Singleton_Logs.GetInstance().AddAlarmEvent(error.Message);
                return null;
            }
        }
    }
}
