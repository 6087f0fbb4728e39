/*
 * Gives line arrivals timestamps made of the UTC start time plus Stopwatch time, so they are not
 * moved by later system clock changes. MarkNewLineArrival shifts the current timestamp into
 * LastLineTimestamp and records now, ignoring a mark no later than the current one. With marks at
 * +100 ms and +250 ms, TimeElapsedBetweenLatestLines is 150 ms; after only the first mark it is
 * 100 ms, counted from the start.
 */
using System;
using System.Diagnostics;

namespace Zennorio.SerialPort
{
    public class SerialTimer
    {
        private readonly DateTime startTime;
        private readonly Stopwatch stopwatch;
        private DateTime? _currentTimestamp;

        private SerialTimer()
        {
            startTime = DateTime.UtcNow;
            stopwatch = Stopwatch.StartNew();
        }

        public static SerialTimer StartNew()
        {
            return new SerialTimer();
        }

        private DateTime Now => startTime + stopwatch.Elapsed;

        public void MarkNewLineArrival()
        {
            var now = Now;
            if (_currentTimestamp != null && now <= _currentTimestamp.Value)
            {
                return;
            }

            LastLineTimestamp = _currentTimestamp;
            _currentTimestamp = now;
        }

        // ReSharper disable UnusedMember.Global
        public DateTime CurrentLineTimestamp
        {
            get
            {
                if (_currentTimestamp == null)
                {
                    throw new InvalidOperationException("Must call MarkNewLineArrival at least once!");
                }

                return _currentTimestamp ?? default(DateTime);
            }
        }

        public DateTime? LastLineTimestamp { get; private set; }

        public TimeSpan TimeElapsedBetweenLatestLines
        {
            get
            {
                return LastLineTimestamp == null
                    ? CurrentLineTimestamp - startTime
                    : CurrentLineTimestamp - LastLineTimestamp.Value;
            }
        }

        public TimeSpan TimeElapsedFromLastLineToNow
        {
            get
            {
                var now = Now;

                return _currentTimestamp == null
                    ? now - startTime
                    : now - _currentTimestamp.Value;
            }
        }
    }
}
