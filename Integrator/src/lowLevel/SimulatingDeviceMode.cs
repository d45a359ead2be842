/*
 * Declares the serializable SimulatingDeviceMode enum, four members valued 0 to 3.
 */
using System;

namespace Integrator.lowLevel
{
    [Serializable]
    public enum SimulatingDeviceMode
    {
        SAVESTATE,
        LOADSTATE,
        PREPARINGTOSAVE,
        PREPARINGTOLOAD
    }
}
