/*
 * Tests LevelHandler and AsyncTimer through their public members. Callbacks record into lists
 * guarded by Wait.Sync, because the handler and the timer call back from other threads. xUnit
 * creates a new test class instance for each fact, so every test starts with a fresh handler or
 * timer from its constructor. Waits for something to happen poll with Wait.Until. Fixed sleeps are
 * used only to show that nothing more happens.
 */
using System.Collections.Generic;
using System.Threading;
using Janus.Components;
using Janus.Timer;
using Xunit;

namespace Janus.Tests
{
    public class LevelHandlerTests
    {
        private readonly List<float> _output = new List<float>();
        private readonly List<float> _feedback = new List<float>();
        private readonly LevelHandler _level = new LevelHandler(0, 100);

        public LevelHandlerTests()
        {
            // The handler changes its level only when this output delegate is set;
            // WithoutAnOutputDelegateNothingChanges shows that a handler without one keeps its
            // level.
            _level.onOutputLevelChange = level => { lock (Wait.Sync) _output.Add(level); };
            _level.onFeedbackLevelChange = level => { lock (Wait.Sync) _feedback.Add(level); };
            // Feedback that comes from the device after a local change is held back until this
            // throttle time has passed.
            _level.LevelUpdateThrottleTime = 1000;
        }

        [Fact]
        public void HoldsDeviceFeedbackUntilTheThrottleEnds()
        {
            _level.Level = 40;
            Assert.Equal(new[] { 40f }, _output);
            Assert.Equal(new[] { 40f }, _feedback);
            _level.UpdateLevelToActualValue(38); // the device's answer while the throttle runs
            Assert.Equal(40f, _level.Level);
            Assert.Equal(new[] { 40f }, _feedback);
            // The held value arrives as a second feedback once the throttle ends, and the level
            // then follows the device's 38.
            Assert.True(Wait.Until(() => _feedback.Count == 2));
            Assert.Equal(38f, _feedback[1]);
            Assert.Equal(38f, _level.Level);

            _level.UpdateLevelToActualValue(20); // no throttle: straight through
            Assert.Equal(20f, _feedback[2]);

            _level.Level = 60; // no feedback this time
            // Count 5 means the set to 60 produced two more feedbacks even though the device never
            // answered, and the level still reads 60.
            Assert.True(Wait.Until(() => _feedback.Count == 5));
            Assert.Equal(60f, _level.Level);

            // With FeedbackExpected cleared, the level reads back at once as set.
            _level.FeedbackExpected = false;
            _level.Level = 30;
            Assert.Equal(30f, _level.Level);
        }

        [Fact]
        public void ClampsAndStepsWithinTheRange()
        {
            _level.Level = 150;
            _level.Level = -5;
            // Sets outside the constructor's 0 to 100 range are clamped, so 150 gives 100 and -5
            // gives 0.
            Assert.Equal(new[] { 100f, 0f }, _output);
            _level.Step = 5;
            _level.StepUp();
            _level.StepUp();
            _level.StepDown();
            // With Step 5 from 0, the steps go up to 5, up to 10, then down to 5.
            Assert.Equal(new[] { 100f, 0f, 5f, 10f, 5f }, _output);
            _level.StepDown();
            _level.StepDown();
            // Stepping down below the minimum stays clamped, so the last output is 0 and never -5.
            Assert.Equal(0f, _output[_output.Count - 1]);
        }

        [Fact]
        public void RampsUntilStopped()
        {
            _level.RampRate = 20;
            _level.RampUp();
            Assert.True(Wait.Until(() => _output.Count >= 5));
            _level.StopRamp();
            // The first sleep lets any tick already under way finish, and the second shows that no
            // output follows the stop.
            Thread.Sleep(100);
            int count = _output.Count;
            Thread.Sleep(100);
            Assert.Equal(count, _output.Count);
            // The last of count outputs equals count, so the ramp climbed from level 0 in steps of
            // 1.
            Assert.Equal(count, _output[count - 1]);

            _level.RampDown();
            // Ramping down stops at the range minimum, 0.
            Assert.True(Wait.Until(() => _output[_output.Count - 1] == 0));
            _level.StopRamp();
        }

        [Fact]
        public void WithoutAnOutputDelegateNothingChanges()
        {
            var level = new LevelHandler(0, 10);
            level.Level = 5;
            Assert.Equal(0f, level.Level);
        }
    }

    public class AsyncTimerTests
    {
        private int _calls;
        private readonly AsyncTimer _timer = new AsyncTimer("test");

        public AsyncTimerTests()
        {
            // Interlocked is used because the callback runs on a timer thread while the test reads
            // _calls.
            _timer.Callback = t => Interlocked.Increment(ref _calls);
        }

        [Fact]
        public void FiresOnceAfterItsDelay()
        {
            _timer.CreateTimer(50);
            Assert.True(_timer.Running);
            Assert.True(Wait.Until(() => _calls == 1));
            // The sleep shows that a one-shot timer does not fire again, and Running has gone
            // false.
            Thread.Sleep(150);
            Assert.Equal(1, _calls);
            Assert.False(_timer.Running);
        }

        [Fact]
        public void RepeatsUntilStopped()
        {
            _timer.CreateTimerWithRepeat(10, 30);
            Assert.True(Wait.Until(() => _calls >= 3));
            // After Stop, the first sleep lets a call already under way finish, and the second
            // shows the count no longer moves.
            _timer.Stop();
            Thread.Sleep(60);
            int calls = _calls;
            Thread.Sleep(100);
            Assert.Equal(calls, _calls);
        }

        [Fact]
        public void RestartingPutsTheCallOff()
        {
            _timer.CreateTimer(100);
            // Start(600) replaces the pending 100, so nothing has fired by the 300 ms sleep and
            // the single call comes later.
            _timer.Start(600);
            Thread.Sleep(300);
            Assert.Equal(0, _calls);
            Assert.True(Wait.Until(() => _calls == 1));
        }

        [Fact]
        public void RefusesToStartWithoutACallback()
        {
            _timer.Callback = null;
            // Without a callback, CreateTimer leaves the timer stopped.
            _timer.CreateTimer(10);
            Assert.False(_timer.Running);
            _timer.Dispose();
        }
    }
}
