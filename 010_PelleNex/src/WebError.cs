using Newtonsoft.Json;

namespace PelleNex
{
    //error body of a local web server reply
    public class WebError
    {
        public WebError()
        {
            Message = "";
        }

        public WebError(string message)
        {
            Message = message;
        }

        [JsonProperty("message")]
        public string Message { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
