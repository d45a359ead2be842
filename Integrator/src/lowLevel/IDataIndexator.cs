/*
 * Implementers expose the type of their value as a read-only e_type_val.
 */
namespace Integrator.lowLevel
{
    public interface IDataIndexator
    {
        e_type_val ValueType { get; }
    }
}
