/*
 * Takes the base HART behaviour unchanged, because its only constructor passes its arguments
 * straight on to HARTImplementation.
 */
using System.IO.Ports;
using System.Windows.Controls;
using Integrator.HighLevel;
using Integrator.lowLevel;
using Integrator.Interface;

namespace Integrator.HART
{
    class Hart6: HARTImplementation
    {
              
        public Hart6(byte[] in_address, IXMLDefiner inDefiner, IParcel parcel, Grid tabgrid): 
            base(in_address, inDefiner, parcel, tabgrid)
        {
        }

    }   
}
