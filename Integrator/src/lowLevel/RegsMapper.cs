/*
 * Declares the register function and value-type enums, plus convertTo, which maps a start index
 * and function to an object.
 */
namespace Integrator.lowLevel
{
    /// <summary>
    /// Members valued 1, 3, 4, 5, 6, 8, 16 and 17 carry the standard Modbus function codes for
    /// their operations.
    /// </summary>
    public enum e_type_func {
        READINPUT = 4,
        READHOLD = 3,
        WRITESINGLE =6,
        DIOGNISE = 8,
        READID = 17,
        WRITEMULTI = 16,
        WRONGQUERY = 132,
        PASSWD = 67,
        TESTING = 65,
        READFLAG = 1,
        WRITEFLAG = 5,
        SETTINGHART = 69,
        PING = 200,
        CONNECT = 201,
        DISCONNECT = 202
    }

    public enum e_type_val { 
        INT = 0,
        FLOAT = 1,
        INT32 = 2,
        FIXED = 3,
        FLAG = 4,
        ENUM = 5,
        BYTE = 6,
        PACKED = 7,
        /// <summary>
        /// Members from here on have no explicit value, so they continue from PACKED: DATE is 8,
        /// UINT32 9, through UTIME at 17.
        /// </summary>
        DATE,
        UINT32,
        TIME,
        UINT24,
        LATIN,
        BIT,
        UINT16,
        HEX,
        INT24,
        UTIME
    }

    public delegate object convertTo(int start, e_type_func reg);
}
