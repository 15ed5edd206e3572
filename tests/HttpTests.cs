/*
 * Tests the HTTP layer against loopback peers: the HTTPClient verbs with headers, Basic auth,
 * Digest auth and cookies, error events when the server cannot be reached, the HTTPS certificate
 * check, message handler routing, the HTTPMsg path and HTTPServer. HttpPeer records each request
 * and its body under Wait.Sync and answers through a replaceable Answer delegate. That delegate
 * may set the status and headers before it returns the body. RoutingHandler and BodyHandler are
 * message handlers that record what reaches their overrides, so the order of responses can be
 * compared as strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace Janus.Tests
{
    /// <summary>A loopback HTTP server that records each request and answers as the test says.</summary>
    sealed class HttpPeer : IDisposable
    {
        /// <summary>
        /// The port is chosen in the field initialiser, before the constructor builds the listener
        /// prefix from it.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly List<HttpListenerRequest> Requests = new List<HttpListenerRequest>();
        public readonly List<string> Bodies = new List<string>();
        /// <summary>
        /// Answer runs on the serving thread after the request is recorded. Its return value
        /// becomes the UTF-8 response body.
        /// </summary>
        public Func<HttpListenerRequest, HttpListenerResponse, string> Answer = (request, response) => "hello";
        private readonly HttpListener _listener = new HttpListener();

        public HttpPeer()
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            // Serve runs on a pool thread and handles one request at a time.
            Task.Run(Serve);
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose closes the listener, which ends the loop.
                    return;
                }
                // The body is read before recording, so Bodies[i] always belongs to Requests[i].
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (Wait.Sync)
                {
                    Requests.Add(context.Request);
                    Bodies.Add(body);
                }
                // Answer is called before anything is written, because status and headers can no
                // longer change once output starts.
                byte[] answer = Encoding.UTF8.GetBytes(Answer(context.Request, context.Response));
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class HTTPClientTests : IDisposable
    {
        private readonly HttpPeer _peer = new HttpPeer();

        public void Dispose()
        {
            _peer.Dispose();
        }

        private static string Md5(string text)
        {
            // Gives lowercase hex MD5, the form that Digest hashes are combined in.
            return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void SendsEachMethodWithHeadersBodyAndBasicAuth()
        {
            // Echoing the method lets each call's return value show which verb arrived.
            _peer.Answer = (request, response) => request.HttpMethod + " answered";
            var client = new HTTPClient();
            client.Initialise("user", "secret");
            // Accept and the custom header reach the server as given, and Content-Type becomes the
            // POST's content type.
            var headers = new Dictionary<string, string> { { "X-Custom", "1" }, { "Accept", "text/plain" }, { "Content-Type", "application/json" } };

            Assert.Equal("GET answered", client.GetRequest(_peer.Url("/get?q=1"), headers));
            Assert.Equal("POST answered", client.PostRequest(_peer.Url("/post"), "{\"a\":1}", headers));
            Assert.Equal("PUT answered", client.PutRequest(_peer.Url("/put"), "data"));
            Assert.Equal("DELETE answered", client.DeleteRequest(_peer.Url("/delete"), null));

            Assert.Equal(new[] { "GET", "POST", "PUT", "DELETE" }, _peer.Requests.Select(r => r.HttpMethod));
            Assert.Equal("/get?q=1", _peer.Requests[0].RawUrl);
            Assert.Equal("1", _peer.Requests[0].Headers["X-Custom"]);
            Assert.Equal("text/plain", _peer.Requests[0].Headers["Accept"]);
            Assert.Equal("application/json", _peer.Requests[1].ContentType);
            Assert.Equal("{\"a\":1}", _peer.Bodies[1]);
            Assert.Equal("data", _peer.Bodies[2]);
            // The Basic credentials from Initialise go on a DELETE that was given no headers.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")), _peer.Requests[3].Headers["Authorization"]);
        }

        [Fact]
        public void AnswersADigestChallengeAndKeepsTheSessionCookie()
        {
            string authorization = null;
            // The peer answers by header: any Cookie gets "with cookie", a request without Digest
            // gets a 401 challenge, and a Digest request is recorded and given a session cookie.
            _peer.Answer = (request, response) =>
            {
                if (request.Headers["Cookie"] != null)
                    return "with cookie";
                if (request.Headers["Authorization"] == null || !request.Headers["Authorization"].StartsWith("Digest"))
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Digest realm=\"amp\", nonce=\"bjBuY2U=\", qop=\"auth\"");
                    return "";
                }
                authorization = request.Headers["Authorization"];
                response.AddHeader("Set-Cookie", "session_id=YWJj==; Path=/");
                return "welcome";
            };
            var client = new HTTPClient();
            client.Initialise("admin", "pw", "application/json");

            // A single call must meet the 401, answer the Digest challenge and return "welcome".
            Assert.Equal("welcome", client.PostRequest(_peer.Url("/secure"), "{}", null));
            // The fields are split on commas and on the first '='. This works because no field
            // value here contains a comma.
            var fields = authorization.Substring("Digest ".Length).Split(',')
                .Select(f => f.Split(new[] { '=' }, 2)).ToDictionary(f => f[0], f => f[1].Trim('"'));
            // With qop=auth the response is MD5(HA1:nonce:nc:cnonce:auth:HA2), where HA1 =
            // MD5(user:realm:password) and HA2 = MD5(method:uri). nc and cnonce are taken from the
            // client's own header.
            string ha1 = Md5("admin:amp:pw"), ha2 = Md5("POST:/secure");
            Assert.Equal(Md5(ha1 + ":bjBuY2U=:" + fields["nc"] + ":" + fields["cnonce"] + ":auth:" + ha2), fields["response"]);

            // The stored session cookie is added after the caller's cookie, joined with ";" and no
            // space. The content type from Initialise is still applied.
            Assert.Equal("with cookie", client.PostRequest(_peer.Url("/next"), "{}", new Dictionary<string, string> { { "Cookie", "theme=dark" } }));
            Assert.Equal("theme=dark;session_id=YWJj==", _peer.Requests.Last().Headers["Cookie"]);
            Assert.Equal("application/json", _peer.Requests.Last().ContentType);
        }

        [Fact]
        public void ReportsAServerThatCannotBeReached()
        {
            var client = new HTTPClient();
            var errors = new List<string>();
            client.onHttpError += (code, content) => errors.Add("onHttpError " + code);
            client.onReceivedHttpError += (request, code, content) => errors.Add("onReceivedHttpError " + code + " " + request.Url);
            // A port that was just freed refuses the connection. The call returns null and raises
            // both events with -1, onHttpError first.
            string url = "http://127.0.0.1:" + HttpPeer.FreePort() + "/";

            Assert.Null(client.GetRequest(url, null));
            Assert.Equal(new[] { "onHttpError -1", "onReceivedHttpError -1 " + url }, errors);
        }

        [Fact]
        public void HttpsClientTalksOnlyToAServerWithATrustedCertificate()
        {
            using (var peer = new StreamPeer(true))
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                var client = new HTTPSClient();
                client.Initialise("application/json");
                string url = "https://localhost:" + peer.Port + "/tls", head = null;
                Action serve = () =>
                {
                    using (System.IO.Stream stream = peer.Accept())
                    {
                        head = StreamPeer.ReadHead(stream);
                        byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\nsecured");
                        stream.Write(reply, 0, reply.Length);
                    }
                };
                Task.Run(serve);
                // While the peer's certificate is not in the trusted root store, the client
                // returns null instead of a body.
                Assert.Null(client.GetRequest(url, null)); // the certificate is not trusted

                // The certificate is trusted only for the current user, and the finally block
                // removes it even if an assertion fails.
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2 trusted = X509CertificateLoader.LoadCertificate(peer.Certificate.RawData);
                store.Add(trusted);
                try
                {
                    // The request runs on another task while the test thread accepts and serves
                    // it, so head can be checked once serve returns.
                    Task<string> answer = Task.Run(() => client.GetRequest(url, null));
                    serve();
                    Assert.StartsWith("GET /tls HTTP/1.1", head);
                    Assert.Equal("secured", answer.Result);
                }
                finally
                {
                    store.Remove(trusted);
                }
            }
        }
    }

    /// <summary>A MessageHandlerHTTP that records which callback each response reached.</summary>
    class RoutingHandler : MessageHandlerHTTP
    {
        public readonly List<string> Calls = new List<string>();

        /// <summary>
        /// Wraps the request in a MessageItem and puts it on the handler's queue.
        /// </summary>
        public void Send(HTTPReq request)
        {
            AddMessage(new MessageItem(request));
        }

        protected override void OnHttpOk(MessageItem lastSent, HTTPResp response) { Calls.Add("Ok " + response.StatusCode + " " + response.getBody()); }
        protected override void OnHttpRedirect(MessageItem lastSent, HTTPResp response) { Calls.Add("Redirect " + response.StatusCode); }
        protected override void OnHttpClientError(MessageItem lastSent, HTTPResp response) { Calls.Add("ClientError " + response.StatusCode); }
        protected override void OnHttpServerError(MessageItem lastSent, HTTPResp response) { Calls.Add("ServerError " + response.StatusCode); }
        protected override void OnGeneralError(MessageItem lastSent, HTTPReq request, int statusCode, string content) { Calls.Add("GeneralError " + statusCode); }
    }

    /// <summary>A MessageHandler given the deprecated HTTPMsg: each response body comes back as input.</summary>
    class BodyHandler : Janus.MessageHandler.MessageHandler
    {
        public readonly List<string> Bodies = new List<string>();

        public void Send(object message)
        {
            AddMessage(new MessageItem(message));
        }

        /// <summary>
        /// Each non-empty body is recorded and "" is returned. Empty input is not recorded and
        /// gives null.
        /// </summary>
        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;
            if (inputBuffer.Length == 0)
                return null;
            Bodies.Add(inputBuffer);
            return "";
        }
    }

    public class MessageHandlerHTTPTests : IDisposable
    {
        private readonly HttpPeer _peer = new HttpPeer();

        public void Dispose()
        {
            _peer.Dispose();
        }

        [Fact]
        public void RoutesResponsesByStatusClassAndMovesTheQueueOn()
        {
            _peer.Answer = (request, response) =>
            {
                response.StatusCode = int.Parse(request.Url.AbsolutePath.Substring(1));
                if (response.StatusCode == 302)
                    response.RedirectLocation = "/elsewhere";
                return "body" + response.StatusCode;
            };
            var handler = new RoutingHandler();
            handler.Initialize(new HTTPClient());
            handler.OpenComms();
            // The assertion follows at once, with no wait, so each response must be handled before
            // Send returns. The 302 reaches Redirect, so the redirect is not followed.
            foreach (string code in new[] { "200", "302", "404", "503" })
                handler.Send(new HTTPReq(HTTPReq.GET, _peer.Url("/" + code)));
            // The last request goes to a port with no listener and must reach OnGeneralError with
            // -1.
            handler.Send(new HTTPReq(HTTPReq.GET, "http://127.0.0.1:" + HttpPeer.FreePort() + "/"));

            Assert.Equal(new[] { "Ok 200 body200", "Redirect 302", "ClientError 404", "ServerError 503", "GeneralError -1" }, handler.Calls);
            handler.Dispose();
        }

        [Fact]
        public void DeprecatedHttpMsgThroughMessageHandler()
        {
            _peer.Answer = (request, response) => request.HttpMethod + " " + request.Url.AbsolutePath;
            var handler = new BodyHandler();
            handler.Initialize(new HTTPClient());
            handler.OpenComms();
            // A POST with data and a GET with neither Data nor Headers both go through the HTTPMsg
            // path.
            handler.Send(new HTTPMsg { Method = HTTPMsg.POST, Url = _peer.Url("/one"), Data = "x", Headers = new Dictionary<string, string>() });
            handler.Send(new HTTPMsg { Method = HTTPMsg.GET, Url = _peer.Url("/two") });
            Assert.Equal(new[] { "POST /one", "GET /two" }, handler.Bodies);
            Assert.Equal("x", _peer.Bodies[0]);
            handler.Dispose();
        }
    }

    public class HTTPServerTests
    {
        class Echo : IServerRequestHandler
        {
            public void HandleResponse(global::Crestron.SimplSharp.Net.Http.OnHttpRequestArgs e)
            {
                // Echo replies 201 with the request path and body, which shows both reached the
                // handler.
                e.Response.Code = 201;
                e.Response.ContentString = "echo " + e.Request.Path + " " + e.Request.ContentString;
            }
        }

        [Fact]
        public void AnswersThroughEitherHandlerUntilStopped()
        {
            int port = HttpPeer.FreePort();
            var server = new HTTPServer();
            server.Initialise(port, new Echo());
            using (var client = new System.Net.Http.HttpClient())
            {
                var response = client.PostAsync("http://127.0.0.1:" + port + "/path", new System.Net.Http.StringContent("hi")).Result;
                Assert.Equal(201, (int)response.StatusCode);
                Assert.Equal("echo /path hi", response.Content.ReadAsStringAsync().Result);
                // After StopListener the port no longer answers, so the next request throws.
                server.StopListener();
                Assert.ThrowsAny<Exception>(() => client.GetAsync("http://127.0.0.1:" + port + "/").Result);

                int port2 = HttpPeer.FreePort();
                var server2 = new HTTPServer();
                // This Initialise overload takes a delegate instead of an IServerRequestHandler.
                server2.Initialise(port2, (sender, e) => { e.Response.Code = 404; e.Response.ContentString = "none at " + e.Request.Path; });
                response = client.GetAsync("http://127.0.0.1:" + port2 + "/x").Result;
                Assert.Equal(404, (int)response.StatusCode);
                Assert.Equal("none at /x", response.Content.ReadAsStringAsync().Result);
                server2.StopListener();
            }
        }
    }
}
