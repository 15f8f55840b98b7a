/*
 * Wraps a TimeSpan that is built either from a count of seconds or from "h:m:s" text. It gives the
 * time back as whole seconds or as formatted text.
 */
using SignageWin.Exceptions;
using System;

namespace SignageWin.Data
{
    /// <summary>
    /// 時間クラス
    /// </summary>
    public class Duration
    {
        private TimeSpan ts;

        public Duration(int seconds) {
            ts = new TimeSpan(0,0,seconds);
        }

        public Duration(string time)
        {
            // The text must split into exactly three parts on ':', and each part must parse as an
            // Int32. Otherwise the constructor throws.
            var times = time.Split(':');
            if (times.Length != 3)
            {
                throw new SignageWinException("INVALID_DURATION", time);
            }
            int secWork;
            foreach (var num in times)
            {
                if (!Int32.TryParse(num, out secWork))
                {
                    throw new SignageWinException("INVALID_DURATION", time);
                }
            }
            // TimeSpan carries overflow into the next unit, so "0:90:0" becomes 1h30m.
            ts = new TimeSpan(Int32.Parse(times[0]), Int32.Parse(times[1]), Int32.Parse(times[2]));
        }


        /// <summary>
        /// 秒に変換した整数で返却
        /// </summary>
        /// <returns>The int.</returns>
        public int ToInt()
        {
            // Any fraction of a second is dropped.
            return (int)ts.TotalSeconds;
        }

        /// <summary>
        /// 書式程度の結果を返却
        /// </summary>
        /// <returns>The string.</returns>
        /// <param name="format">Format.</param>
        public string ToString(string format = @"hh\:mm\:ss")
        {
            // With this format, exactly one day would print as "00:00:00" because hh excludes
            // days. That case is printed as "24:00:00" instead.
            if (format.Equals(@"hh\:mm\:ss") && ts.TotalSeconds == 3600 * 24)
            {
                return "24:00:00";
            }
            return ts.ToString(format);
        }

    }
}
