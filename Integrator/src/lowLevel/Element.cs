/*
 * Base data for items described in device XML: id, parent id, caption, view name, visual control,
 * hidden flag and tooltip. Sheet adds a column count and an isStart flag for groups. renderTree
 * builds a Sheet from an XML node, taking the parent id from the enclosing node, except for the
 * top-level Device node, which gets -1.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Integrator.lowLevel
{
    /*
    * Classes and their hierarchy
    */
    public abstract class Element
    {
        // Элементы хранящие в себе информацию, из класса XML в том числе
        protected string s_caption;
        protected int i_id;
        protected int i_parent_id;
        /// <summary>
        /// Holds the XML node name the item was built from, such as "checkbox" or "editSTR"; later
        /// code compares it to choose a control.
        /// </summary>
        protected string view;
        // Элементы TreeView типа TextBox и т.д.
        protected Control _visualComponent;

        /// <summary>
        /// Set when the XML node has a hidden attribute, whatever its value.
        /// </summary>
        public bool isHidden = false;

        protected string toolTipText;
        public string ToolTip { get { return toolTipText; } }

        public Element() { }
        public Element(int i_id, int i_parent, string i_caption, string i_view)
        {
            this.s_caption = i_caption;
            this.i_id = i_id;
            this.view = i_view;
            this.i_parent_id = i_parent;
        }

        #region name properties

        public string ps_caption { get { return this.s_caption; } }
        public int pi_parent_id { get { return this.i_parent_id; } }
        public int pi_id { get { return this.i_id; } }
        public string pe_view { get { return this.view; } }
        public Control visualComponent
        {
            get { return this._visualComponent; }
            // A null assignment is ignored, so once a control is set it cannot be cleared through
            // this property.
            set
            {
                if (value != null)
                {
                    this._visualComponent = value;
                }
            }
        }

        #endregion
    }

    // группа
    public class Sheet : Element
    {

        private int _cols = 0;
        /// <summary>
        /// Встает ли группа в начало панели
        /// </summary>
        public bool isStart = false;

        /// <summary>
        /// Without a col argument a group gets two columns.
        /// </summary>
        public Sheet(int i_id, int i_parent, string i_caption, string i_view, int i_cols = 2)
            : base(i_id, i_parent, i_caption, i_view)
        {
            this._cols = i_cols;
        }

        public int cols
        {
            get { return this._cols; }
        }

        /// <summary>
        /// Only the column count and isStart are read here. Id, parent id and caption stay at their
        /// defaults, and a missing col leaves zero columns rather than two.
        /// </summary>
        public Sheet(System.Xml.XmlNode node)
        {
            if (node.Attributes["col"] != null)
                this._cols = int.Parse(node.Attributes["col"].Value);

            if (node.Attributes["isStart"] != null)
            {
                bool isStartReval;
                if (bool.TryParse(node.Attributes["isStart"].Value, out isStartReval))
                {
                    isStart = isStartReval;
                }
            }
        }

        public static Sheet renderTree(System.Xml.XmlNode node)
        {
            string nodeName = node.Name;
            int id = int.Parse(node.Attributes["id"].Value);
            int parent_id = (nodeName == "Device") ? -1 : int.Parse(node.ParentNode.Attributes["id"].Value);
            Sheet dsheet;
            if (node.Attributes["col"] != null)
            {
                dsheet = new Sheet(
                   id,
                   parent_id,
                   node.Attributes["caption"].Value,
                   nodeName,
                   int.Parse(node.Attributes["col"].Value)
                );
            }
            else
            {
                dsheet = new Sheet(
                  id,
                  parent_id,
                  node.Attributes["caption"].Value,
                  nodeName
               );
            }
            // isStart changes only when the attribute parses as a boolean: "true" or "False" work,
            // and any other text leaves it false.
            if (node.Attributes["isStart"] != null)
            {
                bool isStartReval;
                if (bool.TryParse(node.Attributes["isStart"].Value, out isStartReval))
                {
                    dsheet.isStart = isStartReval;
                }
            }
            // Presence alone hides the group; even hidden="false" sets isHidden.
            if (node.Attributes["hidden"] != null)
            {
                dsheet.isHidden = true;
            }

            dsheet.toolTipText = (node.Attributes["tooltip"] != null) ? node.Attributes["tooltip"].Value : null;

            // The first letter is upper-cased, so "pressure" becomes "Pressure"; an empty caption
            // stays empty.
            dsheet.s_caption = dsheet.s_caption.Length > 0? Char.ToUpper(dsheet.s_caption[0]).ToString() + dsheet.s_caption.Substring(1) : "";
            return dsheet;
        }

    }
}
