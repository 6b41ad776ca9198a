using System;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Web;
using userlib.Email.DefaultEmailTemplates.subject;

namespace user
{
    /// <summary>
    /// Mail to users over SMTP. The server comes from the cluster settings under tag SMTP, the
    /// tenant's own first, then the cluster's: SmtpServer, SmtpPort (25), SmtpUser, SmtpPassword
    /// (encrypted with AccessTicket), SmtpSSL (true/false) and SmtpFrom, the default sender.
    /// Recipients may be several, separated by ';'. Subjects of the standard mails come from
    /// emailsubject, with ${name} set to the tenant's product name.
    /// </summary>
    public class EmailUtils
    {
        static string GetSmtpSetting(Guid DomainId, string Name)
        {
            string v = null;
            if (DomainId != Guid.Empty)
                v = ClusterSettings.GetSingleUserSetting(DomainId, Name, "SMTP");
            if (string.IsNullOrEmpty(v))
                v = ClusterSettings.GetSingleSetting(Name, "SMTP");
            return v;
        }

        /// <summary>
        /// Queues the mail; it is sent in the background.
        /// </summary>
        public static void SendCustomerEmail(Guid DomainId, string To, string Subject, string Body, bool IsHtml, string From = null, string CC = null)
        {
            AsyncTaskQueue.ScheduleTask(new AsyncSendEmailTaskItem(DomainId, To, Subject, Body, IsHtml, From, CC));
        }

        /// <summary>
        /// Sends the mail now; returns the number of recipients it could not be sent to (0 = sent).
        /// A null or empty From uses the default sender.
        /// </summary>
        public static int AsyncSendCustomerEmail(Guid DomainId, string To, string Subject, string Body, bool IsHtml, string From, string CC)
        {
            string[] recipients = (To ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            string server = GetSmtpSetting(DomainId, "SmtpServer");
            if (string.IsNullOrEmpty(server))
            {
                Trace.WriteLine("[EmailUtils]no SMTP server, not sent:" + To + "," + Subject);
                return Math.Max(recipients.Length, 1);
            }
            if (string.IsNullOrEmpty(From))
                From = GetSmtpSetting(DomainId, "SmtpFrom");

            int port;
            if (!int.TryParse(GetSmtpSetting(DomainId, "SmtpPort"), out port))
                port = 25;
            using (SmtpClient client = new SmtpClient(server, port))
            {
                client.EnableSsl = string.Compare(GetSmtpSetting(DomainId, "SmtpSSL"), "true", true) == 0;
                string smtpUser = GetSmtpSetting(DomainId, "SmtpUser");
                if (!string.IsNullOrEmpty(smtpUser))
                    client.Credentials = new NetworkCredential(smtpUser, AccessTicket.Decrypt(GetSmtpSetting(DomainId, "SmtpPassword") ?? "", 1));

                int failed = 0;
                foreach (string recipient in recipients)
                {
                    try
                    {
                        using (MailMessage msg = new MailMessage(From, recipient.Trim(), Subject, Body))
                        {
                            msg.IsBodyHtml = IsHtml;
                            if (!string.IsNullOrEmpty(CC))
                                msg.CC.Add(CC.Replace(';', ','));
                            client.Send(msg);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("[EmailUtils]send failed:" + recipient + "," + e.Message);
                        failed++;
                    }
                }
                return failed;
            }
        }

        static string Subject(Guid DomainId, string template)
        {
            return (template ?? "").Replace("${name}", GladBrandingMgr.GetProductName(DomainId));
        }

        static string Html(string text)
        {
            return HttpUtility.HtmlEncode(text ?? "").Replace("\n", "<br/>");
        }

        public static void SendPwdChangedEmail(HttpRequest Request, Guid DomainId, string Email, string FirstName)
        {
            SendCustomerEmail(DomainId, Email, Subject(DomainId, emailsubject.Brand_UserResetPwdSub),
                Html("Hello " + FirstName + ",\nthe password of your account " + Email + " has been changed."), true);
        }

        public static void SendEmailUpdatedEmail(Guid DomainId, string OldEmail, string NewEmail)
        {
            SendCustomerEmail(DomainId, OldEmail + ";" + NewEmail, Subject(DomainId, emailsubject.Brand_EmailUpdatedSub),
                Html("The email of your account has been changed from " + OldEmail + " to " + NewEmail + "."), true);
        }

        public static void SendFolderPurgeEmail(Guid DomainId, string ToEmail, string UserEmail, string FolderName, string DaysLeft)
        {
            SendCustomerEmail(DomainId, ToEmail, Subject(DomainId, emailsubject.Brand_FolderPurgeSub),
                Html("The version folder " + FolderName + " of " + UserEmail + " will be purged in " + DaysLeft + " day(s)."), true);
        }

        public static void SendWelcomeGuestUserEmail(Guid BrandingId, HttpRequest Request, string Email, string UserName, string Password, string PortalUrl, string FolderPath, string InvitedBy)
        {
            string body = "Welcome! " + InvitedBy + " invited you as a guest user.\nUser name: " + UserName + "\nPassword: " + Password;
            if (!string.IsNullOrEmpty(FolderPath))
                body += "\nShared folder: " + FolderPath;
            if (!string.IsNullOrEmpty(PortalUrl))
                body += "\nSign in at " + PortalUrl;
            SendCustomerEmail(BrandingId, Email, Subject(BrandingId, emailsubject.Brand_WelcomeGuestUserSub), Html(body), true);
        }

        public static void SendWelcomeResellerApprove(HttpRequest Request, string ContactName, string CompanyName, string Email)
        {
            SendCustomerEmail(Guid.Empty, Email, Subject(Guid.Empty, emailsubject.Brand_WelcomeAdminSub),
                Html("Hello " + ContactName + ",\nthe partner account of " + CompanyName + " has been approved."), true);
        }

        public static Result SendSingleShareUserFileUploadNotification(Guid BrandingId, string subject, string ToEmail, string FromEmail, string FilePath)
        {
            Result ret = new Result();
            ret.Success = AsyncSendCustomerEmail(BrandingId, ToEmail, subject, Html(FilePath + " has been uploaded to your shared folder."), true, FromEmail, null) == 0;
            return ret;
        }

        public static Result SendMultipleShareUserFileUploadNotification(Guid BrandingId, string ToEmail, string FromEmail, string FileList)
        {
            string[] files = FileList.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Result ret = new Result();
            ret.Success = AsyncSendCustomerEmail(BrandingId, ToEmail, string.Format(Subject(BrandingId, emailsubject.Brand_NotifyUploadSubN), files.Length),
                Html("Uploaded to your shared folder:\n" + FileList), true, FromEmail, null) == 0;
            return ret;
        }

        public static void SendNotifyUploadNtification(Guid DomainId, string ToEmail, string Changes)
        {
            int count = Changes.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            SendCustomerEmail(DomainId, ToEmail, string.Format(Subject(DomainId, emailsubject.Brand_NotifyUploadSubN), count), Changes, true);
        }

        public static void SendFolderChangeNtification(Guid DomainId, string ToEmail, string Changes)
        {
            SendCustomerEmail(DomainId, ToEmail, GladBrandingMgr.GetProductName(DomainId) + " Folder Change Notification", Changes, true);
        }

        /// <summary>
        /// Tells ToEmail that FromEmail shared a file or folder with them, with the link to it.
        /// </summary>
        public static void SendShareFileEmail(Guid BrandingId, HttpRequest Request, string ToEmail, string FromEmail, string FirstName, string LastName,
            bool IsDir, string ShareTicket, bool IsPublic, string ShareName, string PortalUri, string DomainId, string Note, string CC, string Password,
            string LeftTime, string PathLocation, bool NeedPassword, string Language)
        {
            string link = PortalUri + "?peershare=" + HttpUtility.UrlEncode(ShareTicket) + "&e=" + HttpUtility.UrlEncode(ToEmail);
            string body = FirstName + " " + LastName + " (" + FromEmail + ") shared the " + (IsDir ? "folder " : "file ") + ShareName + " with you.\n" + link;
            if (!string.IsNullOrEmpty(LeftTime))
                body += "\nThe share expires in " + LeftTime + ".";
            if (!string.IsNullOrEmpty(Note))
                body += "\n" + Note;
            Guid domain;
            if (!Guid.TryParse(DomainId, out domain))
                domain = BrandingId;
            SendCustomerEmail(domain, ToEmail, Subject(domain, emailsubject.Brand_WelcomeShareSub), Html(body), true, null, CC);
        }
    }
}
