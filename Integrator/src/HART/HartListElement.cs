/*
 * Makes a list element that, before a command is sent, writes request bytes into other HART nodes.
 * RenderDependences reads the element's XML children once and fills four lazily created tables:
 * fixed hex data and references to other nodes, each split into read and set. setRequestValue
 * later copies those values into their target nodes, so the next generated command carries them.
 * HART_ALTATEC_BAR calls it through IHARTElement just before it builds the output-mode command.
 */
using System.Collections.Generic;
using System;
using System.Windows.Controls;
using System.Xml;
using System.IO.Ports;
using Integrator.HighLevel;

using Integrator.lowLevel;


namespace Integrator.HART
{
    class HartListElement: ListElement<HARTNode>, IHARTElement
    {
        /// <summary>
        /// Each table maps a target node to the value it receives. The Data tables hold fixed
        /// bytes, and the Ref tables hold a source node whose current bytes are copied at send
        /// time.
        /// </summary>
        private Dictionary<HARTNode, Byte[]> _readRequestData;
        private Dictionary<HARTNode, Byte[]> _setRequestData;

        private Dictionary<HARTNode, HARTNode> _readRequestRef;
        private Dictionary<HARTNode, HARTNode> _setRequestRef;

        public HartListElement(XmlNode node, int count = 0, Func<XmlNode, HARTNode[]> iDataIndexerRender = null) :
            base(node, count, iDataIndexerRender)
        { }
        public HartListElement(ListElement<HARTNode> otherObj) :
            base(otherObj)
        { }


        public Dictionary<HARTNode, Byte[]> ReadRequestData
        {
            get
            {
                if (_readRequestData == null)
                    _readRequestData = new Dictionary<HARTNode, byte[]>();

                return _readRequestData;
            }
        }

        private Dictionary<HARTNode, Byte[]> SetRequestData
        {
            get
            {
                if (_setRequestData == null)
                    _setRequestData = new Dictionary<HARTNode, byte[]>();

                return _setRequestData;
            }
        }

        private Dictionary<HARTNode, HARTNode> ReadRequestRef
        {
            get
            {
                if (_readRequestRef == null)
                    _readRequestRef = new Dictionary<HARTNode, HARTNode>();

                return _readRequestRef;
            }
        }

        private Dictionary<HARTNode, HARTNode> SetRequestRef
        {
            get
            {
                if (_setRequestRef == null)
                    _setRequestRef = new Dictionary<HARTNode, HARTNode>();

                return _setRequestRef;
            }
        }


        /// <summary>
        /// Fixed data is written first and references last, with set after read in each pair, so a
        /// node listed in more than one table ends up with the last value written. Reference values
        /// are read when this runs, not when the XML was parsed.
        /// </summary>
        public void setRequestValue()
        {
            foreach (var kwp in ReadRequestData)
                kwp.Key.byteValue = kwp.Value;

            foreach (var kwp in SetRequestData)
                kwp.Key.byteValue = kwp.Value;

            foreach (var kwp in ReadRequestRef)
                kwp.Key.byteValue = kwp.Value.byteValue;

            foreach (var kwp in SetRequestRef)
                kwp.Key.byteValue = kwp.Value.byteValue;

        }

        /// <summary>
        /// A child that has a "request" attribute is one shorthand dependency. A child that has
        /// child nodes, other than "list.items", is a group of dependencies. One child can match
        /// both rules.
        /// </summary>
        public void RenderDependences(XmlNode elNode)
        {
            foreach (XmlNode node in elNode.ChildNodes)
            {
                if (node.Attributes?["request"] != null)
                {
                    renderSingleDep(node);
                }

                if (node.HasChildNodes && node.Name != "list.items")
                {
                    renderNumerousDependences(node);
                }
            }

        }

        /// <summary>
        /// A node named "read" fills the read tables and any other name fills the set tables; its
        /// "cmd" attribute picks the command whose nodes are the targets. In each child, "data"
        /// takes priority over "refcmd"/"node", and a child with neither is skipped. Listing the
        /// same target twice in one table makes Dictionary.Add throw.
        /// </summary>
        private void renderNumerousDependences(XmlNode acceptor)
        {
            foreach (XmlNode dep in acceptor.ChildNodes)
            {
                e_hartCmd reqCmd = (e_hartCmd)Int32.Parse(acceptor.Attributes["cmd"].Value);
                Dictionary<HARTNode, Byte[]> Requests = acceptor.Name == "read" ? ReadRequestData : SetRequestData;

                Dictionary<HARTNode, HARTNode> Refferences = acceptor.Name == "read" ? ReadRequestRef : SetRequestRef;

                HARTNode accNode = HARTImplementation.FindHartNode(reqCmd,
                                                                   dep.Attributes["name"].Value,
                                                                       true);

                if (dep.Attributes["data"] != null)
                {
                    Byte[] dataBytes = HARTNode.hexStringToByteArray(dep.Attributes["data"].Value);
                    Requests.Add(accNode, dataBytes);
                    continue;
                }


                if (dep.Attributes["refcmd"] != null)
                {

                    HARTNode depOn = HARTImplementation.FindHartNode((e_hartCmd)Int32.Parse(dep.Attributes["refcmd"].Value),
                                                                    dep.Attributes["node"].Value,
                                                                       false);
                    Refferences.Add(accNode, depOn);

                }



            }
        }

        /// <summary>
        /// In the shorthand form, "read" targets a node of the element's first register command and
        /// any other name targets the second register's command. The "data" attribute is required.
        /// </summary>
        private void renderSingleDep(XmlNode acceptor)
        {
            e_hartCmd cmd = po_registr[0].cmd;

            string depName = acceptor.Attributes["request"].Value;

            Byte[] data = HARTNode.hexStringToByteArray(acceptor.Attributes["data"].Value);


            if (acceptor.Name == "read")
            {
                ReadRequestData.Add(HARTImplementation.FindHartNode(cmd, depName, true), data);
                return;
            }

            SetRequestData.Add(HARTImplementation.FindHartNode(po_registr[1].cmd, depName, true), data);

        }

    }
}
