namespace WcfWebService
{
    using System;
    using user;

    /// <summary>
    /// The user records the service works on, read from the user table (UserTable) each time, so a change made
    /// by another server or page is seen at once.
    /// </summary>
    public class DBUserCache
    {
        /// <summary>
        /// The user with this id; null when there is none.
        /// </summary>
        public static DBUser GetDBUser(Guid UserId)
        {
            return UserTable.GetUserByUserId(UserId);
        }

        /// <summary>
        /// The tenant (domain) of the user; Guid.Empty when the user is not found.
        /// </summary>
        public static Guid GetDomainId(Guid UserId)
        {
            DBUser dbUser = GetDBUser(UserId);
            if (dbUser == null)
                return Guid.Empty;
            return dbUser.DomainId;
        }

        /// <summary>
        /// The node that serves the user's tenant, and the tenant's id.
        /// </summary>
        public static LoadbalanceInfo LoadBalanceByDomainViaUserId(Guid UserId, out Guid DomainId)
        {
            DomainId = GetDomainId(UserId);
            return LoadBalancer.LoadBalance(DomainId, UserId.ToString());
        }
    }
}
