/*
 * Writes log lines with a local-time stamp and a level tag, sending every level through Unity's
 * Debug.Log.
 */
using System;

namespace zalvano
{
    public static class Logger
    {
        public static string TimeStamp()
        {
            DateTime time = System.DateTime.Now;
            // Zero-pads each field, so 9:05:03 with 7 ms becomes 09:05:03.007.
            return time.Year + "/" + time.Month.ToString( "00" ) + "/" + time.Day.ToString( "00" ) + " " +
                time.Hour.ToString( "00" ) + ":" + time.Minute.ToString( "00" ) + ":" + time.Second.ToString( "00" ) + "." +
                time.Millisecond.ToString( "000" );
        }

        /// <summary>
        /// The param arguments are ignored, and str is logged as given.
        /// </summary>
        public static void MLNLOG_DEBUG( string str, params object[] param ) { UnityEngine.Debug.Log( TimeStamp() + " [DEBUG] " + str ); }
        public static void MLNLOG_WARNING( string str, params object[] param ) { UnityEngine.Debug.Log( TimeStamp() + " [WARN] " + str ); }
        public static void MLNLOG_ERR( string str, params object[] param ) { UnityEngine.Debug.Log( TimeStamp() + " [ERROR] " + str ); }
    }
};
