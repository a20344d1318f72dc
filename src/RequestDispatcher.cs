using System.Net;
using Newtonsoft.Json;

namespace HorizonShippingApp
{
    /// <summary>
    /// Answers the shipping web page or browser extension with the client id
    /// under which this scale's readings reach the server
    /// </summary>
    public static class RequestDispatcher
    {
        public static string Handler(HttpListenerRequest request)
        {
            // The request is ignored, so every path and method gets the same JSON:
            // {"clientId":"<id>"}.
            return JsonConvert.SerializeObject(new { clientId = AppSettings.GetUniquieId() });
        }
    }
}
