namespace Integrator.lowLevel
{
    /// <summary>
    /// Интерфейс для всех адаптеров.
    /// </summary>
    interface IRegsMapper<T>
    {
        /// <summary>
        /// Accepts a device version string with an optional "_sim" suffix.
        /// </summary>
        bool MapExist(string devVer);
        T[] TransformRegs(T[] sourceRegs, string sourceDevice);
    }
}
