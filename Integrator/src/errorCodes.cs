/*
 * Declares the errorCodes enum; its eight members take implicit values 0 to 7.
 */
namespace Integrator
{
    public enum errorCodes { CANTTOPROCEED, WRONGADDRESS, TOOMUCH, FATALERROR, MUCHTIME, BUSY, CANTPROCEEDFUNC, PARITYERROR }
}
