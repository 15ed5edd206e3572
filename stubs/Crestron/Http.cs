// Stand-in for the Crestron SIMPL# SDK (Crestron.SimplSharp.Net.Http and .Net.Https), which only exists on a Crestron processor.
// The clients do real HTTP by handing on to System.Net.Http; the server hands on to HttpListener.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Crestron.SimplSharp.Net.Http
{
    public enum RequestType
    {
        Get,
        Post,
        Put,
        Delete
    }

    /// <summary>
    /// This stub only stores the URL string and gives it back from ToString, where the SDK's
    /// UrlParser also splits the URL into parts such as host, port and path.
    /// </summary>
    public class UrlParser
    {
        private readonly string _url;

        public UrlParser(string url)
        {
            _url = url;
        }

        public override string ToString()
        {
            return _url;
        }
    }

    public class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }

    /// <summary>A request's or a response's headers, in the order they were set.</summary>
    public class HttpHeaders : IEnumerable
    {
        internal readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();

        public string ContentType { get; set; }

        public string FirstHeader { get; internal set; }

        public void SetHeaderValue(string name, string value)
        {
            Values.RemoveAll(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase));
            Values.Add(new KeyValuePair<string, string>(name, value));
        }

        protected virtual HttpHeader MakeHeader(string name, string value)
        {
            return new HttpHeader(name, value);
        }

        public IEnumerator GetEnumerator()
        {
            return Values.Select(pair => MakeHeader(pair.Key, pair.Value)).GetEnumerator();
        }
    }

    /// <summary>What the Http and Https requests share.</summary>
    public abstract class ClientRequest<TRequestType, THeaders> where THeaders : HttpHeaders, new()
    {
        protected ClientRequest()
        {
            Header = new THeaders();
        }

        public UrlParser Url { get; set; }

        public TRequestType RequestType { get; set; }

        public byte[] ContentBytes { get; set; }

        public string ContentString { get; set; }

        public THeaders Header { get; private set; }
    }

    /// <summary>What the Http and Https responses share.</summary>
    public abstract class ClientResponse<THeaders> where THeaders : HttpHeaders, new()
    {
        internal ClientResponse(HttpTransport.Answer answer)
        {
            Code = answer.Code;
            ContentBytes = answer.Body;
            Header = new THeaders();
            Header.FirstHeader = answer.FirstLine;
            Header.Values.AddRange(answer.Headers);
        }

        public int Code { get; private set; }

        public THeaders Header { get; private set; }

        public byte[] ContentBytes { get; private set; }

        public string ContentString
        {
            get { return Encoding.UTF8.GetString(ContentBytes); }
        }
    }

    public class HttpClientRequest : ClientRequest<RequestType, HttpHeaders>
    {
    }

    public class HttpClientResponse : ClientResponse<HttpHeaders>
    {
        internal HttpClientResponse(HttpTransport.Answer answer) : base(answer)
        {
        }
    }

    public class HttpException : Exception
    {
        public HttpException(string message, HttpClientResponse response) : base(message)
        {
            Response = response;
        }

        public HttpClientResponse Response { get; private set; }
    }

    /// <summary>What the Http and Https clients share: an error status is a response, a failure to reach the server throws.</summary>
    public abstract class ClientBase
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string UserAgent { get; set; }
        public bool KeepAlive { get; set; }
        public string Accept { get; set; }
        public int Timeout { get; set; }
        public bool TimeoutEnabled { get; set; }

        internal HttpTransport.Answer Send<TRequestType, THeaders>(ClientRequest<TRequestType, THeaders> request,
            bool skipCertificateCheck) where THeaders : HttpHeaders, new()
        {
            return HttpTransport.Send(request.RequestType.ToString(), request.Url.ToString(), request.Header,
                request.ContentBytes, request.ContentString, UserName, Password, UserAgent, Accept, KeepAlive,
                TimeoutEnabled ? Timeout : 0, skipCertificateCheck);
        }
    }

    public class HttpClient : ClientBase
    {
        public HttpClientResponse Dispatch(HttpClientRequest request)
        {
            try
            {
                return new HttpClientResponse(Send(request, false));
            }
            catch (Exception e)
            {
                throw new HttpException(e.Message, null);
            }
        }
    }

    /// <summary>Sends one request through System.Net.Http for both the Http and the Https client.</summary>
    internal static class HttpTransport
    {
        internal class Answer
        {
            public int Code;
            public string FirstLine;
            public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
            public byte[] Body;
        }

        internal static Answer Send(string method, string url, HttpHeaders headers, byte[] bytes, string text,
            string userName, string password, string userAgent, string accept, bool keepAlive, int timeoutSeconds,
            bool skipCertificateCheck)
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            if (skipCertificateCheck)
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
            using (var client = new System.Net.Http.HttpClient(handler))
            {
                if (timeoutSeconds > 0)
                    client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                var message = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), url);
                if (bytes != null)
                    message.Content = new ByteArrayContent(bytes);
                else if (text != null)
                    message.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(text));
                if (userName != null)
                    message.Headers.TryAddWithoutValidation("Authorization",
                        "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password)));
                if (!string.IsNullOrEmpty(userAgent))
                    message.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                if (!string.IsNullOrEmpty(accept))
                    message.Headers.TryAddWithoutValidation("Accept", accept);
                message.Headers.ConnectionClose = !keepAlive;
                var all = new List<KeyValuePair<string, string>>(headers.Values);
                if (headers.ContentType != null)
                    all.Add(new KeyValuePair<string, string>("Content-Type", headers.ContentType));
                foreach (KeyValuePair<string, string> header in all)
                {
                    try
                    {
                        message.Headers.Remove(header.Key);
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        continue;
                    }
                    catch (InvalidOperationException)
                    {
                        // a content header
                    }
                    if (message.Content == null)
                        message.Content = new ByteArrayContent(new byte[0]);
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (HttpResponseMessage response = client.Send(message))
                {
                    var answer = new Answer();
                    answer.Code = (int)response.StatusCode;
                    answer.FirstLine = "HTTP/" + response.Version + " " + answer.Code + " " + response.ReasonPhrase;
                    foreach (var header in response.Headers.NonValidated.Concat(response.Content.Headers.NonValidated))
                        answer.Headers.Add(new KeyValuePair<string, string>(header.Key, string.Join(", ", header.Value)));
                    answer.Body = response.Content.ReadAsByteArrayAsync().Result;
                    return answer;
                }
            }
        }
    }

    public delegate void OnHttpRequestHandler(object sender, OnHttpRequestArgs args);

    public class HttpServerRequest
    {
        public string Path { get; internal set; }

        public string ContentString { get; internal set; }
    }

    public class HttpServerResponse
    {
        public HttpServerResponse()
        {
            Code = 200;
        }

        public int Code { get; set; }

        public string ContentString { get; set; }
    }

    public class OnHttpRequestArgs : EventArgs
    {
        public OnHttpRequestArgs()
        {
            Request = new HttpServerRequest();
            Response = new HttpServerResponse();
        }

        public HttpServerRequest Request { get; private set; }

        public HttpServerResponse Response { get; private set; }
    }

    /// <summary>Raises OnHttpRequest for each request on its port and answers with what the handler set.</summary>
    public class HttpServer
    {
        private HttpListener _listener;

        public int Port { get; set; }

        public event OnHttpRequestHandler OnHttpRequest;

        public void Open()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://*:" + Port + "/");
            _listener.Start();
            _listener.BeginGetContext(OnContext, _listener);
        }

        private void OnContext(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnContext, listener);
            }
            catch (Exception)
            {
                return; // closed
            }
            var args = new OnHttpRequestArgs();
            args.Request.Path = context.Request.Url.AbsolutePath;
            using (var reader = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8))
                args.Request.ContentString = reader.ReadToEnd();
            if (OnHttpRequest != null)
                OnHttpRequest(this, args);
            context.Response.StatusCode = args.Response.Code;
            byte[] body = Encoding.UTF8.GetBytes(args.Response.ContentString ?? "");
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Close()
        {
            if (_listener != null)
                _listener.Close();
            _listener = null;
        }
    }
}

namespace Crestron.SimplSharp.Net.Https
{
    using Crestron.SimplSharp.Net.Http;

    public enum RequestType
    {
        Get,
        Post,
        Put,
        Delete
    }

    public class HttpsHeader : HttpHeader
    {
        public HttpsHeader(string name, string value) : base(name, value)
        {
        }
    }

    public class HttpsHeaders : HttpHeaders
    {
        protected override HttpHeader MakeHeader(string name, string value)
        {
            return new HttpsHeader(name, value);
        }
    }

    public class HttpsClientRequest : ClientRequest<RequestType, HttpsHeaders>
    {
    }

    public class HttpsClientResponse : ClientResponse<HttpsHeaders>
    {
        internal HttpsClientResponse(HttpTransport.Answer answer) : base(answer)
        {
        }
    }

    public class HttpsException : Exception
    {
        public HttpsException(string message, HttpsClientResponse response) : base(message)
        {
            Response = response;
        }

        public HttpsClientResponse Response { get; private set; }
    }

    /// <summary>The Https client; HostVerification and PeerVerification false skip the certificate checks.</summary>
    public class HttpsClient : ClientBase
    {
        public HttpsClient()
        {
            HostVerification = true;
            PeerVerification = true;
        }

        public bool HostVerification { get; set; }
        public bool PeerVerification { get; set; }

        public HttpsClientResponse Dispatch(HttpsClientRequest request)
        {
            try
            {
                return new HttpsClientResponse(Send(request, !HostVerification && !PeerVerification));
            }
            catch (Exception e)
            {
                throw new HttpsException(e.Message, null);
            }
        }
    }
}
