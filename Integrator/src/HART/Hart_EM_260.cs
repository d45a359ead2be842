/*
 * Extends the HART 7 view with six device-specific status flags and extra element handlers: a
 * text-box and combo-box reset on update, and setDevVar as the writer for element 34.
 */
using System.IO.Ports;
using System.Windows.Controls;
using Integrator.HighLevel;
using Integrator.lowLevel;
using Integrator.Interface;

namespace Integrator.HART
{
    class Hart_EM_260 : Hart7
    {
        public Hart_EM_260(byte[] in_address, IXMLDefiner inDefiner, IParcel parcel, Grid tabgrid) :
            base(in_address, inDefiner, parcel, tabgrid)
        {
            devSpecStatus = new bool[] { false, false, false, false, false, false };

            updateHandler.Add(34, resetTextBoxValue);
            updateHandler.Add(33, resetComboBoxValue);

            setHandler.Add(34, setDevVar);

        }

        /// <summary>
        /// After the base has decoded the full devspecstatus field, decodes it again from its first
        /// byte only; with six flags, only bits 0 to 5 of that byte are used.
        /// </summary>
        protected override void analyseStatuses(byte[] codeError, HARTCommandNode cmdNode)
        {
            base.analyseStatuses(codeError, cmdNode);

            if (cmdNode.cmd != e_hartCmd.READ_ADDIT_STATUS)
                return;

            analyzeStatusByte(devSpecStatus, new byte[] { cmdNode.findNodeByName("devspecstatus", false).byteValue[0] });
        }
    }
}
