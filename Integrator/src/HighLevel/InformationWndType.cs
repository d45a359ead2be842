/*
 * Declares InformationWndType with two members, INFO and SAVE, valued 0 and 1.
 */
namespace Integrator.HighLevel
{
    public enum InformationWndType { INFO, SAVE }
}
