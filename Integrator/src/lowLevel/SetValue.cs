/*
 * Declares SetValue<T>, taking an IDataIndexator reference-type array and an object value.
 */
namespace Integrator.lowLevel
{
    public delegate void SetValue<T>(T[] regs, object value) where T : class, IDataIndexator;
}
