/*
 * Tests the WebSocket client against a StreamPeer server, checking the upgrade request it writes
 * and then feeding it hand-built frames. Open wires every client event into the shared lists,
 * connects and answers the handshake; the tests then poll those lists through Wait.Until. Frame
 * builds server frames with any length form and optional masking, and ReadFrame unmasks what the
 * client sends back. ExchangesFrames runs one full session over TCP or TLS, and a last test covers
 * a refused upgrade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Janus.Comms;
using Xunit;

namespace Janus.Tests
{
    public class WebSocketTests
    {
        /// <summary>
        /// Holds SocketStatusChange names and onConnectionStatusChanged values in one list in
        /// arrival order; the latter carry a "connected " prefix, so tests can tell the two kinds
        /// apart.
        /// </summary>
        private readonly List<string> _status = new List<string>();
        /// <summary>
        /// Payloads from onReceivedFromNetwork; _rx gets the same payloads from DataRX, so each
        /// delivered message shows up in both lists.
        /// </summary>
        private readonly List<string> _received = new List<string>();
        private readonly List<string> _rx = new List<string>();
        private int _pongs;

        private const string UPGRADE = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n\r\n";

        private WebSocket Open(StreamPeer peer, bool ssl, out Stream stream, string answer = UPGRADE)
        {
            var ws = new WebSocket();
            ws.SSL = ssl;
            ws.Initialise("localhost", peer.Port, 4096, "/socket");
            ws.addCustomUpgradeHeader("X-Token", "abc");
            ws.SocketStatusChange += (socket, status) => { lock (Wait.Sync) _status.Add(status.ToString()); };
            ws.onConnectionStatusChanged += connected => { lock (Wait.Sync) _status.Add("connected " + connected); };
            ws.onReceivedFromNetwork += data => { lock (Wait.Sync) _received.Add(Encoding.ASCII.GetString(data)); };
            ws.DataRX += (socket, data) => { lock (Wait.Sync) _rx.Add(Encoding.ASCII.GetString(data)); };
            ws.OnPong += socket => { lock (Wait.Sync) _pongs++; };
            ws.Connect();
            stream = peer.Accept();
            string head = StreamPeer.ReadHead(stream);
            Assert.StartsWith("GET /socket HTTP/1.1\r\n", head);
            Assert.Contains("\r\nHost: 127.0.0.1:" + peer.Port + "\r\n", head);
            Assert.Contains("\r\nX-Token: abc\r\n", head);
            Assert.Contains("\r\nUpgrade: websocket\r\n", head);
            Assert.Contains("\r\nSec-WebSocket-Version: 13\r\n", head);
            Write(stream, Encoding.Latin1.GetBytes(answer));
            return ws;
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>A frame from the server: length in its 7-, 16- or 64-bit form, masked when a key is given.</summary>
        private static byte[] Frame(int first, string text, int lengthBits = 7, byte[] key = null)
        {
            // A medium frame of 200 bytes gets 126 and then 0x00, 0xC8; a large one of 300 bytes
            // gets 127 and eight length bytes.
            byte[] payload = Encoding.ASCII.GetBytes(text);
            var frame = new List<byte> { (byte)first };
            byte mask = (byte)(key == null ? 0 : 0x80);
            if (lengthBits == 7)
                frame.Add((byte)(mask | payload.Length));
            else if (lengthBits == 16)
                frame.AddRange(new[] { (byte)(mask | 126), (byte)(payload.Length >> 8), (byte)payload.Length });
            else
            {
                frame.Add((byte)(mask | 127));
                // BitConverter gives machine byte order, and reversing it puts the length in
                // network order on a little-endian machine.
                frame.AddRange(BitConverter.GetBytes((long)payload.Length).Reverse());
            }
            if (key != null)
            {
                frame.AddRange(key);
                // Each payload byte i is XORed with key[i % 4], the masking rule of the WebSocket
                // protocol.
                payload = payload.Select((b, i) => (byte)(b ^ key[i % 4])).ToArray();
            }
            frame.AddRange(payload);
            return frame.ToArray();
        }

        /// <summary>Reads a frame from the client, which must be masked: its first byte and its unmasked payload.</summary>
        private static Tuple<int, string> ReadFrame(Stream stream)
        {
            int first = stream.ReadByte();
            int second = stream.ReadByte();
            // The top bit of the second byte is the mask flag; client frames must set it.
            Assert.Equal(0x80, second & 0x80);
            int length = second & 0x7f;
            if (length == 126)
                length = (stream.ReadByte() << 8) | stream.ReadByte();
            byte[] rest = new byte[4 + length];
            int read = 0;
            while (read < rest.Length)
                read += stream.Read(rest, read, rest.Length - read);
            // The first four bytes of rest are the mask key, so payload byte i is unmasked with
            // rest[i % 4].
            string text = new string(rest.Skip(4).Select((b, i) => (char)(b ^ rest[i % 4])).ToArray());
            return Tuple.Create(first, text);
        }

        private void ExchangesFrames(bool ssl)
        {
            using (var peer = new StreamPeer(ssl))
            {
                Stream stream;
                // The first text frame comes in the same write as the 101 answer, so the client
                // must split the handshake from the frame bytes that follow it.
                WebSocket ws = Open(peer, ssl, out stream, UPGRADE + Encoding.Latin1.GetString(Frame(0x81, "first"))); // in the same chunk
                Assert.True(Wait.Until(() => _status.Contains("connected True")));
                Assert.Contains("CONNECTED", _status);

                // Free threads enough that sends made in a row could overtake one another
                System.Threading.ThreadPool.SetMinThreads(16, 16);
                // Twenty sends in a row must reach the server as twenty frames in the same order.
                for (int i = 1; i <= 20; i++)
                    ws.SendData(Encoding.ASCII.GetBytes("seq" + i));
                for (int i = 1; i <= 20; i++)
                    Assert.Equal(Tuple.Create(0x81, "seq" + i), ReadFrame(stream));

                string medium = new string('m', 200), large = new string('l', 300);
                byte[] key = { 1, 2, 3, 4 };
                Write(stream, Frame(0x81, "short"));
                Write(stream, Frame(0x81, medium, 16));
                Write(stream, Frame(0x81, large, 64, key));
                // Opcode 0x01 without FIN starts a fragmented text message, 0x00 continues it, and
                // 0x80 ends it. The middle frame uses a different key because masking is per
                // frame. The three fragments join into "fragmented" and count as one delivery,
                // which gives five messages in all.
                Write(stream, Frame(0x01, "frag", 7, key));
                Write(stream, Frame(0x00, "ment", 7, new byte[] { 9, 8, 7, 6 }));
                Write(stream, Frame(0x80, "ed", 7, key));
                string[] expected = { "first", "short", medium, large, "fragmented" };
                Assert.True(Wait.Until(() => _received.Count == 5));
                Assert.Equal(expected, _received);
                Assert.Equal(expected, _rx);

                // A server ping must be answered with a pong (0x8A).
                Write(stream, Frame(0x89, ""));
                Assert.Equal(0x8A, ReadFrame(stream).Item1);
                ws.SendPing();
                Assert.Equal(Tuple.Create(0x89, "PING"), ReadFrame(stream));
                Write(stream, Frame(0x8A, ""));
                Assert.True(Wait.Until(() => _pongs == 1));

                // A close frame must end the connection and report connected False.
                Write(stream, Frame(0x88, ""));
                Assert.True(Wait.Until(() => _status.Contains("connected False")));
                Assert.False(ws.IsConnected);

                // The same WebSocket object must connect again, which makes "connected True"
                // appear twice.
                ws.Connect(); // again, after the server closed
                stream = peer.Accept();
                StreamPeer.ReadHead(stream);
                Write(stream, Encoding.ASCII.GetBytes(UPGRADE));
                Assert.True(Wait.Until(() => _status.Count(s => s == "connected True") == 2));
                ws.Dispose();
            }
        }

        [Fact]
        public void UpgradesAndExchangesFramesOverTcp()
        {
            ExchangesFrames(false);
        }

        [Fact]
        public void UpgradesAndExchangesFramesOverTls()
        {
            ExchangesFrames(true);
        }

        [Fact]
        public void AnyAnswerButSwitchingProtocolsDisconnects()
        {
            using (var peer = new StreamPeer(false))
            {
                Stream stream;
                // A 403 answer must never report connected True; the last raw status before that
                // is expected to be DISCONNECTED.
                WebSocket ws = Open(peer, false, out stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                Assert.True(Wait.Until(() => _status.Contains("connected False")));
                Assert.DoesNotContain("connected True", _status);
                Assert.Equal("DISCONNECTED", _status.Last(s => !s.StartsWith("connected")));
                ws.Dispose();
            }
        }
    }
}
