/*
 * Sub task stages, numbered implicitly 0, 1, 2: none, creating, processing.
 */
namespace PelleNex 
{
    public enum SubTaskStatus
    {
        WOS_SCH_SUBSTATE_NONE = 0,

        WOS_SCH_SUBSTATE_CREATING_SUBTASKS,

        WOS_SCH_SUBSTATE_PROCESS_SUBTASKS,
    }
}
