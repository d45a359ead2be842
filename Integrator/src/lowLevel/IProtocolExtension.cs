using System;
using System.Windows.Controls;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Plug-in protocol module that owns a port setting and a settings tab.
    /// </summary>
    public interface IProtocolExtension
    {
        /// <summary>
        /// Метод установки порта
        /// </summary>
        /// <param name="comPort">Номер порта</param>
        /// <param name="baudrate">Скорость</param>
        void setPort(string comPort, int baudrate);

        /// <summary>
        /// Активность подключенного протокола
        /// </summary>
        bool isActive { get; set; }

        /// <summary>
        /// Поддержка подключением протокола текущей модели устройства
        /// </summary>
        bool isEnable { get; set; }

        /// <summary>
        /// Получить верхнюю панель настроек
        /// </summary>
        /// <returns>TabItem</returns>
        TabItem getTopPanelContent();

        /// <summary>
        /// Получить наименование модуля расширения
        /// </summary>
        /// <returns>Имя модуля</returns>
        String getName();
    }
}
