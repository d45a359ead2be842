/*
 * Declares Update<T>, which returns an object from an IDataIndexator array, and the serializable
 * AlarmEventSimulation.
 */
using System;
using Integrator.HART;
using Integrator.Interface;
using Integrator.HighLevel;

namespace Integrator.lowLevel
{
    public delegate object Update<T>(T[] regs) where T : class, IDataIndexator;

    [Serializable]
    public delegate void AlarmEventSimulation(string body);
}
