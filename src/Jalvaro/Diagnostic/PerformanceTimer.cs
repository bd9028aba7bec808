/*
 * Measures elapsed wall-clock time since construction and between checkpoints, and formats
 * durations for display.
 */
using System;
using System.Runtime.CompilerServices;

namespace Jalvaro.Diagnostic
{
    /// <summary>
    /// Performance timer
    /// </summary>
    public class PerformanceTimer
    {
        /// <summary>
        /// Both marks come from DateTime.Now in the constructor, so results follow the local system
        /// clock.
        /// </summary>
        private DateTime m_StartTime;
        private DateTime m_LastTime;

        /// <summary>
        /// Return total time
        /// </summary>
        public TimeSpan TotalTime
        {
            get { return DateTime.Now - m_StartTime; }
        }

        /// <summary>
        /// Checkpoint 
        /// </summary>
        public TimeSpan Checkpoint
        {
            get
            {
                var now = DateTime.Now;
                // Reading Checkpoint moves the mark, so each read returns the time since the
                // previous read; the first read measures from construction.
                TimeSpan span = now - m_LastTime;
                m_LastTime = now;
                return span;
            }
        }

        /// <summary>
        /// Create string representation of time
        /// </summary>
        /// <param name="span">Time</param>
        /// <returns>Formatted string</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string FormatSeconds(TimeSpan span)
        {
            string strResult;
            // Under a minute, the span shows seconds and milliseconds: 7.25 s gives "07.250".
            if (span.TotalSeconds < 5.0)
            {
                strResult = span.ToString(@"ss\.fff");
            }
            else if (span.TotalSeconds < 60.0)
            {
                strResult = span.ToString(@"ss\.fff");
            }
            else if (span.TotalSeconds < 3600.0)
            {
                // Minutes, seconds and tenths: 125.4 s gives "2:05.4".
                strResult = span.ToString(@"m\:ss\.f");
            }
            else
            {
                // Whole hours, days included, so 25 h shows as "25:00:00".
                strResult = (int)span.TotalHours + span.ToString(@"\:mm\:ss");
            }

            return strResult;
        }

        public PerformanceTimer()
        {
            m_StartTime = DateTime.Now;
            m_LastTime = DateTime.Now;
        }
    }
}
