/*
 * Declares the ModelMode enum; its nine members are valued 0 to 8 in order.
 */
namespace Integrator
{
    public enum ModelMode { CONNECTED, DEVICESEARCH, SAVECONSTS, LOADCONSTS, SIMULATION, DISCONNECTED, CONNECTING, EM270_SEARCH, CHECK_CONNECTION }
}
