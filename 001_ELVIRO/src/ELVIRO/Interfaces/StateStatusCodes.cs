/*
 * Names four status values that a state can report, from Start through Interrupted.
 */
namespace ELVIRO.Interfaces
{
    public enum StateStatusCodes
    {
        /// <summary>
        /// Start is zero, so any unassigned StateStatusCodes value reads as Start.
        /// </summary>
        Start,
        Quit,
        ExitedNormally,
        Interrupted
    }
}
