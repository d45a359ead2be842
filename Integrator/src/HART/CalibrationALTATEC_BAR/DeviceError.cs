/*
 * Holds one device error as a number, a description and a date-time string, all set by the
 * constructor and read-only afterwards.
 */
namespace Integrator.HART.CalibrationALTATEC_BAR
{
    class DeviceError
    {
        public int Num { get; }
        public string DatetimeStr { get; }
        public string Description { get; }
       
        public DeviceError(int _num, string descr, string datetime)
        {
            Num = _num;
            Description = descr;
            DatetimeStr = datetime;
        }
    }
}
