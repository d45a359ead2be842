/*
 * Describes one register range: start register number, register count, request function and value
 * type. RenderRegisters builds these from XML, and Answers converts i_start to a byte offset with
 * bytesBerRegister. The class also supports sorting by start, merging two ranges into one span,
 * copying and removing entries that repeat a start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Integrator.lowLevel
{
    [Serializable]
    public class s_registr : IDataIndexator, IComparable<s_registr>
    {
        /// <summary>
        /// Bytes per register
        /// </summary>
        public static int bytesBerRegister = 2;
        /// <summary>
        /// Register number, not a byte offset.
        /// </summary>
        public int i_start;
        public int level;
        public int i_quantity;
        public e_type_func type;
        public e_type_val type_val;
        /// <summary>
        /// The NonSerialized fields depends and index are not taken over by Copy, so copies have
        /// null and 0 for them.
        /// </summary>
        [NonSerialized]
        public Dictionary<string, s_registr[]> depends;
        [NonSerialized]
        public int index;

        public e_type_val ValueType
        {
            get
            {
                return this.type_val;
            }
        }

        /// <summary>
        /// Стандартное сравнение по реестру. 
        /// return (this.i_start - obj.i_start)
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(s_registr obj)
        {
            // The subtraction sorts ranges ascending by start register; equal starts compare as 0.
            return (this.i_start - obj.i_start);
        }

        public static bool operator <= (s_registr regl, s_registr regr)
        {
            return (regl.i_start <= regr.i_start) ? true : false;
        }

        public static bool operator >= (s_registr regl, s_registr regr)
        {
            return (regl.i_start > regr.i_start) ? true : false;
        }

        /// <summary>
        /// Spans from the lower start to the end of the later-starting range: start 10 quantity 2
        /// plus start 14 quantity 2 gives start 10 and quantity 4 + 2 = 6, covering registers
        /// 10..15. type, type_val and level keep their defaults.
        /// </summary>
        public static s_registr operator + (s_registr regl, s_registr regr)
        {
            s_registr result = new s_registr();
            result.i_start = (regl <= regr) ? regl.i_start : regr.i_start;
            result.i_quantity = Math.Abs(regl.i_start - regr.i_start);
            result.i_quantity += (regl <= regr) ? regr.i_quantity : regl.i_quantity;
            return result;
        }

        public s_registr Copy()
        {
            return Copy(this);
        }

        public static s_registr Copy(s_registr regr)
        {
            return new s_registr()
            {
                i_start = regr.i_start,
                level = regr.level,
                i_quantity = regr.i_quantity,
                type = regr.type,
                type_val = regr.type_val
            };
        }

        /// <summary>
        /// Returns -1 for FLAG, BIT, HEX, BYTE and any other type not listed.
        /// </summary>
        public Int16 getCountRegsForValue()
        {
            switch (this.type_val)
            {
                case e_type_val.INT32:
                case e_type_val.UINT32:
                    return 2;
                case e_type_val.INT:
                case e_type_val.UINT16:
                    return 1;
                case e_type_val.FLOAT:
                    return 2;
                case e_type_val.FIXED:
                    return 2;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Keeps the first register for each start, in source order; later ones are dropped even if
        /// their type or quantity differs.
        /// </summary>
        public static s_registr[] DeleteRepeatElements(s_registr[] source)
        {
            ArrayList startReg = new ArrayList();
            ArrayList result = new ArrayList();
            foreach (s_registr reg in source)
            {
                if (!startReg.Contains(reg.i_start))
                {
                    startReg.Add(reg.i_start);
                    result.Add(reg);
                }
            }
            return (s_registr[])result.ToArray(typeof(s_registr));
        }

        /// <summary>
        /// Reads the child named "&lt;node name&gt;.registers" and returns null if there is none,
        /// so callers must handle null. Each child becomes one s_registr: for example start="100"
        /// type_val="FLOAT" gives i_start 100 and i_quantity 2.
        /// </summary>
        public static s_registr[] RenderRegisters(XmlNode node)
        {
            s_registr[] result = null;
            if (node[node.Name + ".registers"] != null)
            {
                XmlNode registersNode = node[node.Name + ".registers"];
                result = new s_registr[registersNode.ChildNodes.Count];
                for (int i = 0; i < registersNode.ChildNodes.Count; i++)
                {
                    XmlNode reg = registersNode.ChildNodes[i];
                    result[i] = new s_registr();
                    if (reg.Attributes["level"] != null)
                    {
                        result[i].level = int.Parse(reg.Attributes["level"].Value);
                    }
                    else
                    {
                        // A missing level attribute gives -1.
                        result[i].level = -1;
                    }
                    if (reg.Attributes["index"] != null)
                    {
                        result[i].index = int.Parse(reg.Attributes["index"].Value);
                    }
                    // start, type_val and type are required: a missing one throws
                    // NullReferenceException, and non-numeric text throws FormatException.
                    result[i].i_start = int.Parse(reg.Attributes["start"].Value);
                    // GRAPH is stored as INT with the count from the quantity attribute; an
                    // unmatched name leaves type_val and i_quantity at their defaults.
                    switch (reg.Attributes["type_val"].Value)
                    {
                        case "INT":
                            result[i].type_val = e_type_val.INT;
                            result[i].i_quantity = 1;
                            break;
                        case "INT32":
                            result[i].type_val = e_type_val.INT32;
                            result[i].i_quantity = 2;
                            break;
                        case "FLOAT":
                            result[i].type_val = e_type_val.FLOAT;
                            result[i].i_quantity = 2;
                            break;
                        case "GRAPH":
                            result[i].type_val = e_type_val.INT;
                            result[i].i_quantity = int.Parse(reg.Attributes["quantity"].Value);
                            break;
                        case "FIXED":
                            result[i].type_val = e_type_val.FIXED;
                            result[i].i_quantity = 2;
                            break;
                        case "FLAG":
                            result[i].type_val = e_type_val.FLAG;
                            result[i].i_quantity = 1;
                            break;
                        case "UINT32":
                            result[i].type_val = e_type_val.UINT32;
                            result[i].i_quantity = 2;
                            break;
                        case "BIT":
                            result[i].type_val = e_type_val.BIT;
                            result[i].i_quantity = reg.Attributes["quantity"] == null ? 1 : int.Parse(reg.Attributes["quantity"].Value);
                            // BIT also requires the index attribute.
                            result[i].index = int.Parse(reg.Attributes["index"].Value);
                            break;
                        case "UINT16":
                            result[i].type_val = e_type_val.UINT16;
                            result[i].i_quantity = reg.Attributes["quantity"] == null ? 1 : int.Parse(reg.Attributes["quantity"].Value);
                            break;
                        case "HEX":
                            result[i].type_val = e_type_val.HEX;
                            result[i].i_quantity = int.Parse(reg.Attributes["quantity"].Value);
                            break;
                        case "BYTE":
                            result[i].type_val = e_type_val.BYTE;
                            result[i].i_quantity = int.Parse(reg.Attributes["quantity"].Value);
                            break;
                    }
                    // Inside a table the quantity attribute overrides the count set above and is
                    // required.
                    if (node.Name == "table")
                    {
                        result[i].i_quantity = int.Parse(reg.Attributes["quantity"].Value);
                    }
                    // The attribute holds the numeric e_type_func value.
                    result[i].type = (e_type_func)int.Parse(reg.Attributes["type"].Value);
                }
            }
            return result;
        }
    }
}
