/*
 * Describes one HART command as two ordered arrays of HARTNode fields, request and response, built
 * from an XML command element by render. Which arrays exist depends on typeCmd. Read commands fill
 * only the response nodes, SETTING commands only the request nodes, and DYNAMIC_COMMAND both, from
 * its request and response children. Callers set node byte values through findNodeByName and then
 * build the outgoing payload with generateDataToSend, or join received fields with getDataValue.
 * Each field's startByteIndex is its offset in that byte sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Integrator.lowLevel;
using System.Xml;

namespace Integrator.HART
{
    public class HARTCommandNode
    {
        private e_hartCmd _cmd;
        private HARTNode[] _responseNodes;
        private HARTNode[] _requestNodes;
        public readonly e_typeCmd typeCmd;

        private Dictionary<int, string> errorCodes = new Dictionary<int, string>();

        #region Accessors

        public e_hartCmd cmd
        {
            get{ return _cmd;}
        }

        public string caption;
        public string name;

        /// <summary>
        /// HART Reply Nodes
        /// </summary>
        public HARTNode[] responseNodes
        {
            get
            {
                return _responseNodes;
            }
        }

        public HARTNode[] requestNodes
        {
            get 
            {
                return _requestNodes; 
            }
        }

        #endregion


        #region Indexators

        /// <summary>
        /// Indexator to simple find node in array of response nodes from HART
        /// </summary>
        /// <param name="i">Index in array</param>
        /// <returns>HARTNode in i position in array of result nodes</returns>
        public HARTNode this[int i]
        {
            get
            {
                // An index past the end gives null instead of throwing; a negative index still
                // throws.
                if (i >= _responseNodes.Length)
                    return null;
                else
                    return _responseNodes[i];
            }
        }

        /// <summary>
        /// Indexator to solid find node by name in array of response nodes from HART
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public HARTNode this[string name]
        {
            get
            {
                HARTNode res = null;
                // The loop does not stop at a match, so with duplicate names the last node wins;
                // no match gives null. The response array must exist, because a SETTING command
                // has none and the loop throws on null.
                foreach (HARTNode rn in _responseNodes)
                {
                    if (rn.name == name)
                        res = rn;
                }
                return res;
            }
        }

        #endregion

        
        /// <summary>
        /// Codes without an entry get the shared 'UnknownError' text.
        /// </summary>
        public string getCaptionForError(int erCode)
        {
            if (errorCodes.ContainsKey(erCode))
                return errorCodes[erCode];
            else
                return Singleton_TextHandler.GetInstance().GetText("UnknownError");
        }

        public HARTCommandNode(e_typeCmd? type)
        {
            // A missing type becomes default(e_typeCmd), the enum's zero value.
            if (type != null)
                typeCmd = (e_typeCmd)type;
            else
                typeCmd = default(e_typeCmd);
        }

        /// <summary>
        /// Search node in command list
        /// </summary>
        /// <param name="name">Name of uses node</param>
        /// <param name="inRequestFields">True to search in requestFields else search in response nodes</param>
        /// <param name="throwExcept">True to throw instead of returning null when no node has that name</param>
        /// <returns>HARTNode with "name" name or null if not found</returns>
        public HARTNode findNodeByName(string name, bool inRequestFields = false, bool throwExcept = false)
        {
            HARTNode[] haystack;
            // SETTING commands have only request nodes, so they are searched there whatever
            // inRequestFields says.
            if (typeCmd == e_typeCmd.SETTING || inRequestFields)
            {
                haystack = this.requestNodes;
            }
            else
            {
                haystack = this.responseNodes;
            }

            foreach (var node in haystack)
                if (name == node.name)
                    return node;

            // When searching from the response side, a DYNAMIC_COMMAND falls back to its request
            // nodes, so a response field hides a request field of the same name.
            if (typeCmd == e_typeCmd.DYNAMIC_COMMAND)
            {
                foreach (var node in requestNodes)
                    if (name == node.name)
                        return node;
            }

            if (throwExcept)
                throw new KeyNotFoundException(name);
            return null;
        }

        public byte[] getDataValue()
        {
            List<byte> responseData = new List<byte>();
            // Every response node needs a byteValue, because AddRange throws ArgumentNullException
            // on null.
            foreach (HARTNode hn in this.responseNodes)
            {
                responseData.AddRange(hn.byteValue);
            }
            return responseData.ToArray();
        }

        public double getValue()
        {
            return 0;
        }
        
        public void setData(byte[] data)
        {
        }

        public byte[] generateDataToSend()
        {
            // Read commands have no request nodes and get null. Nodes whose byteValue is still
            // null are skipped, so a request with nothing set gives an empty array.
            if (this.requestNodes == null)
                return null;

            List<byte> data = new List<byte>();
            foreach (HARTNode node in this._requestNodes)
            {
                if (node.byteValue != null)
                    data.AddRange(node.byteValue);
            }
            return data.ToArray();
        }
        
        
        #region Render XML
        public static HARTCommandNode render(XmlNode xmlNode)
        {
            e_typeCmd? type = null;
            if (xmlNode.Attributes["type_cmd"] != null)
                type = (e_typeCmd)int.Parse(xmlNode.Attributes["type_cmd"].Value);

            // The initializer can set the private _cmd because render belongs to the same class.
            // The cmd attribute is required and has no default.
            HARTCommandNode res = new HARTCommandNode(type)
            {
                _cmd = (e_hartCmd)int.Parse(xmlNode.Attributes["cmd"].Value)
            };

            res.caption = xmlNode.Attributes["caption"] != null ? xmlNode.Attributes["caption"].Value : "";
            res.name = xmlNode.Attributes["name"] != null ? xmlNode.Attributes["name"].Value : "";


            // Commands without type_cmd are read once, like their typeCmd says; commands with an
            // unlisted type get neither array and stay null.
            if (res.typeCmd == e_typeCmd.ONCE_READING || type == e_typeCmd.PERIODICALY_READ)
            {
                res._responseNodes = renderNodes(xmlNode, res.cmd);
            }
            else if (type == e_typeCmd.SETTING)
            {
                res._requestNodes = renderNodes(xmlNode, res.cmd);
            }
            else if (type == e_typeCmd.DYNAMIC_COMMAND)
            {
                // DYNAMIC_COMMAND elements need both request and response children; a missing one
                // reaches renderNodes as null and throws.
                res._requestNodes = renderNodes(xmlNode["request"], res.cmd);
                res._responseNodes = renderNodes(xmlNode["response"], res.cmd);
            }

            return res;
        }

        private static HARTNode[] renderNodes(XmlNode xmlNode, e_hartCmd cmd)
        {
            // Running byte offset: each node starts where the previous one ended, so offsets
            // follow document order.
            int byteCursor = 0;
            List<HARTNode> nodes = new List<HARTNode>();
            for (int i = 0; i < xmlNode.ChildNodes.Count; i++)
            {
                XmlNode childNode = xmlNode.ChildNodes[i];
                // Only group and node children are used; anything else, such as an XML comment, is
                // skipped and takes no bytes.
                if (childNode.Name == "group")
                {
                    // A group repeats its child nodes upto times and suffixes each name with the
                    // repetition index. Example: upto=2 with a (quantity 4) and b (quantity 1)
                    // gives a0 at 0, b0 at 4, a1 at 5 and b1 at 9.
                    for (int j = 0; j < int.Parse(childNode.Attributes["upto"].Value); j++)
                    {
                        foreach (XmlNode x in childNode.ChildNodes)
                        {
                            HARTNode res = HARTNode.render(x, cmd);
                            res.startByteIndex = byteCursor;
                            byteCursor += res.quantity;
                            res.name += j.ToString();
                            nodes.Add(res);
                        }
                    }
                }
                else if (childNode.Name == "node")
                {
                    // Plain nodes keep their name unchanged and take the next quantity bytes.
                    HARTNode node = HARTNode.render(childNode, cmd);
                    node.startByteIndex = byteCursor;
                    byteCursor += node.quantity;
                    nodes.Add(node);
                }
            }
            return nodes.ToArray();
        }
        #endregion
    }
}
