// ApiRest: the JSON client for the provider's CFDI status service.
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace CalveLin
{
    public class ApiRest
    {
        /// <summary>Posts the body as JSON with that Authorization header; the reply is parsed and read through dynamic members.</summary>
        public dynamic Post(string url, string body, string authorization)
        {
            using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
            {
                cliente.Headers[HttpRequestHeader.ContentType] = "application/json";
                cliente.Headers[HttpRequestHeader.Authorization] = authorization;
                return JsonConvert.DeserializeObject(cliente.UploadString(url, body));
            }
        }
    }
}
