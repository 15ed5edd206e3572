/*
 * Tests Poller, which keeps poll messages by tag in high and low priority queues and hands out one
 * per GetNextPollMessage call. Add builds each MessageItem from its own tag, so the order of polls
 * can be read back as tags. Next joins the tags from a run of calls and skips calls that return
 * null. The tests cover the weighting between the queues, single and disabled repeat modes, and
 * replacement by tag.
 */
using System.Collections.Generic;
using System.Linq;
using Janus.MessageHandler;
using Xunit;

namespace Janus.Tests
{
    using Poller = Janus.Poller.Poller;

    public class PollerTests
    {
        private static void Add(Poller poller, string tag, int priority, int repeat)
        {
            poller.Add(new MessageItem(tag), tag, priority, repeat);
        }

        /// <summary>The tags of the next polls; a pass with nothing to send gives no tag.</summary>
        private static string Next(Poller poller, int count)
        {
            var tags = new List<string>();
            for (int i = 0; i < count; i++)
            {
                Janus.Poller.PollMessageItem item = poller.GetNextPollMessage();
                if (item != null)
                    tags.Add(item.Tag);
            }
            return string.Join(",", tags);
        }

        [Fact]
        public void SendsHighPriorityBeforeLowWithTheWeighting()
        {
            // Each queue wraps back to its start after its last entry: the highs go h1, h2, h3, h1
            // and the lows go l1, l2, l1.
            var poller = new Poller(2, 1);
            Add(poller, "h1", Poller.PRIORITY_HIGH, Poller.POLL_REPEAT);
            Add(poller, "h2", Poller.PRIORITY_HIGH, Poller.POLL_REPEAT);
            Add(poller, "h3", Poller.PRIORITY_HIGH, Poller.POLL_REPEAT);
            Add(poller, "l1", Poller.PRIORITY_LOW, Poller.POLL_REPEAT);
            Add(poller, "l2", Poller.PRIORITY_LOW, Poller.POLL_REPEAT);
            // Five adds with distinct tags give five entries across both queues.
            Assert.Equal(5, poller.Count);
            // the first pass interleaves (initial weighting 1), then one low poll after every two high ones
            Assert.Equal("h1,l1,h2,l2,h3,h1,h2,l1,h3,l2", Next(poller, 10));
        }

        [Fact]
        public void SendsSinglePollsOnceAndSkipsDisabledOnes()
        {
            var poller = new Poller();
            Add(poller, "repeat", Poller.PRIORITY_HIGH, Poller.POLL_REPEAT);
            Add(poller, "single", Poller.PRIORITY_HIGH, Poller.POLL_SINGLE);
            Add(poller, "disabled", Poller.PRIORITY_HIGH, Poller.POLL_DISABLE);
            // The single poll is sent once and then never again, and the disabled one is never
            // sent, so only repeat follows single.
            Assert.Equal("repeat,single,repeat,repeat,repeat,repeat,repeat,repeat", Next(poller, 8));

            Assert.True(poller.ChangeMessageRepeatMode("disabled", Poller.POLL_SINGLE));
            Assert.False(poller.ChangeMessageRepeatMode("unknown", Poller.POLL_SINGLE));
            // Switching disabled to single makes it go out once within the next calls; an unknown
            // tag returns false.
            Assert.Contains("disabled", Next(poller, 4));
            poller.Remove("repeat");
            // With repeat removed, only spent single polls remain, so every call returns null.
            Assert.Equal("", Next(poller, 4));
            Assert.Null(poller.GetNextPollMessage());
        }

        [Fact]
        public void ReplacesAPollWithTheSameTag()
        {
            var poller = new Poller();
            Add(poller, "volume", Poller.PRIORITY_LOW, Poller.POLL_REPEAT);
            var replacement = new MessageItem("new volume");
            poller.Add(replacement, "volume", Poller.PRIORITY_LOW, Poller.POLL_REPEAT);
            // A second Add with the same tag replaces the first instead of adding, so the low
            // queue holds one entry and hands back the new message.
            Assert.Equal(1, poller.LowPriorityQueueCount());
            Assert.Same(replacement, poller.GetNextPollMessage().Msg);
        }
    }
}
