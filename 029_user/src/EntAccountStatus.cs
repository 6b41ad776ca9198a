/*
 * Account status values are fixed explicitly at 0 through 4.
 */
namespace user
{
    public enum EntAccountStatus
    {
        intrial = 0,
        licensed = 1,
        disabled = 2,
        invalid = 3,
        active = 4
    }
}
