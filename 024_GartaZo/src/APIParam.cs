/*
 * Holds one form field and renders it as a URL-encoded key=value pair for a POST body.
 */
using System.Web;

namespace GartaZo
{
    public class APIParam
    {
        private string key, value;

        public string Key
        {
            get { return key; }

        }
        public string Value
        {
            get { return value; }

        }

        public APIParam(string key, string value)
        {
            this.key = key;
            this.value = value;
        }

        public override string ToString()
        {
            // A null or empty value gives an empty string, which MakeParameterPOSTString skips, so
            // the field is left out.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            else
                return HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(value);
        }

    }

}
