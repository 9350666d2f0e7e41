/*
 * Limits how often an action runs: it allows a set number of runs, then clears the count once a
 * set number of minutes has passed since the last run. Callers chain SetMethod, MaxRequest and
 * PerMinute, then call Execute, which silently skips the action when the limit is reached.
 */
using System;
using System.Collections.Generic;

namespace PCReporter.Services.Util
{
    //Used when we need to execute a method a certain number of times in a specific timeframe (in minutes)
    public class MethodController
    {
        private Action _methodToExecute;
        /// <summary>
        /// Defaults to zero, so CanExecute refuses every run until MaxRequest sets a positive
        /// limit.
        /// </summary>
        private int _requestLimit;
        private int _executionCount;
        private int _minuteRestriction;
        private DateTime? _prevExecutionTime;

        public void Execute()
        {
            if (CanExecute())
            {
                _executionCount++;
                // The timestamp is set before the action runs, so the window is measured from the
                // last allowed run; refused calls leave it unchanged.
                _prevExecutionTime = DateTime.Now;
                _methodToExecute();
            }
        }

        private bool CanExecute()
        {
            // On the first check only the timestamp is recorded, and the count stays at zero.
            if (_prevExecutionTime == null)
            {
                _prevExecutionTime = DateTime.Now;
            }
            else
            {
                if (MinuteRestrictionPassed())
                {
                    _executionCount = 0;
                }
            }

            // Example: with MaxRequest(3) and PerMinute(10), three calls run and a fourth within
            // 10 minutes of the third is refused. The first call after that gap resets the count
            // and runs; with PerMinute(0), every check after the first resets the count.
            return _executionCount < _requestLimit;
        }

        private bool MinuteRestrictionPassed()
        {
            return DateTime.Now.Subtract(_prevExecutionTime.GetValueOrDefault()) >= TimeSpan.FromMinutes(_minuteRestriction);
        }

        public MethodController SetMethod(Action methodToExecute)
        {
            _methodToExecute = methodToExecute;
            return this;
        }

        public MethodController PerMinute(int minutes)
        {
            _minuteRestriction = minutes;
            return this;
        }

        public MethodController MaxRequest(int requestLimit)
        {
            _requestLimit = requestLimit;
            return this;
        }

    }
}
