/*
 * Static library helpers: the logging functions forward the message string to Unity's Debug.Log,
 * the lock functions take integer handles, and the time functions count from the Unix epoch stored
 * in m_BaseTicks.
 */
using UnityEngine;
using System;

namespace zalvano
{
    public class Utility
    {
        /// <summary>
        /// DateTime ticks are 100-nanosecond units, so this is the epoch in that unit.
        /// </summary>
        protected static long m_BaseTicks = (new DateTime(1970, 1, 1)).Ticks;
        private static LightTimer m_LibraryTimer = null;

        public static void DNALOG_DNA_DEBUG_RT(
            string str, params object[] param)
        {
            Debug.Log(str);
        }

        public static void DNALOG_DNA_NOTICE_RT(
            string str, params object[] param)
        {
            Debug.Log(str);
        }

        public static void DNALOG_DNA_WARNING_RT(
            string str, params object[] param)
        {
            Debug.Log(str);
        }

        public static void ZALVANO_TRACE_LOG(
            string str, params object[] param)
        {
            Debug.Log(str);
        }

        public static void THREAD_SAFE_LOCK(int mtx)
        {
        }

        public static void THREAD_SAFE_UNLOCK(int mtx)
        {
        }

        public static void THREAD_SAFE_CANCELABLE_LOCK(int mtx)
        {
        }

        public static void THREAD_SAFE_CANCELABLE_UNLOCK()
        {
        }

        public static void THREAD_SAFE_RWLOCK_LOCK_WRITE(int mtx)
        {
        }

        public static void THREAD_SAFE_RWLOCK_UNLOCK(int mtx)
        {
        }
    	
    	public static ulong GetNanoSecond(){
            // Returns local DateTime.Now in 100-nanosecond ticks since the epoch.
            return (ulong)(DateTime.Now.Ticks - m_BaseTicks);
    	}

    	public static ulong GetMicroSecond(){
    		// Dividing ticks by 10 gives microseconds, so 25 ticks becomes 2.
    		return GetNanoSecond()/10;
    	}
    }
}
