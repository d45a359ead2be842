namespace Integrator.HART
{
    /// <summary>
    /// Values are HART command numbers sent on the wire, so they must not be renumbered.
    /// </summary>
    public enum e_hartCmd
    {
        READ_UNIQUE_ID = 0,                     // Считывание уникального идентификатора
        READ_PRIMARY_VAR = 1,                   // считывание основной переменной
        READ_CUR_AND_RANGE = 2,                 // считывание текущего уровня и диапазона
        READ_DYN_VARS = 3,                      // считывание переменных уровня при измерении
        READ_COMMON_STATIC_DATA = 4,            // чтение статистической информации общего назначения
        WRITE_COMMON_STAIC_DATA = 5,            // запись статистической информации общего назначения
        WRITE_POLL_ADDRS = 6,                   // запись адреса опроса
        READ_MESSAGE = 12,                      // чтение сообщения из блока EEPROM
        WRITE_MESSAGE = 17,                     // запись сообщения в блок EEPROM
        READ_TAG = 13,                          // чтение метки
        WRITE_TAG = 18,                         // запись метки
        READ_DEVICE_INFO = 15,                  // чтение информации об устройстве
        READ_PRIM_VAR_TRANSDUCER = 14,          // чтение параметров преобразователя основной переменной
        WRITE_VAR= 79,                          // записать переменную   
        READ_DEVICE_VARS = 9,                   // считывание до 8 переменных устройства со статусом
        READ_TRANS_VAR = 33,                    // чтение переменной преобразователя
        WRITE_RANGE_VALUES = 35,                // запись крайних значений диапазона
        WRITE_DAMP = 34,                        // запись параметра демпфирования
        CLEAR_CONF_FLAG = 38,
        EEPROM_CNTRL = 39,
        FIXED_CURR = 40,
        SELFTEST = 41,
        RESET = 42,                             // сброс устройства
        SET_ZERO = 43,
        TRIM_DAC_ZERO = 45,
        TRIM_DAC_GAIN = 46,
        READ_ADDIT_STATUS = 48,
        SET_UPPER_RANGE_VALUE = 36,             // установка верхнего предела диапазона
        // device-specific commands
        CALIBRATE_ADDITIONAL_INPUT = 128,
        CALIBRATION_OUTPUT_SCALING = 129,
        CHANGE_OPER_MODE = 130,
        CHANGE_POLL_ADDRESS = 131,
        ENTRY_MODE_OF_CALIBRATION = 132,
        ERR_PART1 = 133,
        ERR_PART2 = 134,
        FIXED_CURR_CONTROL = 135,
        FORCED_MODE_DEVICE = 136,
        MODE = 137,
        READ_CURR = 138,
        READ_STATUS = 139,
        READ_TEMP_C_T = 140,
        READ_UNIVERSAL_COMMAND = 141,
        SET_CALIBRATION_TIME = 142,
        WRITE_COEFF = 143,
        WRITE_CURR = 144,
        WRITE_PRESS = 145,
        WRITE_PRESS_CURVE = 146,
        /// <summary>
        /// Marks the absence of a command; it is never a valid command number.
        /// </summary>
        NONE = -1
    }

    /// <summary>
    /// How a HART command is scheduled: read once, polled periodically, a setting write, or built
    /// at run time.
    /// </summary>
    public enum e_typeCmd
    {
        ONCE_READING,
        PERIODICALY_READ,
        SETTING,
        DYNAMIC_COMMAND
    }

    /// <summary>
    /// Pairs a numeric HART code with its display caption.
    /// </summary>
    public struct HARTEnums{
        public int code;
        public string caption;
    }
}
