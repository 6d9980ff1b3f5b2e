using System;
using System.Windows.Forms;

namespace WebScrapper
{
    /// <summary>
    /// Builds underscore-separated keys for nested page levels, such as "0_2_1", where each segment
    /// is a counter.
    /// </summary>
    public class DepthKey
    {
        /// <summary>
        /// Counter appended to the prefix.
        /// </summary>
        protected int Counter = 0;
        /// <summary>
        /// Gets or sets the prefix.
        /// </summary>
        /// <value>
        /// The prefix.
        /// </value>
        public string Prefix = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="DepthKey"/> class.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        public DepthKey(string prefix)
        {
            Prefix = prefix;
        }
        /// <summary>
        /// Gets the new prefix.
        /// </summary>
        public string NewPrefix
        {
            get
            {
                if (!string.IsNullOrEmpty(Prefix))
                {
                    // With prefix "1_2" and Counter 3 this gives "1_2_3"; with an empty or null
                    // prefix it gives just "3".
                    return Prefix + "_" + Counter.ToString();
                }

                return Counter.ToString();
            }
        }
        /// <summary>
        /// Increases the counter.
        /// </summary>
        public void IncreaseCounter()
        {
            Counter++;
        }
        /// <summary>
        /// Gets the previous.
        /// </summary>
        /// <param name="str">The string.</param>
        public static string GetPrevious(string str)
        {            
                // Drops three trailing segments, then decrements the counter that is now last. For
                // example, "0_1_2_3_4" becomes "0_1", whose last counter 1 gives the result "0_0".
                str = RemoveCounter(str);
                str = RemoveCounter(str);
                str = RemoveCounter(str);
                int counter = GetLastCounter(str);
                counter--;
                str = RemoveCounter(str);
                if (!string.IsNullOrEmpty(str)&&counter>=0)
                {
                    str += "_";
                }
                if (counter >= 0)
                {
                    str += counter.ToString();
                }
                else
                {
                    // A decrement below zero discards the remaining prefix and always yields "0".
                    str = "0";
                }       
          
            return str;
        }
        /// <summary>
        /// Gets the sibling.
        /// </summary>
        /// <param name="str">The string.</param>
        public static string GetSibling(string str)
        {
            // Drops one segment, then decrements the new last counter. For example, "0_1_2" gives
            // "0_0".
            str = RemoveCounter(str);
            int counter = GetLastCounter(str);
            counter--;
            str = RemoveCounter(str);
            if (!string.IsNullOrEmpty(str) && counter >= 0)
            {
                str += "_";
            }
            if (counter >= 0)
            {
                str += counter.ToString();
            }
            else
            {
                str = "0";
            }

            return str;
        }
        /// <summary>
        /// Removes the counter and returns the residual key
        /// </summary>
        /// <param name="str">The STR.</param>
        public static string RemoveCounter(string str)
        {
            int index = str.LastIndexOf('_');
            // An underscore at index 0, or no underscore at all, yields an empty string. A null
            // argument throws.
            if (index > 0)
            {
                return str.Substring(0, index);
            }
            return string.Empty;
        }
        /// <summary>
        /// Gets the last counter.
        /// </summary>
        /// <param name="str">The string.</param>
        public static int GetLastCounter(string str)
        {
            int index = str.LastIndexOf('_');
            string counter = str;
            // A trailing "_" falls through to parsing the whole key, which fails for multi-segment
            // keys. Any unparsable text returns 0.
            if (index != -1 && index + 1 < str.Length)
            {
                counter = str.Substring(index + 1);
                int ix = 0;
                int.TryParse(counter, out ix);
                return ix;
            }
            int pix = 0;
            int.TryParse(counter, out pix);
            
            return pix;
        }
    }
}
