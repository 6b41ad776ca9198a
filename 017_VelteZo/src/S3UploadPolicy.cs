using System;
using System.Security.Cryptography;
using System.Text;

namespace VelteZo
{
    /// <summary>
    /// The policy and signature of a browser form upload (POST) to the bucket: the form may put one
    /// object, under the given key, with a private ACL and the given content type, for the given
    /// minutes. The signature is the base64 HMAC-SHA1 of the base64 policy with the secret key.
    /// </summary>
    public class S3UploadPolicy
    {
        // The form's success_action_redirect: empty, so the service answers the browser's POST itself.
        public static string success_redirect = "";

        public string PolicyString;
        public string PolicySignature;

        public S3UploadPolicy(string SecretKey, string Bucket, string Key, int Minutes, string ContentType)
        {
            StringBuilder policy = new StringBuilder();
            policy.Append("{\"expiration\": \"").Append(DateTime.UtcNow.AddMinutes(Minutes).ToString("yyyy-MM-ddTHH:mm:ss.fffZ")).Append("\",");
            policy.Append("\"conditions\": [{\"bucket\": \"").Append(Bucket).Append("\"},");
            policy.Append("{\"key\": \"").Append(Key).Append("\"},");
            policy.Append("{\"acl\": \"private\"},");
            policy.Append("{\"success_action_redirect\": \"").Append(success_redirect).Append("\"}");
            if (!String.IsNullOrEmpty(ContentType))
                policy.Append(",{\"Content-Type\": \"").Append(ContentType).Append("\"}");
            policy.Append("]}");

            PolicyString = Convert.ToBase64String(Encoding.UTF8.GetBytes(policy.ToString()));
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(SecretKey)))
            {
                PolicySignature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(PolicyString)));
            }
        }
    }
}
