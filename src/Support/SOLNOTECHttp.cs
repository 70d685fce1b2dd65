/*
 * A blocking HTTP client on one base URL. Each request records whether an answer came, its status
 * and response, or why nothing came, so the caller reads the outcome after the call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly HttpClient client;
        private readonly bool keepAlive;
        private string baseUrl = string.Empty;

        /// <param name="allowRedirect">Follows redirects.</param>
        /// <param name="keepAlive">Keeps the connection open between requests.</param>
        public SOLNOTECHttp(bool allowRedirect, bool keepAlive)
        {
            this.keepAlive = keepAlive;
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = allowRedirect });
        }

        /// <summary>A response came, whatever its status.</summary>
        public bool Answered { get; private set; }
        /// <summary>A response with a 2xx status came.</summary>
        public bool Succeeded { get; private set; }
        public int Status { get; private set; }
        /// <summary>Why no response came.</summary>
        public string NoAnswerReason { get; private set; } = string.Empty;
        public HttpResponseMessage Response { get; private set; }

        /// <summary>
        /// Sets the base URL that routes are appended to, the timeout, and the content type that
        /// is accepted.
        /// </summary>
        public void Link(string url, int timeoutSeconds, string contentType)
        {
            baseUrl = url ?? string.Empty;
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
        }

        public void AddBearerAuthentication(string token)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// The body, or null when no answer came after the given number of tries.
        /// </summary>
        public string getString(string route, int tries)
        {
            string body;
            int tried = 0;
            do body = send(new HttpRequestMessage(HttpMethod.Get, baseUrl + route));
            while (!Answered && ++tried < tries);
            return body;
        }

        public string putString(string route, string body, Dictionary<string, string> headers, string contentType)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, baseUrl + route)
            {
                Content = new StringContent(body ?? string.Empty, Encoding.UTF8, contentType)
            };
            if (headers != null) foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return send(request);
        }

        private string send(HttpRequestMessage request)
        {
            onConsole?.Invoke("SOLNOTECHttp " + request.Method + " " + request.RequestUri);
            Answered = false; Succeeded = false; Status = 0; NoAnswerReason = string.Empty;
            Response?.Dispose(); Response = null;
            try
            {
                request.Headers.ConnectionClose = !keepAlive;
                HttpResponseMessage response = client.Send(request);
                Response = response;
                Status = (int)response.StatusCode;
                Succeeded = response.IsSuccessStatusCode;
                Answered = true;
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (HttpRequestException ex) { NoAnswerReason = ex.Message; }
            catch (TaskCanceledException) { NoAnswerReason = "timed out"; }
            catch (Exception ex) { NoAnswerReason = ex.Message; onException?.Invoke("SOLNOTECHttp.send", ex); }
            finally { request.Dispose(); }
            return null;
        }

        public void Dispose()
        {
            client.Dispose();
            Response?.Dispose();
        }
    }
}
