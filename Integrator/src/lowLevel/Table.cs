/*
 * Reads two column headers from a table node; it draws no control of its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml;

namespace Integrator.lowLevel
{
    class Table<T>
        : SimpleElement<T>
        where T : class, IDataIndexator
    {
        private String[] _colNames;

        public Int32 count
        {
            // Always 2, as the constructor fills exactly two names.
            get { return _colNames.Length; }
        }
        public String[] colNames
        {
            get { return _colNames; }
        }

        public Table(XmlNode node, int count = 0, Func<XmlNode, T[]> iDataIndexerRender = null)
            : base(node, count, iDataIndexerRender)
        {
            _colNames = new String[2];
            // Both header elements are required; a missing one makes the indexer yield null and
            // throws NullReferenceException.
            _colNames[0] = node["table.colnames"]["colname_fst"].InnerText;
            _colNames[1] = node["table.colnames"]["colname_scnd"].InnerText;
        }
        public override Control createVisualComponent()
        {
            return null;
        }
    }
}
