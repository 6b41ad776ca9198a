/*
 * Saves the AWS access key id, secret access key and bucket name as cluster settings, for users
 * who pass the ReleasesAdminPage check. Each setting name and value is encrypted with
 * user.AccessTicket.Encrypt, then stored by user.ClusterSettings.AddOrUpdateSetting under
 * "cluster_factory". The text boxes are saved as entered, with no check for empty values.
 */
using user;
using System;

namespace reseller.ReleaseLannoLix
{
    public class UPDATEAWSCREDENTIALS : ReleasesAdminPage
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.WebControls.TextBox TxtAwsAccessKeyId;
        protected System.Web.UI.WebControls.TextBox TxtAwsSecretAccessKey;
        protected System.Web.UI.WebControls.TextBox TxtAwsBucketName;
        protected System.Web.UI.WebControls.Button btnSave;
        protected System.Web.UI.WebControls.Literal ltlOutput;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            user.ClusterSettings.AddOrUpdateSetting(user.AccessTicket.Encrypt("AwsAccessKeyId", EncryptOption.IncludeTrailingNull), user.AccessTicket.Encrypt(TxtAwsAccessKeyId.Text, EncryptOption.IncludeTrailingNull), "cluster_factory");
            user.ClusterSettings.AddOrUpdateSetting(user.AccessTicket.Encrypt("AwsSecretAccessKey", EncryptOption.IncludeTrailingNull), user.AccessTicket.Encrypt(TxtAwsSecretAccessKey.Text, EncryptOption.IncludeTrailingNull), "cluster_factory");
            user.ClusterSettings.AddOrUpdateSetting(user.AccessTicket.Encrypt("AwsBucketName", EncryptOption.IncludeTrailingNull), user.AccessTicket.Encrypt(TxtAwsBucketName.Text, EncryptOption.IncludeTrailingNull), "cluster_factory");
            // After the three saves, a script shows a confirmation and sends the top-level window
            // to AdminCreateRelease.aspx.
            ltlOutput.Text = "<script>alert('Saved Successfully');top.location.href='AdminCreateRelease.aspx';</script>";
        }
    }
}
