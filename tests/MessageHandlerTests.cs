/*
 * Drives the message handler through LineHandler over a J_SerialPort. The port's transmit delegate
 * records each sent string in _sent, and SimplRxSerialMessage feeds received text back in.
 * LineHandler treats each \r-terminated chunk as one response, calls NetworkResponseReceived and
 * hands back the remainder, so the handler can send the next queued message. The tests cover
 * one-at-a-time sending, retries, placement by tag, character echo mode, requeueing on disconnect
 * and the connection-state values raised. Each test opens comms through Open and disposes the
 * handler at its end.
 */
using System.Collections.Generic;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace Janus.Tests
{
    /// <summary>A handler as a driver writes one: a response is a line ending in \r.</summary>
    class LineHandler : Janus.MessageHandler.MessageHandler
    {
        public readonly List<string> Responses = new List<string>();
        public readonly List<int> States = new List<int>();

        public LineHandler(int echoTimeout)
        {
            // The tests pass 50 here, so a missing echo in the spacing test is resent quickly.
            ECHO_CHAR_CONNECTION_TIMEOUT = echoTimeout;
            // Only the new state is recorded, under Wait.Sync, so Wait.Until can read the list
            // safely.
            onConnectStateChanged += (newState, oldState) => { lock (Wait.Sync) States.Add(newState); };
        }

        public void Send(MessageItem msg)
        {
            AddMessage(msg);
        }

        /// <summary>
        /// Returns null while no \r has arrived, which leaves the partial text buffered: "ok" gives
        /// no response until " A\r" completes it to "ok A". Otherwise it reports a response,
        /// records the text before \r and returns what follows as the new buffer. more and async
        /// are always false.
        /// </summary>
        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;
            int end = inputBuffer.IndexOf('\r');
            if (end < 0)
                return null;
            // The tests show that this report is what releases the next queued message.
            NetworkResponseReceived();
            lock (Wait.Sync)
                Responses.Add(inputBuffer.Substring(0, end));
            return inputBuffer.Substring(end + 1);
        }
    }

    public class MessageHandlerTests
    {
        private readonly J_SerialPort _serial = new J_SerialPort();
        private readonly List<string> _sent = new List<string>();
        private readonly LineHandler _handler;

        public MessageHandlerTests()
        {
            _serial.SerialTxDelegate = text => { lock (Wait.Sync) _sent.Add(text.ToString()); };
            // The handler is built after the delegate is set, with an echo timeout of 50.
            _handler = new LineHandler(50);
        }

        private void Open(bool echo = false, bool spacing = false)
        {
            _handler.Initialize(_serial, echo, spacing);
            _handler.OpenComms();
        }

        private static MessageItem Msg(string text, string tag = null, BlockTagsType block = BlockTagsType.NONE)
        {
            // Every helper message gets 2000 as its fourth argument. The retry test builds its own
            // message with 100 in that place.
            return new MessageItem(text, tag, block, 2000);
        }

        [Fact]
        public void SendsOneMessageAtATimeAndHandlesEachResponse()
        {
            Open();
            _handler.Send(Msg("A"));
            _handler.Send(Msg("B"));
            // B waits in the queue until A is answered.
            Assert.Equal(new[] { "A" }, _sent);

            _serial.SimplRxSerialMessage("ok");
            Assert.Empty(_handler.Responses); // not a whole line yet
            _serial.SimplRxSerialMessage(" A\r");
            Assert.Equal(new[] { "ok A" }, _handler.Responses);
            Assert.Equal(new[] { "A", "B" }, _sent);
            _handler.Dispose();

            var copy = (MessageItem)new MessageItem("A", null, BlockTagsType.NONE, 100, null, 1, 3) { InhibitTimer = true }.Clone();
            // Clone keeps InhibitTimer and Priority, and Priority is the last constructor
            // argument, 3.
            Assert.True(copy.InhibitTimer && copy.Priority == 3);

            var plain = new Janus.MessageHandler.MessageHandler(); // its OnHandleInput takes nothing
            var serial = new J_SerialPort();
            plain.Initialize(serial);
            plain.OpenComms();
            // Receiving must still return on the plain handler; Wait(2000) turns a hang into a
            // failed assert instead of a blocked test.
            Assert.True(System.Threading.Tasks.Task.Run(() => serial.SimplRxSerialMessage("x")).Wait(2000));
            plain.Dispose();
        }

        [Fact]
        public void RetriesAMessageWithNoAnswerThenDropsIt()
        {
            Open();
            _handler.Send(new MessageItem("A", null, BlockTagsType.NONE, 100, 1));
            _handler.Send(Msg("B"));
            // A is built with 100 and 1 instead of the helper's 2000. With no answer, A is sent
            // once more and then dropped, so B follows and the sent list is A, A, B.
            Assert.True(Wait.Until(() => _sent.Count == 3));
            Assert.Equal(new[] { "A", "A", "B" }, _sent);
            _handler.Dispose();
        }

        [Fact]
        public void QueuesByTag()
        {
            Open();
            _handler.Send(Msg("X"));
            _handler.Send(Msg("1"));
            _handler.Send(Msg("2", "t", BlockTagsType.BACK));
            _handler.Send(Msg("9"));
            _handler.Send(Msg("2b", "t", BlockTagsType.BACK));
            _handler.Send(Msg("4", "t", BlockTagsType.FRONT));
            _handler.Send(Msg("3", null, BlockTagsType.QUEUE_FRONT));
            _handler.Send(Msg("5", "s", BlockTagsType.SINGLE));
            _handler.Send(Msg("6", "s", BlockTagsType.SINGLE));
            _handler.Send(Msg("8", null, BlockTagsType.QUEUE_BACK));
            // Nine answers release the nine queued messages one at a time.
            for (int i = 0; i < 9; i++)
                _serial.SimplRxSerialMessage("ok\r");
            // X went out at once because nothing was in flight. QUEUE_FRONT 3 jumps to the head.
            // The tag t messages are kept together where 2 stood: FRONT 4 goes before 2, and BACK
            // 2b goes after it, ahead of 9. The second SINGLE s message 6 replaces 5, and
            // QUEUE_BACK 8 comes last.
            Assert.Equal(new[] { "X", "3", "1", "4", "2", "2b", "9", "6", "8" }, _sent);
            _handler.Dispose();
        }

        [Fact]
        public void SendsOneCharacterPerEchoWithCharacterSpacing()
        {
            Open(true, true);
            _handler.Send(Msg("AB\r"));
            // With spacing on, only the first character goes out until it is echoed.
            Assert.Equal(new[] { "A" }, _sent);
            Assert.True(Wait.Until(() => _sent.Count == 2)); // no echo in time: the character again
            Assert.Equal("A", _sent[1]);
            _serial.SimplRxSerialMessage("A");
            _serial.SimplRxSerialMessage("B");
            // After the resend, the echoes of A and B each release the next character.
            Assert.Equal(new[] { "A", "A", "B", "\r" }, _sent.GetRange(0, 4));
            _serial.SimplRxSerialMessage("\r");
            // The echoed characters also reach OnHandleInput, which sees AB\r as one response.
            Assert.Equal(new[] { "AB" }, _handler.Responses);
            _handler.Dispose();
        }

        [Fact]
        public void ADisconnectPutsTheMessageInFlightBackInTheQueue()
        {
            Open();
            _handler.Send(Msg("A"));
            _serial.Disconnect();
            _handler.Send(Msg("B"));
            // A disconnect while A awaits its answer holds B back.
            Assert.Equal(new[] { "A" }, _sent);
            _serial.Connect();
            // On reconnect A is sent again, and B follows only after A's answer.
            Assert.Equal(new[] { "A", "A" }, _sent);
            _serial.SimplRxSerialMessage("ok\r");
            Assert.Equal(new[] { "A", "A", "B" }, _sent);
            _handler.Dispose();
        }

        [Fact]
        public void RaisesConnectedThenConfirmedOnTheFirstResponse()
        {
            _handler.SetConfirmConnectionStatus(true);
            Open();
            // With confirmation on, opening raises one state value, the first response raises a
            // second, and a disconnect raises 0.
            Assert.Equal(new[] { 32767 }, _handler.States);
            _handler.Send(Msg("A"));
            _serial.SimplRxSerialMessage("ok\r");
            Assert.Equal(new[] { 32767, 32768 }, _handler.States);
            _serial.Disconnect();
            Assert.Equal(new[] { 32767, 32768, 0 }, _handler.States);

            _handler.SetConfirmConnectionStatus(false);
            _serial.Connect();
            // With confirmation off, reconnecting raises both values at once without waiting for a
            // response, and CloseComms ends with 0.
            Assert.Equal(new[] { 32767, 32768, 0, 32767, 32768 }, _handler.States);
            _handler.CloseComms();
            Assert.Equal(0, _handler.States[_handler.States.Count - 1]);
            _handler.Dispose();
        }
    }
}
