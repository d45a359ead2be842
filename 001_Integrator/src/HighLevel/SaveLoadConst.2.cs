using System.Security.Cryptography;
using Integrator.lowLevel;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Raised when a simulated device is added from saved constants.
    /// </summary>
    public delegate void addingSimulateDevice(object sender, lowLevel.SimulatedDevice dev);
}
