using System;
using System.Configuration;

namespace user
{
    public class Config
    {
        /// <summary>
        /// The connection string named "ConnectionString" in the host's config file; null when there is none.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["ConnectionString"];
                return cs == null ? null : cs.ConnectionString;
            }
        }
    }
}
