/*
 * Holds the state of a small timing helper: a Stopwatch, a counter, a fallback stamp, and a list
 * of stamp records that each pair a caption with a time and an average time.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace zalvano
{
    public class LightTimer
    {
        public class RegistStamp
        {
            public double m_Time;
            public double m_AverageTime;
            public string m_Caption;
        }

        private int               m_Counter;
        private List<RegistStamp> m_RegistList;
        private RegistStamp        mDummyStamp;
        private Stopwatch         m_StopWatch;
    }
}
