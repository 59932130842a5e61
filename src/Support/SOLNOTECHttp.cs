using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Net = System.Net.Http;

namespace SOLNOTEC.Support
{
    /// <summary>content types a request body is sent as</summary>
    public static class HttpContent
    {
        /// <summary>a JSON body</summary>
        public const string TYPE_JSON = "application/json";
        /// <summary>a URL-encoded form body</summary>
        public const string TYPE_FORM = "application/x-www-form-urlencoded";
    }

    /// <summary>how the last request ended</summary>
    public enum HttpOutcome
    {
        /// <summary>no reply was had</summary>
        NoAnswer,
        /// <summary>a 2xx reply</summary>
        Succeeded,
        /// <summary>a reply refusing the credentials (401 or 403)</summary>
        Refused,
        /// <summary>any other reply</summary>
        Failed
    }

    /// <summary>
    /// blocking HTTP/HTTPS requests over one kept client; every call resets Answered, Succeeded, Status, Outcome and
    /// NoAnswerReason to describe that call alone
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        private readonly bool _acceptAnyCertificate;
        private readonly bool _keepAlive;
        private Net.HttpClient _client;
        private Version _version = new Version(1, 1);
        private string _contentType = HttpContent.TYPE_JSON;
        private int _timeout = 100;
        /// <summary>console feedback</summary>
        public Action<string> onConsole;
        /// <summary>unexpected request exception</summary>
        public Action<string, Exception> onException;
        /// <summary>whether the last call had a reply at all</summary>
        public bool Answered { get; private set; }
        /// <summary>whether the last call had a 2xx reply</summary>
        public bool Succeeded { get; private set; }
        /// <summary>the last reply's status code, 0 when no reply was had</summary>
        public int Status { get; private set; }
        /// <summary>how the last call ended</summary>
        public HttpOutcome Outcome { get; private set; }
        /// <summary>why the last call had no reply, empty when it had one</summary>
        public string NoAnswerReason { get; private set; } = string.Empty;

        /// <summary>
        /// a carrier, unlinked until Link
        /// </summary>
        /// <param name="acceptAnyCertificate">accept any server certificate rather than checking it</param>
        /// <param name="keepAlive">keep connections open between requests</param>
        public SOLNOTECHttp(bool acceptAnyCertificate, bool keepAlive)
        {
            _acceptAnyCertificate = acceptAnyCertificate;
            _keepAlive = keepAlive;
        }

        /// <summary>
        /// set up the client (replacing any earlier one)
        /// </summary>
        /// <param name="version">HTTP version, such as "HTTP/1.1"</param>
        /// <param name="timeout">seconds to wait for each reply</param>
        /// <param name="contentType">content type of a body posted without one</param>
        public void Link(string version, int timeout, string contentType)
        {
            // "HTTP/1.1" -> 1.1, "HTTP/2" -> 2.0; anything unreadable keeps 1.1
            string number = version == null ? string.Empty : version.Substring(version.IndexOf('/') + 1);
            _version = Version.TryParse(number.Contains(".") ? number : number + ".0", out Version parsed) ? parsed : new Version(1, 1);
            _timeout = timeout;
            _contentType = string.IsNullOrEmpty(contentType) ? HttpContent.TYPE_JSON : contentType;

            Net.HttpClientHandler handler = new Net.HttpClientHandler();
            if (_acceptAnyCertificate) handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;

            _client?.Dispose();
            _client = new Net.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeout) };
            _client.DefaultRequestHeaders.ConnectionClose = !_keepAlive;
        }

        /// <summary>
        /// GET an address
        /// </summary>
        /// <param name="address">the address</param>
        /// <param name="tries">attempts made while no reply is had</param>
        /// <returns>the reply's body, whatever its status; null when no reply was had</returns>
        public string getString(string address, int tries)
        {
            string text = null;
            for (int attempt = 0; attempt < Math.Max(1, tries); attempt++)
            {
                text = send(() => new Net.HttpRequestMessage(Net.HttpMethod.Get, address));
                if (Answered) break;
            }
            return text;
        }

        /// <summary>
        /// POST a body to an address
        /// </summary>
        /// <param name="address">the address</param>
        /// <param name="body">the body text</param>
        /// <param name="headers">extra request headers, or null</param>
        /// <param name="contentType">the body's content type; empty for the one given to Link</param>
        /// <returns>the reply's body, whatever its status; null when no reply was had</returns>
        public string postString(string address, string body, IDictionary<string, string> headers, string contentType)
        {
            return send(() =>
            {
                Net.HttpRequestMessage request = new Net.HttpRequestMessage(Net.HttpMethod.Post, address)
                {
                    Content = new Net.StringContent(body ?? string.Empty, Encoding.UTF8, string.IsNullOrEmpty(contentType) ? _contentType : contentType)
                };
                if (headers != null)
                    foreach (KeyValuePair<string, string> header in headers)
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                return request;
            });
        }

        /// <summary>
        /// URL-encode name and value pairs as a form body
        /// </summary>
        /// <param name="pairs">name, value, name, value...</param>
        /// <returns>name=value&amp;name=value...</returns>
        public static string form(string[] pairs)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (text.Length > 0) text.Append('&');
                text.Append(Uri.EscapeDataString(pairs[i] ?? string.Empty)).Append('=').Append(Uri.EscapeDataString(pairs[i + 1] ?? string.Empty));
            }
            return text.ToString();
        }

        // one request: resets the outcome, then records this one's
        private string send(Func<Net.HttpRequestMessage> build)
        {
            Answered = false;
            Succeeded = false;
            Status = 0;
            Outcome = HttpOutcome.NoAnswer;
            NoAnswerReason = string.Empty;

            try
            {
                using (Net.HttpRequestMessage request = build())
                {
                    request.Version = _version;
                    return sendAsync(request).GetAwaiter().GetResult();
                }
            }
            catch (Exception e) when (e is Net.HttpRequestException || e is OperationCanceledException)
            {
                // a cancellation here is the client's timeout
                NoAnswerReason = e is OperationCanceledException ? "no reply within " + _timeout + " seconds" : innermost(e).Message;
                onConsole?.Invoke("http: no answer - " + NoAnswerReason);
                return null;
            }
            catch (Exception e)
            {
                NoAnswerReason = innermost(e).Message;
                onException?.Invoke("http: request failed", e);
                return null;
            }
        }

        private async Task<string> sendAsync(Net.HttpRequestMessage request)
        {
            using (Net.HttpResponseMessage response = await _client.SendAsync(request).ConfigureAwait(false))
            {
                Answered = true;
                Status = (int)response.StatusCode;
                Succeeded = response.IsSuccessStatusCode;
                Outcome = Succeeded ? HttpOutcome.Succeeded : Status == 401 || Status == 403 ? HttpOutcome.Refused : HttpOutcome.Failed;
                // a refusal's body is handed back too: it may say why
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        private static Exception innermost(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }

        /// <summary>close the client and its connections</summary>
        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
