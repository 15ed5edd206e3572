/*
 * Checks that TSDictionary and TSList accept writes from two tasks while another thread
 * enumerates, and that a write waits while an enumerator is open. Each test then checks the
 * totals: 4000 entries from two writers of 2000 each, summing to twice the sum of 0 through 1999.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Janus.ThreadSafe;
using Xunit;

namespace Janus.Tests
{
    public class ThreadSafeCollectionTests
    {
        [Fact]
        public void DictionaryTakesWritesFromTwoThreadsAndEnumeratesWhole()
        {
            var dictionary = new TSDictionary<int, int>();
            Task[] writers = Enumerable.Range(0, 2).Select(t => Task.Run(() =>
            {
                // Keys t*10000+i keep the two writers apart, so all 4000 keys are distinct.
                for (int i = 0; i < 2000; i++)
                    dictionary[t * 10000 + i] = i;
            })).ToArray();
            var seen = new List<int>();
            using (TSDictionary<int, int>.TSKeyCollection keys = dictionary.Keys)
                seen.AddRange(keys); // no write slips in while enumerating
            Task.WaitAll(writers);
            Assert.Equal(4000, dictionary.Count);
            Assert.Equal(4000, dictionary.Sum(pair => 1));
            using (var values = dictionary.Values)
                Assert.Equal(2 * Enumerable.Range(0, 2000).Sum(), values.Sum());
            // Key 11999 is the last key written by the second writer.
            Assert.True(dictionary.ContainsKey(10000 + 1999) && dictionary.Remove(10000 + 1999));
            Assert.False(dictionary.ContainsKey(10000 + 1999));
            using (IEnumerator<KeyValuePair<int, int>> reader = dictionary.AsEnumerable().GetEnumerator())
                Assert.False(Task.Run(() => dictionary[1] = 1).Wait(200)); // a write waits for a reader through IEnumerable too
        }

        [Fact]
        public void ListTakesWritesFromTwoThreadsAndEnumeratesWhole()
        {
            var list = new TSList<int>();
            // Both writers wait on this event and start together, so their adds overlap the
            // reading loop.
            var go = new ManualResetEventSlim();
            Task[] writers = Enumerable.Range(0, 2).Select(t => Task.Run(() =>
            {
                go.Wait();
                for (int i = 0; i < 2000; i++)
                    list.Add(i);
            })).ToArray();
            go.Set();
            int sum = 0;
            // The loop enumerates again and again until both writers finish, so each pass runs
            // while adds may be happening.
            while (!writers.All(w => w.IsCompleted))
                foreach (int value in list)
                    sum += value; // would throw if a write slipped in
            Assert.Equal(4000, list.Count);
            Assert.Equal(2 * Enumerable.Range(0, 2000).Sum(), list.Sum());
            // Each writer adds 7 exactly once, so there are two matches.
            Assert.Equal(2, list.FindAll(v => v == 7).Count);
            using (IEnumerator<int> reader = list.AsEnumerable().GetEnumerator())
                Assert.False(Task.Run(() => list.Add(1)).Wait(200)); // a write waits for a reader through IEnumerable too
        }
    }
}
