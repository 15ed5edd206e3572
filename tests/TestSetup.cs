using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Debug settings and the console are global: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Janus.Tests
{
    /// <summary>Helpers shared by the tests.</summary>
    static class Wait
    {
        /// <summary>Polls the condition until it holds or the time runs out.</summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                lock (Sync)
                {
                    if (condition())
                        return true;
                }
                Thread.Sleep(20);
            }
            lock (Sync)
                return condition();
        }

        /// <summary>Guards lists that callbacks fill from other threads.</summary>
        public static readonly object Sync = new object();
    }

    /// <summary>Captures what is written to the console while it is in use.</summary>
    sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter _original = Console.Out;
        private readonly StringWriter _writer = new StringWriter();

        public ConsoleCapture()
        {
            Console.SetOut(TextWriter.Synchronized(_writer));
        }

        public string Text
        {
            get { return _writer.ToString(); }
        }

        public void Dispose()
        {
            Console.SetOut(_original);
        }
    }
}

namespace Janus.Tests
{
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;

    /// <summary>A loopback TLS server with a self-signed certificate; each connection is served by the test's code.</summary>
    sealed class TlsPeer : IDisposable
    {
        public readonly int Port;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public TlsPeer(Action<SslStream> serve)
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                Certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
            }
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = _listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Task.Run(() =>
                    {
                        using (client)
                        using (var ssl = new SslStream(client.GetStream()))
                        {
                            try
                            {
                                ssl.AuthenticateAsServer(Certificate);
                                serve(ssl);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    });
                }
            });
        }

        public X509Certificate2 Certificate { get; private set; }

        /// <summary>Reads up to the blank line that ends a request's head.</summary>
        public static string ReadHead(System.IO.Stream stream)
        {
            var head = new System.Text.StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    break;
                head.Append((char)b);
            }
            return head.ToString();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
