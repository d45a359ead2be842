/*
 * Declares two internal enums, timermode and version_v5, whose members count implicitly from zero
 * in declaration order.
 */
using System.IO.Ports;
using Integrator.HighLevel;
using Integrator.Interface;

namespace Integrator.lowLevel
{
    internal enum timermode { WRITESINGLE, PLAY, WRITEMULTY, READSPECTR, WAITINGFORANSWER }

    internal enum version_v5 { Fd25, Fd50, Fd200, std, GP5020, GP10025, GP10050, GP5035, Fd8020, Fd5020, GP80100 }
}
