using System;

using Janus.Debug;
using Janus.Utils;
using Janus.Timer;

namespace Janus.Components
{
	/// <summary>
	/// Keeps a level within MinLevel..MaxLevel and sends each change out at once. When feedback is
	/// expected, it holds the level for LevelUpdateThrottleTime ms so that late device feedback
	/// cannot make the UI jump back.
	/// </summary>
	public class LevelHandler : IDisposable
	{
#region Constants

        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Janus.Components.LevelHandler).FullName);

#endregion


#region Members

       private bool _disposed;

       // Throttled update calculations
       private bool UpdateTimeRunning = false;
       private float _level = 0;
       private float _levelTemp = 0;
       private float _holdingLevel = 0;

       // Ramping calculations
       private float _rampDirection = 0;

       private AsyncTimer levelUpdateTimer = null;
       private AsyncTimer levelRampTimer = null;

#endregion


#region Properties

       // Main call back for level change - both feedback and local
       public LevelCallback onOutputLevelChange { get; set; }

       // Enough state had to have it's own callback!
       public LevelCallback onFeedbackLevelChange { get; set; }

       public int LevelUpdateThrottleTime = 2000;

       public int Step = 1;

       public int RampRate = 200;
		
	   public float MaxLevel = 100;	
		
	   public float MinLevel = 0;			

       public bool FeedbackExpected = true;

       // Level control properties
       public float Level 
       {
            get
            {
                // While the throttle timer runs, the last requested level is reported instead of
                // the last confirmed one. This lets repeated StepUp calls or ramp ticks build on
                // each other rather than restart from the older device value.
                if (UpdateTimeRunning)
                    return _levelTemp;

                return _level;
            }
            set 
            { 
                float newLevel;

                // The bool result is ignored and out-of-range values are clamped. With a 0 to 100
                // range, 130 becomes 100 and -5 becomes 0.
                _checkLevel ( value, out newLevel );

                // if a callback is available, call it
                if ( onOutputLevelChange != null) 
                {
                    _levelTemp = newLevel;
                    
					if( FeedbackExpected ) 
					{
						// While this flag is set, UpdateLevelToActualValue only updates
						// _holdingLevel, and the timer callback later commits it to _level.
						UpdateTimeRunning = true;
						_holdingLevel = newLevel; // kept unless the device's feedback arrives before the timer ends
						levelUpdateTimer.Start( LevelUpdateThrottleTime ); 
					}
					else 
					{
						_level = newLevel;
					}
					
                    // give the new value to the output delegate
                    onOutputLevelChange( newLevel );					

                    if ( onFeedbackLevelChange != null )
                    {
						// Feedback to the UI but keep retaining the original value
						onFeedbackLevelChange ( newLevel );
                    }						
                }
                else
                {
                    // With no output delegate the request is dropped, and neither _level nor
                    // _levelTemp changes.
                    DBG.e("LevelControl Set onOutputLevelChange Delegate");
                }
            }
        }

        // update the UI level without going through the update timer
        public float ForceLevel
        {
            set
            {
                // This bypasses clamping, the callbacks and the throttle flag. A throttle timer
                // that is already running will still overwrite _level with _holdingLevel when it
                // fires.
                _level = value;
                _levelTemp = value;
            }
        }

        // Shorthand property for a percent version of our range
        public int PercentLevel
        {
            get
            {
                // The cast truncates any fractional percentage toward zero.
                return (int) Maths.Scale ( Level, MinLevel, MaxLevel, 0, 100 );
            }
        }

#endregion

#region Constructors

        public LevelHandler ( float minLevel, float maxLevel )
        {
			MaxLevel = maxLevel;
			MinLevel = minLevel;
			
			levelUpdateTimer = new AsyncTimer ( "LevelUpdateTimer" );
			levelUpdateTimer.Callback = _onlevelUpdateTimer;
			
			levelRampTimer = new AsyncTimer ( "LevelRampTimer" );
			levelRampTimer.Callback = _onlevelRampTimer;        	
        }

#endregion

#region Destructors

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The timers are released only on an explicit Dispose, not from a finalizer.
                if (disposing)
                {
                    if (levelUpdateTimer != null)
                    {
                        levelUpdateTimer.Dispose();
                    }

                    if (levelRampTimer != null)
                    {
                        levelRampTimer.Dispose();
                    }
                }
                _disposed = true;
            }
        }

#endregion

#region Helper functions

        bool _checkLevel ( float level, out float newLevel ) 
        {
            // Level outside of our range?
            if ( (level < MinLevel) || (level > MaxLevel) ) 
            {
                DBG.w ( String.Format ("Volume level out of range - (Min){0}, (MAX){1}, (VALUE){2}", MinLevel, MaxLevel, level) );

                if ( level < MinLevel ) 
                {
                    newLevel = MinLevel;
                    return false;                
                }
				
                if ( level > MaxLevel ) 
                {
                    newLevel = MaxLevel;
                    return false;                
                }
				
                newLevel = MinLevel;
                return false;
            }
			
            // level was within the range
            newLevel = level;
            return true;            
        }

#endregion

#region General Public interfaces

       // For overarching performance in UI we MIGHT have to have an adverse affect on our actual system response.
       // This function allows us to make that happen.
       public void UpdateLevelToActualValue ( float level )
       {
			DBG.v ( String.Format( "UpdateLevelToActualValue : {0}", level) );
			
			// There might be times where we already have a update timer on the out value and in these cases we need to
			// allow the updating of the level without cancelling the timer, we only want to cancel the timer if this 'set'
			// would break the status of the output but to less confusing to just wait the timeout!
			if ( UpdateTimeRunning )
			{
				// Device feedback is not clamped here, and it does not reach the UI until the
				// throttle timer fires.
				_holdingLevel = level;
				DBG.v ( String.Format( "UpdateLevelToActualValue : _holdingLevel {0}", _holdingLevel) );
				return;
			}

			_level = level;
			DBG.v ( String.Format( "UpdateLevelToActualValue : _level {0}", _level) );

			if ( onFeedbackLevelChange != null )
			{
				onFeedbackLevelChange ( level ); 
			}        
       }

        //
        // Volume level control
        //
        public void StepUp()
        {
            Level += Step;        
        }

        public void StepDown()
        {
            Level -= Step;      
        }

        public void RampUp()
        {
            _rampDirection = Step;
			levelRampTimer.CreateTimerWithRepeat( 0, RampRate ); // immediately and every 'xx' miliseconds
        }

        public void RampDown()
        {
			_rampDirection = Step*-1; 
			levelRampTimer.CreateTimerWithRepeat( 0, RampRate ); // immediately and every 'xx' miliseconds
        }

        public void StopRamp()
        {
			levelRampTimer.Stop();
        }

#endregion

#region Timer functions

        // The throttle timer expired, now we can do the actual write to the device!
        void _onlevelUpdateTimer ( AsyncTimer firedBy )
        {
            DBG.v ( "_onlevelUpdateTimer - " + UpdateTimeRunning );
            // The flag is cleared before committing so that the getter switches back to _level.
            UpdateTimeRunning = false;

            // now we take our delayed value and make it the actual value
            _level = _holdingLevel;

			if ( onFeedbackLevelChange != null )
			{
				onFeedbackLevelChange    ( _level ); 
			}
        }
		
        void _onlevelRampTimer ( AsyncTimer firedBy )
        {
			// Each tick goes through the Level setter, so it is clamped and fires the callbacks.
			// At a limit the timer keeps firing until StopRamp is called.
			Level += _rampDirection;
        }

#endregion
    }
}
