namespace Integrator.lowLevel
{
    /// <summary>
    /// Интерфейс для всех адаптеров.
    /// Converts registers between device models; call MapExist first, since TransformRegs needs a
    /// map for the source model.
    /// </summary>
    public interface IRegsMapper<T> where T : IDataIndexator
    {
        /// <summary>
        /// Трансформация регистров из одной модели "сглаживающего" преобразователя в другую модель(-и)
        /// </summary>
        /// <param name="sourceRegs">Регистры, подлежащие трансформации</param>
        /// <param name="sourceDevice">Модель устройства, из которой трансформируются регистры</param>
        /// <returns>Массив трансформированных регистров</returns>
        T[] TransformRegs(T[] sourceRegs, string sourceDevice);

        /// <summary>
        /// Определить, существует ли карты трансформации регистров для выбранного устройства
        /// Accepts a device version string with an optional "_sim" suffix.
        /// </summary>
        /// <param name="devVer">Модель устройства, регистры которой трансформируются</param>
        /// <returns>bool</returns>
        bool MapExist(string devVer);
    }
}
