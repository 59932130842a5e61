// PLACEHOLDER -- to be replaced
using System;
using System.Collections.Generic;
namespace SOLNOTEC.Support
{
    public static class HttpContent { public const string TYPE_JSON = "application/json"; public const string TYPE_FORM = "application/x-www-form-urlencoded"; }
    public enum HttpOutcome { NoAnswer, Succeeded, Refused, Failed }
    public class SOLNOTECHttp : IDisposable
    {
        public SOLNOTECHttp(bool acceptAnyCertificate, bool keepAlive) { }
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public void Link(string version, int timeout, string contentType) { }
        public string getString(string address, int tries) => throw new NotImplementedException();
        public string postString(string address, string body, IDictionary<string, string> headers, string contentType) => throw new NotImplementedException();
        public static string form(string[] pairs) => throw new NotImplementedException();
        public bool Answered { get; private set; }
        public bool Succeeded { get; private set; }
        public int Status { get; private set; }
        public HttpOutcome Outcome { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;
        public void Dispose() { }
    }
}
