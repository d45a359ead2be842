/*
 * Generic card with 10000 hold and 10000 input registers, a 150 ms port timeout and an inquiry
 * length limit of 5.
 */
using System.Xml;

namespace Integrator.lowLevel
{
    class SimpleDev : Card
    {
        private const int NUMBEROFHOLDREGISTERS = 10000;
        private const int NUMBEROFINPUTREGISTERS = 10000;
        private const int HIGESTSTARTREG = 33;
        private const int TIMEOUT = 150;
        private const int MAXINQUIRE = 5;

        public SimpleDev()
            : base()
        {
            numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
            numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            timeOutPort = TIMEOUT;
            maxLengthOfInquire = MAXINQUIRE;
        }

        public override void InitCard(XmlNode devNode)
        {
            base.InitCard(devNode);
            // Outside simulation the play event is raised right after base initialization, with no
            // delay.
            if (!isSim)
            {
                RaiseLetsPlayEvent();
            }
        }
    }
}
