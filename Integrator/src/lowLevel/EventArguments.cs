/*
 * Declares e_graphs with explicit hexadecimal values, plus two delegates: receiver takes one byte
 * array, and allCommandsSended takes a sender and an int pair.
 */
using System.Collections.Generic;

namespace Integrator.lowLevel
{
    public enum e_graphs
    {
        VORTEXSENSOR = 0x3000,
        ACCELERATIONSENSOR = 0x3800,
        SPECTR = 0x1800,
        VORTEXWITHFILTERS = 0x2000,
        VIBRO = 0x4000
    }
    public delegate void receiver(byte[] data);

    public delegate void allCommandsSended(object sender, KeyValuePair<int,int> nums);
}
