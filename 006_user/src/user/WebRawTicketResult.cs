/*
 * Unwraps an optional GetRawWebAppTicketResult object before base parsing, and on success with a
 * non-null Context sets Reason to the raw web app portal path with Context as its t parameter.
 */
using System;
using System.Collections.Generic;


namespace user
{
    public class WebRawTicketResult : Result
    {
        public override void FromJson(Dictionary<string, object> JsonObj)
        {
            String itemName = "GetRawWebAppTicketResult";

            if (JsonObj.ContainsKey(itemName))
                JsonObj = JsonObj["GetRawWebAppTicketResult"] as Dictionary<string, object>;

            base.FromJson(JsonObj);

            if (Success)
            {
                if (this.Context != null)
                    this.Reason = "/portal/RawWebAppPage.aspx?t=" + Context; 
            }
        }
    }
}
