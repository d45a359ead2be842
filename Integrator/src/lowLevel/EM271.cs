/*
 * Configures a Card with fixed register counts, port timeout and request length, and binds element
 * 85 to a spectrum plot whose frequency axis is scaled from a float read at input register 206.
 */
using System;
using Integrator.Interface;
using System.Windows;
using Spectr.Graph;


namespace Integrator.lowLevel
{
    class EM271 : Card
    {
        const int NUMBEROFHOLDREGISTERS = 10000;
        const int NUMBEROFINPUTREGISTERS = 10000;
        const int HIGESTSTARTREG = 33;
        const int TIMEOUT = 150;
        const int MAXINQUIRE = 80;
        const int START_FMAX = 206;

        public EM271()
        {
            numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
            numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
            timeOutPort = TIMEOUT;
            maxLengthOfInquire = MAXINQUIRE;
            UpdateHandler.Add(85, new Update<s_registr>(getGraphAccordFurie));
        }
        public override void InitCard(System.Xml.XmlNode devNode)
        {
            base.InitCard(devNode);
            // The event is raised only when isSim is false.
            if(!isSim)
               RaiseLetsPlayEvent();
        }
        protected Point[] getGraphAccordFurie(s_registr[] regs)
        {
            int[] dataY = _answer.getSpectr(regs);
            s_registr[] reqs = new s_registr[]
            {
                new s_registr()
                {
                    i_quantity = 2,
                    i_start = START_FMAX,
                    level = 6,
                    type = e_type_func.READINPUT,
                    type_val = e_type_val.FLOAT
                }
            };
            double Fmax = (double)getDefaultRegisterValue(reqs);
            // Uses a fixed N of 512: only the first 256 values are plotted, at steps of 2 * Fmax /
            // 512. With Fmax 1000 the step is about 3.9 and the last point about 996.
            int N = 512;
            if (dataY.Length < N/2)
                return new Point[] { new Point(0, 0) };
            double freqStep = Fmax*2 / N;
            Point[] points = new Point[N/2];
            for (int i = 0; i < N/2; i ++)
            {
                points[i] = new Point(freqStep * i, dataY[i]);
            }

            return points;
        }
        public override object getDefaultRegisterValue(s_registr reg)
        {
            // UTIME values read only one register and decode its first two bytes as a signed Int16
            // with BitConverter; every other type goes to the base class.
            if(reg.type_val == e_type_val.UTIME)
            {
                return BitConverter.ToInt16(_answer.GetRegisterByte(reg.i_start, 1, reg.type), 0);
            }
            return base.getDefaultRegisterValue(reg);
        }
    }
}
