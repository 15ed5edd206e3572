/*
 * Wraps a Crestron CTimer as a one-shot or repeating timer that passes itself to its
 * TimerCallback. The first start creates the CTimer and later starts reset that same instance,
 * under a Sync lock also taken by Stop. Callback must be set before starting, or starting only
 * logs an error. When the timer fires, exceptions from the callback are caught and logged, and a
 * null callback stops the timer.
 */
using System;
using Crestron.SimplSharp;
using Janus.Debug;
using Janus.Timer;
using Janus.Utils;

namespace Janus.Timer
{
    public class AsyncTimer : IDisposable
    {
        private readonly Debug.Debug DBG;

        private readonly Sync _timerLock = new Sync();
        
        private bool _disposed;
        private int _startDelay;
        private int _repeat;
        /// <summary>
        /// True after a start; cleared by Stop and when a one-shot timer fires.
        /// </summary>
        private bool _running;

        private CTimer _timer;
        public int StartDelay
        {
            get { return _startDelay; }
        }

        public int Repeat
        {
            get { return _repeat; }
        }

        public TimerCallback Callback { get; set; }

        public string Name { get; set; }

        public bool Running
        {
            get { return _running; }
        }

        public AsyncTimer() : this(null)
        {}

        public AsyncTimer(string name)
        {
            DBG = new Debug.Debug(this, true);
            Name = name;
        }

        /// <summary>
        /// The finalizer passes false, so it leaves _timer alone, because that object may already
        /// have been finalized.
        /// </summary>
        ~AsyncTimer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if(!_disposed)
            {
                if(disposing && _timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Create the start delay amount of time in ms
        /// </summary>
        /// <param name="time"></param>
        public void Start(int time)
        {
            // Start always arms a one-shot timer with the given delay in milliseconds.
            CreateTimer(time);
        }

        public void CreateTimerWithRepeat(int time, int repeat)
        {
            TimerCreation(time, repeat);
        }
        public void CreateTimer(int time)
        {
            TimerCreation(time, 0);
        }

        /// <summary>
        /// Stops the timer
        /// </summary>
        public void Stop()
        {
            DBG.v(Name + ": Locking to stop timer");
            // Stop leaves the CTimer alive, so a later start resets it rather than creating a new
            // one.
            _running = false;
            try
            {
                _timerLock.Lock();
                DBG.d(Name + ": Stopping timer");
                if (_timer != null)
                {
                    _timer.Stop();
                }
            }
            finally
            {
                _timerLock.Unlock();
                DBG.v(Name + ": Unlocked timer for stop");
            }
        }

        private void TimerCallback(object state)
        {
            // A one-shot timer reads as not running from the moment it fires, while a repeating
            // one stays running.
            _running = _repeat > 0;
            if (Callback != null)
            {
                DBG.v(Name + ": Calling timer callback ");
                try
                {
                    Callback(this);
                }
                catch (Exception e)
                {
                    DBG.d(Name + ": Callback threw exception: " + e);
                }
            }
            else
            {
                DBG.v(Name + ": null callback - ending timer");
                Stop();
            }
        }

        private void TimerCreation(int time, int repeat)
        {
            if (Callback != null)
            {
                // For CreateTimerWithRepeat(500, 1000), the callback first runs after 500 ms and
                // then every 1000 ms.
                _startDelay = time;
                _repeat = repeat;
                if (_repeat == 0)
                {
                    DBG.v(Name + ": Locking to create timer with delay of: " + time + "ms");
                    try
                    {
                        _timerLock.Lock();
                        if (_timer == null)
                        {
                            DBG.d(Name + ": Creating timer with delay of: " + time + "ms");
                            _timer = new CTimer(TimerCallback, time);
                        }
                        else
                        {
                            DBG.d(Name + ": Resetting timer to delay of: " + time + "ms");
                            // Reset also restarts a timer that was stopped earlier, so one
                            // AsyncTimer can be started any number of times.
                            _timer.Reset(time);
                        }
                        _running = true;
                    }
                    finally
                    {
                        _timerLock.Unlock();
                        DBG.v(Name + ": Unlocked timer for create");
                    }
                }
                else
                {
                    DBG.d(Name + ": Locking to create timer with delay of: " + time + "ms and repeating every " + repeat + "ms");
                    try
                    {
                        _timerLock.Lock();
                        _running = true;
                        if (_timer == null)
                        {
                            DBG.d(Name + ": Creating timer with delay of: " + time + "ms and repeating every " + repeat +
                                  "ms");
                            _timer = new CTimer(TimerCallback, null, time, repeat);
                        }
                        else
                        {
                            DBG.d(Name + ": Resetting timer to delay of: " + time + "ms and repeating every " + repeat +
                                  "ms");
                            _timer.Reset(time, repeat);
                        }
                    }
                    finally
                    {
                        _timerLock.Unlock();
                        DBG.v(Name + ": Unlocked timer for create");
                    }
                }
            }
            else
            {
                DBG.e(Name + ": Callback is null. Can not start a timer with a null value in Callback.");
            }
            
        }
    }
}
