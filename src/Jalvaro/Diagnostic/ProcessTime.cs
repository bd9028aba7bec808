/*
 * Writes the latest duration, and the running mean of all durations since the last Reset, as
 * formatted text into two items.
 */
using Jalvaro;
using System;

namespace Jalvaro.Diagnostic
{
    public class ProcessTime
    {
        private Item m_Last;
        private Item m_Average;
        private double m_Accumulator;
        private int m_Processed;

        public ProcessTime(Item current, Item average)
        {
            m_Last = current;
            m_Average = average;
        }

        public string Set(TimeSpan timeSpan)
        {
            m_Accumulator += timeSpan.TotalSeconds;
            m_Processed++;
            var retValue = m_Last.Value = PerformanceTimer.FormatSeconds(timeSpan);
            // Mean of all durations so far: 2 s and then 4 s give 3 s, written as "03.000".
            m_Average.Value = PerformanceTimer.FormatSeconds(TimeSpan.FromSeconds(m_Accumulator / m_Processed));
            return retValue;
        }

        public void Reset()
        {
            m_Last.Value = "< N/A >";
            m_Average.Value = "< N/A >";
            // Clearing both totals makes the next Set start a new average.
            m_Processed = 0;
            m_Accumulator = 0.0;
        }
    }
}
