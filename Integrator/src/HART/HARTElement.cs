/*
 * Extends SimpleElement<HARTNode> with the request-field values that must be filled in before a
 * read or set command is sent for this element. RenderDependences parses the element's XML
 * children into four maps, created on first use. They hold either constant byte data or references
 * to another command's node, one pair for read and one for set. setRequestValue later copies those
 * bytes into the target request nodes. The static findNode resolves an element's read and set
 * nodes, with read at index 0 and set at index 1.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Integrator.HART;
using System.Windows;
using Integrator.lowLevel;
using System.Xml;
using System.Windows.Input;

namespace Integrator.HART
{
    internal class HARTElement : SimpleElement<HARTNode>, IHARTElement
    {
        private Dictionary<HARTNode, byte[]> _readRequestData;
        /// <summary>
        /// Only this map is public; the other three are reached through private getters that create
        /// them on first use.
        /// </summary>
        public Dictionary<HARTNode, byte[]> ReadRequestData { get { return _readRequestData ?? (_readRequestData = new Dictionary<HARTNode, byte[]>()); } }

        private Dictionary<HARTNode, byte[]> _setRequestData;
        private Dictionary<HARTNode, byte[]> SetRequestData { get { return _setRequestData ?? (_setRequestData = new Dictionary<HARTNode, byte[]>()); } }

        private Dictionary<HARTNode, HARTNode> _readRequestRef;
        private Dictionary<HARTNode, HARTNode> ReadRequestRef { get { return _readRequestRef ?? (_readRequestRef = new Dictionary<HARTNode, HARTNode>()); } }

        private Dictionary<HARTNode, HARTNode> _setRequestRef;
        private Dictionary<HARTNode, HARTNode> SetRequestRef { get { return _setRequestRef ?? (_setRequestRef = new Dictionary<HARTNode, HARTNode>()); } }

        public HARTElement(SimpleElement<HARTNode> otherObj)
            : base(otherObj)
        {
        }

        protected override TextBox createTextBox()
        {
            TextBox textBox = base.createTextBox();
            // The text box always starts empty, whatever text the base class put in.
            textBox.Text = "";
            return textBox;
        }

        public void setRequestValue()
        {
            // Constant data is applied first and references after, so a node present in both ends
            // up with the referenced bytes.
            foreach (var item in ReadRequestData)
            {
                item.Key.byteValue = item.Value;
            }
            foreach (var item in SetRequestData)
            {
                item.Key.byteValue = item.Value;
            }
            foreach (var item in ReadRequestRef)
            {
                // The byteValue setter stores the array it is given, so the target shares the
                // source node's array rather than a copy.
                item.Key.byteValue = item.Value.byteValue;
            }
            foreach (var item in SetRequestRef)
            {
                item.Key.byteValue = item.Value.byteValue;
            }
        }

        public void RenderDependences(XmlNode elNode)
        {
            foreach (XmlNode branch in elNode.ChildNodes)
            {
                // A branch can match both tests: a request attribute adds one constant, and its
                // child elements add more.
                if (branch.Attributes?["request"] != null)
                {
                    renderSingleDep(branch);
                }
                if (branch.HasChildNodes)
                {
                    renderNumerousDependences(branch);
                }
            }
        }

        private void renderNumerousDependences(XmlNode acceptor)
        {
            foreach (XmlNode branch in acceptor.ChildNodes)
            {
                // The command comes from the parent read or set element, not from the child. Any
                // parent name other than 'read' goes to the set maps.
                e_hartCmd cmd = (e_hartCmd)int.Parse(acceptor.Attributes["cmd"].Value);
                Dictionary<HARTNode, byte[]> dataDict = acceptor.Name == "read" ? this.ReadRequestData : this.SetRequestData;
                Dictionary<HARTNode, HARTNode> refDict = acceptor.Name == "read" ? this.ReadRequestRef : this.SetRequestRef;
                if (branch.Attributes["data"] != null)
                {
                    HARTNode targetNode = HARTImplementation.FindHartNode(cmd, branch.Attributes["name"].Value, true);
                    byte[] targetData = HARTNode.hexStringToByteArray(branch.Attributes["data"].Value);
                    // Dictionary.Add throws ArgumentException if the same target node is listed
                    // twice.
                    dataDict.Add(targetNode, targetData);
                }
                else if (branch.Attributes["refcmd"] != null)
                {
                    // A refcmd child links the target request node to the named node of that other
                    // command, whose bytes are copied in setRequestValue.
                    int refCmd = int.Parse(branch.Attributes["refcmd"].Value);
                    HARTNode mainNode = HARTImplementation.FindHartNode(cmd, branch.Attributes["name"].Value, true);
                    HARTNode node = HARTImplementation.FindHartNode((e_hartCmd)refCmd, branch.Attributes["node"].Value, false);
                    refDict.Add(mainNode, node);
                }
            }
        }

        private void renderSingleDep(XmlNode acceptor)
        {
            string nodeName = acceptor.Attributes["request"].Value;
            // The data attribute is required here; hexStringToByteArray reads two hex digits per
            // byte.
            byte[] inData = HARTNode.hexStringToByteArray(acceptor.Attributes["data"].Value);
            e_hartCmd cmd;
            if (acceptor.Name == "read")
            {
                // po_registr index 0 serves read and index 1 serves set, the same order that
                // findNode returns.
                cmd = po_registr[0].cmd;
                ReadRequestData.Add(HARTImplementation.FindHartNode(cmd, nodeName, true), inData);
            }
            else
            {
                cmd = po_registr[1].cmd;
                SetRequestData.Add(HARTImplementation.FindHartNode(cmd, nodeName, true), inData);
            }
        }

        public static HARTNode[] findNode(XmlNode elNode)
        {
            List<HARTNode> nodes = new List<HARTNode>();
            e_hartCmd cmd;
            // A missing read still adds null to slot 0, so a set node always sits at index 1. A
            // missing set adds nothing, which leaves a one-element array.
            if (elNode["read"] != null)
            {
                cmd = (e_hartCmd)int.Parse(elNode["read"].Attributes["cmd"].Value);
                nodes.Add(HARTImplementation.FindHartNode(cmd, elNode["read"].Attributes["node"].Value, false));
            }
            else
                nodes.Add(null);

            if (elNode["set"] != null)
            {
                cmd = (e_hartCmd)int.Parse(elNode["set"].Attributes["cmd"].Value);
                nodes.Add(HARTImplementation.FindHartNode(cmd, elNode["set"].Attributes["node"].Value, false));
            }

            return nodes.ToArray();
        }
    }
}
