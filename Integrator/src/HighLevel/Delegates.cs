/*
 * Declares two enums whose members take implicit values from zero upward.
 */
namespace Integrator.HighLevel
{
    public enum CalibratorButtons { NEXT, PREVIOUS, CANCEL, SKIP, FINISH, YES, NO }

	internal enum typeCell { CAPTION, VALUE }
}
