/*
 * Result type carrying the operation of an app invoke response along with an associated data
 * string; Operation stays unknown until a caller sets it.
 */
using System.Security.Cryptography;
using System.Data.Sql;
using System.Web.Security;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

using System.Net.Security;
using System.Web;


using System.ServiceModel.Web;

using System.ServiceModel.Channels;




using Amazon.S3;
using Amazon.S3.Model;


namespace user
{
    public class TallanorAppInvokeResponse : Result
    {
        TallanorAppInvokeAction m_Operation = TallanorAppInvokeAction.unknown;
        public TallanorAppInvokeAction Operation
        {
            get { return m_Operation; }
            set { m_Operation = value; }
        }

        string m_Data;
        public string Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }
    }
}
