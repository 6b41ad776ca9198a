using System;
using System.Xml.Linq;

namespace user
{
    /// <summary>
    /// A session an SDK application opens on one target for a user. Stored as XML in the cluster
    /// settings under SessionId; the application holds Ticket, the encrypted SessionId and the time
    /// the session was made (GladAppSessionMgr checks both).
    /// </summary>
    public class GladApplicationSession
    {
        public string SessionId;
        public Guid OrigUserId;
        public string AppId;
        public string Target;
        public GLADTargetType TargetType;
        public CSCSessionPermission Permissions;
        public DateTime Created;

        public GladApplicationSession()
        {
        }

        public GladApplicationSession(Guid UserId, string AppId, string Target, GLADTargetType TargetType, CSCSessionPermission Permissions)
        {
            this.SessionId = Guid.NewGuid().ToString();
            this.OrigUserId = UserId;
            this.AppId = AppId;
            this.Target = Target;
            this.TargetType = TargetType;
            this.Permissions = Permissions;
            this.Created = DateTime.Now;
        }

        public string Ticket
        {
            get { return AccessTicket.Encrypt(SessionId + "\n" + Created.ToString("o"), 1); }
        }

        public string toXml()
        {
            return new XElement("GladApplicationSession",
                new XElement("SessionId", SessionId),
                new XElement("OrigUserId", OrigUserId),
                new XElement("AppId", AppId),
                new XElement("Target", Target),
                new XElement("TargetType", TargetType),
                new XElement("Permissions", Permissions),
                new XElement("Created", Created.ToString("o"))).ToString(SaveOptions.DisableFormatting);
        }

        public void fromXml(string xml)
        {
            XElement e = XElement.Parse(xml);
            SessionId = (string)e.Element("SessionId");
            OrigUserId = new Guid((string)e.Element("OrigUserId"));
            AppId = (string)e.Element("AppId");
            Target = (string)e.Element("Target");
            TargetType = (GLADTargetType)Enum.Parse(typeof(GLADTargetType), (string)e.Element("TargetType"));
            Permissions = (CSCSessionPermission)Enum.Parse(typeof(CSCSessionPermission), (string)e.Element("Permissions"));
            Created = DateTime.Parse((string)e.Element("Created"), null, System.Globalization.DateTimeStyles.RoundtripKind);
        }
    }
}
