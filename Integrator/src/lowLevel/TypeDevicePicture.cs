namespace Integrator.lowLevel
{
    #region Структуры

    /// <summary>
    /// структура, в которой указывается картинка и ее положение на изображении конкретного устройства
    /// </summary>
    public enum TypeDevicePicture {
        /// <summary>
        /// Картинка калибратора
        /// </summary>
        CALIBRATOR, 
        /// <summary>
        /// Кнопка на измеряемом устройстве
        /// </summary>
        DEVICE_BUTTON, 
        /// <summary>
        /// Просто картинка из моделей
        /// </summary>
        INFO 
    }

    #endregion
}
