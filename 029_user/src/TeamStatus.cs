/*
 * Lists team account states covering billing, expiry, trials, deactivation and staged deletion.
 * Some values record that a notification email was sent.
 */
namespace user
{
    public enum TeamStatus
    {
        normal, 
        expired, 
        failedpayment, 
        deactivated, 
        failepaymentnotifyesent, 
        expirednotifyemailsent, 
        deletenotifyemailsent,
        pendingdelete,
        delete,
        finaldelete,
        unknown,
        skip,
        trialexpired,
        none,
        pay,
        limited,
        inactive,
        softdelete,
        deletenow,
        activetrial,
        cancelledpayment
    }
}
