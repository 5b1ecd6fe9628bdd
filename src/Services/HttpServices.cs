/*
 * One static HttpClient with a 30-second timeout is shared by every instance. GetData adds the
 * data to the query string for GET and sends it as a form body otherwise. Request failures are
 * never thrown: each call invokes OnDataReceive once, before its task completes. It passes either
 * the response and its reason phrase, or null and the exception's message. Without a subscriber,
 * the result is lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace DrariRix.Services
{
    //Calls the company server and hands the response, or null and the error's message, to OnDataReceive.
    public class HttpServices
    {
        static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public delegate void DataReceiveHandler(HttpServices sender, HttpResponseMessage response, string message);
        public event DataReceiveHandler OnDataReceive;

        public Task GetData(string url)
        {
            return GetData(url, null, HttpMethod.Get);
        }

        public async Task GetData(string url, Dictionary<string, string> data, HttpMethod method)
        {
            HttpResponseMessage response = null;
            string message;

            try
            {
                if (method == HttpMethod.Get)
                {
                    if (data != null && data.Count > 0)
                        url += (url.Contains("?") ? "&" : "?") + string.Join("&", data.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value ?? string.Empty)}"));

                    response = await Client.GetAsync(url);
                }
                else
                {
                    response = await Client.SendAsync(new HttpRequestMessage(method, url) { Content = new FormUrlEncodedContent(data ?? new Dictionary<string, string>()) });
                }

                // A status that is not a success still arrives as a response, so the handlers must
                // check IsSuccessStatusCode. A timeout throws and arrives as null.
                message = response.ReasonPhrase;
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }

            OnDataReceive?.Invoke(this, response, message);
        }
    }
}
