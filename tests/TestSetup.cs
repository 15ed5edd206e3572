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
