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
                // The condition runs under Sync so it reads the lists while no callback can be
                // adding to them.
                lock (Sync)
                {
                    if (condition())
                        return true;
                }
                Thread.Sleep(20);
            }
            // One last check after the deadline, so a condition that came true during the final
            // sleep still counts.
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
            // Output may come from other threads, and a plain StringWriter is not thread-safe, so
            // writes go through a synchronized wrapper.
            Console.SetOut(TextWriter.Synchronized(_writer));
        }

        public string Text
        {
            get { return _writer.ToString(); }
        }

        public void Dispose()
        {
            // Puts back the writer that was current when this capture was made.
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

    /// <summary>A loopback TCP server, with TLS and a self-signed certificate when asked; the test takes each connection's stream.</summary>
    sealed class StreamPeer : IDisposable
    {
        public readonly int Port;
        /// <summary>
        /// Port 0 lets the system pick a free port. Port reads the chosen one back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly X509Certificate2 Certificate;

        public StreamPeer(bool tls)
        {
            if (tls)
            {
                using (RSA key = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    // Valid from a day before now to a day after, so a small clock difference does
                    // not make it not yet valid.
                    var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                    // The certificate goes out to PFX and back so it carries its private key in a
                    // form SslStream can use on the server side.
                    Certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        /// <summary>Waits for the next connection.</summary>
        public System.IO.Stream Accept()
        {
            Task<TcpClient> accept = _listener.AcceptTcpClientAsync();
            if (!accept.Wait(10000))
                throw new TimeoutException("no connection");
            System.IO.Stream stream = accept.Result.GetStream();
            // A read that never gets its data fails the test after 10 s instead of hanging it.
            stream.ReadTimeout = 10000;
            if (Certificate == null)
                return stream;
            var ssl = new SslStream(stream);
            ssl.AuthenticateAsServer(Certificate);
            return ssl;
        }

        /// <summary>Reads up to the blank line that ends a request's head.</summary>
        public static string ReadHead(System.IO.Stream stream)
        {
            var head = new System.Text.StringBuilder();
            // Reads one byte at a time so nothing after the blank line is taken from the stream.
            // Bytes become chars one to one.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                // At end of stream, whatever was read is returned, without the closing blank line.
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
