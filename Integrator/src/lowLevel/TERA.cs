/*
 * Keeps a running mean of flow for a TERA card. Set handler 4 resets the sum and count and starts
 * averaging. Each call of update handler 2 then adds one reading of hold register 0 and returns
 * the mean, and update handler 3 reports how many readings were taken. Both update handlers return
 * 0 until averaging has started. InitCard raises the LetsPlay event once the base initialisation
 * is done.
 */
using System.Xml;

namespace Integrator.lowLevel
{
    class TERA : Card
    {
        private const string PATH_XML = "TERA.xml";
        private const int NUMBEROFHOLDREGISTERS = 10;
        private const int NUMBEROFINPUTREGISTERS = 10;
        private const int HIGESTSTARTREG = 10;
        private const int START_FLOW_REG = 0;

        /// <summary>
        /// Shared by the three handlers; they are reset only by calcAverageStart.
        /// </summary>
        private int pointCount = 0;
        private double summFlow;
        private bool isCalculating = false;
        
        public TERA()
        {
            this.numberOfHoldRegisters  = NUMBEROFHOLDREGISTERS;
            this.numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            this.pathXML = PATH_XML;

            SetHandler.Add(4, calcAverageStart);
            UpdateHandler.Add(2, updateAverageFlow);
            UpdateHandler.Add(3, updatePointCount);
        }

        /// <summary>
        /// The sum and the count both start at 0, so the first mean is the first reading.
        /// </summary>
        public void calcAverageStart(s_registr[] regs,object value) { pointCount = 0; summFlow = 0; isCalculating = true; }
        public object updatePointCount(s_registr[] regs) { if (isCalculating) return pointCount; return 0; }

        
        /// <summary>
        /// Each call counts as one sample, so the mean depends on how often this handler runs:
        /// readings 10, 20, 30 return 10, 15 and 20.
        /// </summary>
        public object updateAverageFlow(s_registr[] regs)
        {
            if (isCalculating)
            {
                this.pointCount++;
                // The register value is unboxed as double and must be stored that way.
                double val = (double)getDefaultRegisterValue(findRegister(START_FLOW_REG, e_type_func.READHOLD));
                this.summFlow += val;
                return (summFlow / pointCount);
            }
            return 0;
        }

        public override void InitCard(XmlNode devNode)
        {
            base.InitCard(devNode);
            if (!isSim)
            {
                _outparcel.higestRegister = HIGESTSTARTREG;
                RaiseLetsPlayEvent();
            }
        }
    }
}
