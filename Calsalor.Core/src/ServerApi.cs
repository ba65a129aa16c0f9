using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calsalor.Core
{
    // =====================================================================
    // Bayi panelinin çevrimdışı çalar API'si — JSON gider, JSON gelir.
    // Ağ hataları fırlatılır; her çağıran kendisi yakalar.
    // =====================================================================
    public static class ServerApi
    {
        // CALSALOR_SUNUCU set iken (ör. test sunucusu) o adres kullanılır.
        public static string BaseUrl { get; } = (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALSALOR_SUNUCU"))
            ? Environment.GetEnvironmentVariable("CALSALOR_SUNUCU") : "https://dalgases.example").TrimEnd('/');

        static readonly HttpClient Api = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Parça, kapak ve anons dosyalarını indiren istemci.</summary>
        public static HttpClient Media { get; } = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public sealed class Result
        {
            public int Status { get; set; }
            public string Error { get; set; }
            public JToken Body { get; set; }
        }

        public static async Task<Result> SendAsync(HttpMethod method, string path, string token, object body = null)
        {
            using (var req = new HttpRequestMessage(method, BaseUrl + path))
            {
                if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null) req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (var resp = await Api.SendAsync(req).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JToken json = null;
                    try { json = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text); }
                    catch (JsonException) { }
                    return new Result
                    {
                        Status = (int)resp.StatusCode,
                        Error = json is JObject o ? (string)o["error"] : null,
                        Body = json,
                    };
                }
            }
        }
    }
}
