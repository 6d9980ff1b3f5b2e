/*
 * Runs a small command language for scraping. MethodParser turns script text into a tree of
 * ParserObject nodes, and DepthFirst evaluates each tree post-order: it first evaluates a node's
 * children, then applies the node's command to their StringParameter results. A StringParameter
 * holds either one value in Parameter or a list in SubParameters, and most commands map over the
 * list form element by element. Many commands also record their result in the shared Results
 * dictionary under a key built from the node's position. GETRESULT and SETRESULT read and write
 * that dictionary, and Multiple clears it first. ForceExit cuts a run short, and the client's
 * download progress is relayed through the three events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Cache;
using System.Windows.Forms;
using WebScrapper.String;

namespace WebScrapper
{
    /// <summary>
    /// Keeps one CookieWebClient for all runs and acts as that client's progress monitor. Callers
    /// run a script through Single or Multiple and may inspect Results afterwards, since it is only
    /// cleared when the next run starts.
    /// </summary>
    public class Scrapper : IMonitorDownload
    {
        /// <summary>
        /// Raised by the IMonitorDownload methods at the end of the class, which the constructor
        /// registers with the client. Complete always carries progress 100 and Cancelled carries 0.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> Complete;
        public event EventHandler<ProgressChangedEventArgs> Cancelled;
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        /// <summary>
        /// Created once per Scrapper and never replaced, so any cookie state it holds in Cookies
        /// carries over from one script run to the next. GETCOOKIEHEADER reads from it, and every
        /// download and upload command goes through it.
        /// </summary>
        private CookieWebClient webClient = new CookieWebClient();
        /// <summary>
        /// Set true at the start of Single and Multiple and back to false just before each of their
        /// returns; nothing in this class reads it.
        /// </summary>
        public bool IsRunning = false;
        /// <summary>
        /// Stop request checked during evaluation. EXIT sets it; DepthFirst then returns null
        /// before evaluating the next ordinary child, and Multiple stops after the current
        /// top-level node. Single and Multiple reset it to false when they start, so a request made
        /// between runs has no effect.
        /// </summary>
        public bool ForceExit = false;

        /// <summary>
        /// Exposes the same client instance the commands use, so anything changed through it also
        /// affects later script runs.
        /// </summary>
        public CookieWebClient WebClient
        {
            get { return webClient; }
        }

        /// <summary>
        /// Maps keys to StringParameter results. Keys come from two sources: the position keys many
        /// commands register as they run (such as 0_0 for a top-level DOWNLOAD) and the names a
        /// script assigns with SETRESULT. Results.Add throws when a key already exists, so position
        /// keys must stay unique within a run; SetResult overwrites instead.
        /// </summary>
        public Dictionary<string, StringParameter> Results = new Dictionary<string, StringParameter>();

        public Scrapper()
        {
            // MonitoredDownload is the IMonitorDownload hook handed to the client; the three
            // methods at the end of this class raise the public events when they are called
            // through it.
            webClient.MonitoredDownload = this;
        }

        /// <summary>
        /// Doubles every single quote and copies all other characters unchanged, so "it's" becomes
        /// "it''s"; Decode reverses this. An empty input gives an empty string.
        /// </summary>
        public string Encode(string str)
        {
            string result = string.Empty;

            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (c == '\'')
                {
                    result += "''";
                    continue;
                }
                result += c;
            }

            return result;
        }

        /// <summary>
        /// Turns each doubled single quote back into one and keeps everything else; DepthFirst
        /// applies it to the text of every literal node. The input passes through
        /// StringOps.Sanitize first and the output through StringOps.UnSanitize, so the quote scan
        /// works on the sanitized form.
        /// </summary>
        public string Decode(string str)
        {
            string result = string.Empty;
            str = StringOps.Sanitize(str);
            for (int i = 0; i < str.Length; i++)
            {
                char? next = null;
                if ((i + 1) < str.Length) next = str[i + 1];

                char c = str[i];
                // A quote followed by another quote emits one quote and skips the second. A lone
                // quote is kept. In a run of three, the first pair collapses and the third has no
                // partner, so "'''" yields "''".
                if (c == '\'' && next != null && next.Value == '\'')
                {
                    result += "'";
                    i++;
                    continue;
                }
                result += c;
            }

            return StringOps.UnSanitize(result);
        }

        /// <summary>
        /// Runs the script through Multiple and returns only the first flattened result, or an
        /// empty string when there is none. Because Multiple flattens lists, that first string may
        /// be the first element of a list produced by the first top-level command.
        /// </summary>
        public string Single(string syntax)
        {
            IsRunning = true;
            ForceExit = false;
            Results.Clear();
            string[] result = Multiple(syntax);
            if (result != null && result.Length > 0)
            {
                IsRunning = false;
                return result[0];
            }

            IsRunning = false;
            return string.Empty;
        }

        /// <summary>
        /// Parses the script, evaluates each top-level node in order with DepthFirst, and flattens
        /// the results into one string array. Top-level nodes get prefixes 0, 1, 2 and so on, which
        /// seed the keys under which nested commands store results in Results. Nodes that evaluate
        /// to null, such as SETRESULT, contribute nothing.
        /// </summary>
        public string[] Multiple(string syntax)
        {
            IsRunning = true;
            ForceExit = false;

            // clear any previous results
            Results.Clear();

            // store the output results
            List<StringParameter> output = new List<StringParameter>();

            // create a method parser
            MethodParser parser = new MethodParser();

            // get the parser object
            List<ParserObject> parserObjects = parser.Parse(syntax);

            // check to see if the parser returned correctly
            if (parserObjects == null)
            {
                // A null parse result ends the run with an empty array; Results has already been
                // cleared at this point.
                IsRunning = false;
                return new string[0];
            }

            int i = 0;
            // i counts every node attempted, including those whose result is null, so the second
            // top-level node always gets prefix "1" even if the first produced nothing.
            foreach (ParserObject obj in parserObjects)
            {
                // use depth-first to iterate through the parser objects
                StringParameter sp = DepthFirst(obj, i.ToString());

                if (sp != null)
                {
                    // add it to the results list
                    output.Add(sp);
                }

                // Checked after the node's result is kept, so the output of the node during which
                // EXIT ran still appears, but no later top-level node is evaluated.
                if (ForceExit)
                {
                    break;
                }

                i++;
            }

            // Flattening: a result with a non-empty sanitized Parameter contributes that one
            // string; otherwise each of its SubParameters does. For results ["a"] and [empty
            // Parameter with b, c] the final array is a, b, c. A result with an empty Parameter
            // and no sub parameters adds nothing.
            List<string> final = new List<string>();
            // post-process output to final results
            foreach (StringParameter sp in output)
            {
                if (sp != null)
                {
                    // add parameters to the final output
                    if (!string.IsNullOrEmpty(StringOps.Sanitize(sp.Parameter)))
                    {
                        // Returned strings pass through StringOps.Sanitize, the same step the
                        // commands apply before using any argument.
                        final.Add(StringOps.Sanitize(sp.Parameter));
                    }
                    else
                    {
                        // add sub paremeters to the final output
                        foreach (string subparam in sp.SubParameters)
                        {
                            final.Add(StringOps.Sanitize(subparam));
                        }
                    }
                }
            }

            IsRunning = false;
            return final.ToArray();
        }

        /// <summary>
        /// Evaluates one node and returns its value. A literal yields its decoded text. Otherwise
        /// the children are evaluated first, left to right, and their non-null results fill output
        /// in that order; the command then reads its arguments by position from output. Null means
        /// no value: SETRESULT returns it, a stop request produces it, and so does a command whose
        /// fallback has no argument to return. Command names are matched after Trim and ToUpper, so
        /// case does not matter.
        /// </summary>
        protected StringParameter DepthFirst(ParserObject obj, string prefix)
        {
            List<StringParameter> output = new List<StringParameter>();
            DepthKey key = new DepthKey(prefix);
            int count = 0;
            // Key for the Results entry this node may register, such as "0_0" for top-level prefix
            // "0". It is also the base of the children's prefixes, so a child at index 2 gets
            // "0_0_2" and would register under "0_0_2_0".
            string prefixCount = prefix + "_" + (count);

            // these variables is for conditional 
            if (!obj.IsLiteral)
            {
                if (obj.Childs.Count > 0)
                {
                    int i = 0;
                    string p = prefixCount;

                    bool isif = false;
                    bool isifparam = false;
                    StringParameter temp1 = new StringParameter();
                    StringParameter temp2 = new StringParameter();
                    string comparison = string.Empty;
                    bool result = false;

                    // IF and IFPARAM take the conditional path only with exactly five children:
                    // left operand, operator, right operand, then-branch, else-branch. With any
                    // other count the loop evaluates every child normally. The switch has no IF
                    // case, so such a node returns its first child's value.
                    if (obj.Command.Trim().ToUpper() == "IF")
                    {
                        if (obj.Childs.Count == 5)
                        {
                            isif = true;
                        }                        
                    }

                    if (obj.Command.Trim().ToUpper() == "IFPARAM")
                    {
                        if (obj.Childs.Count == 5)
                        {
                            isifparam = true;
                        }
                    }

                    int j = 0;
                    // Children are evaluated in order. On the conditional path j tracks the child
                    // position. On the normal path each non-null result is appended to output, so
                    // a child that returns null, such as SETRESULT, shifts the positions of all
                    // arguments after it.
                    foreach (ParserObject obj2 in obj.Childs)
                    {
                        // Each child, IF and IFPARAM ones too, gets keys of the form prefix_0_i. For
                        // top-level prefix "0" the children are "0_0_0", "0_0_1", …, and their own
                        // children nest one level deeper, so keys are unique across the tree.
                        p = prefixCount;
                        if (!string.IsNullOrEmpty(p))
                        {
                            p = p + "_";
                        }
                        p = p + (i).ToString();
                        i++;
                        // Conditional path: the operands and the operator are evaluated but never
                        // added to output. The node always returns from inside this loop through
                        // child 3 or child 4, so the switch below is not reached.
                        if (isif || isifparam)
                        {
                            if (j == 0 || j == 2 /* 1 is comparison */)
                            {
                                // An operand that evaluates to null, for example a SETRESULT,
                                // reaches the comparison helpers as null; two nulls compare equal
                                // there.
                                StringParameter temp = DepthFirst(obj2, p);
                                if (j == 0)
                                {
                                    temp1 = temp;
                                }

                                if (j == 2)
                                {
                                    temp2 = temp;
                                }
                            }
                            else if (j == 3)
                            {
                                // Only the chosen branch is evaluated, so commands in the other
                                // branch never run: no downloads, no SETRESULT.
                                if (result)
                                {
                                    return DepthFirst(obj2, p);
                                }
                            }
                            else if (j == 4)
                            {
                                if (!result)
                                {
                                    return DepthFirst(obj2, p);
                                }
                            }
                            else if (j == 1)
                            {
                                // The operator is itself evaluated, so it may be a literal or any
                                // command that yields text. Only a non-empty sanitized Parameter
                                // is taken. Otherwise the operator stays empty, no comparison
                                // below matches, result stays false and the else-branch runs.
                                StringParameter comparison1 = DepthFirst(obj2, p);
                                if (!string.IsNullOrEmpty(StringOps.Sanitize(comparison1.Parameter)))
                                {
                                    comparison = StringOps.Sanitize(comparison1.Parameter);
                                }
                            }

                            // The comparison runs as soon as the right operand (child 2) is in:
                            // child 1 has already set the operator, and children 3 and 4 need
                            // result. Operators are matched case-insensitively after trimming: =,
                            // !=, STARTSWITH, ENDSWITH and CONTAINS. An unknown operator leaves
                            // result false.
                            if (j == 2)
                            {
                                if (isif)
                                {
                                    if (comparison.Trim().ToUpper() == "=")
                                    {
                                        result = Compare(temp1, temp2);
                                    }
                                    else if (comparison.Trim().ToUpper() == "!=")
                                    {
                                        result = !Compare(temp1, temp2);
                                    }
                                    else if (comparison.Trim().ToUpper() == "STARTSWITH")
                                    {
                                        result = StartsWith(temp1, temp2);
                                    }
                                    else if (comparison.Trim().ToUpper() == "ENDSWITH")
                                    {
                                        result = EndsWith(temp1, temp2);
                                    }
                                    else if (comparison.Trim().ToUpper() == "CONTAINS")
                                    {
                                        result = Contains(temp1, temp2);
                                    }
                                }
                                else if (isifparam)
                                {
                                    // IFPARAM differs from IF only for = and !=. Those use
                                    // CompareParam, which compares the single value each side's
                                    // GetParamOrFirstChild returns, instead of Compare, which
                                    // checks Parameter plus the whole SubParameters list. The
                                    // other three operators call the same helpers for both
                                    // commands.
                                    if (comparison.Trim().ToUpper() == "=")
                                    {
                                        result = CompareParam(temp1, temp2);
                                    }
                                    else if (comparison.Trim().ToUpper() == "!=")
                                    {
                                        result = !CompareParam(temp1, temp2);
                                    }
                                    else if (comparison.Trim().ToUpper() == "STARTSWITH")
                                    {
                                        result = StartsWith(temp1, temp2);
                                    }
                                    else if (comparison.Trim().ToUpper() == "ENDSWITH")
                                    {
                                        result = EndsWith(temp1, temp2);
                                    }
                                    else if (comparison.Trim().ToUpper() == "CONTAINS")
                                    {
                                        result = Contains(temp1, temp2);
                                    }
                                }
                            }

                            j++;
                            continue;
                        }

                        // Once a stop is requested, a node on the normal path stops before its
                        // next child and returns null, which its parent drops from output. The
                        // conditional path above does not consult the flag before evaluating its
                        // children.
                        if (!ForceExit)
                        {
                            StringParameter sp = DepthFirst(obj2, p);
                            if (sp != null)
                            {
                                output.Add(sp);
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                }

                // Each case checks the argument count it supports. A mismatch breaks out of the
                // switch to the fallback after it, which returns the first argument's object
                // unchanged, or null when there are no arguments.
                switch (obj.Command.Trim().ToUpper())
                {
                    // Stops the run: sets ForceExit, then returns the sole argument's Parameter,
                    // or a fresh StringParameter when there are zero or several arguments. The
                    // parent sees ForceExit before its next child and returns null. If EXIT is the
                    // parent's last child, the parent still finishes its own command.
                    case "EXIT":
                        {
                            ForceExit = true;
                            StringParameter result = new StringParameter();
                            if (output.Count == 1)
                            {
                                result.Parameter = output[0].Parameter;
                            }
                            return result;
                        }
                    // SUBSTRING(text, start) or SUBSTRING(text, start, length). A non-empty scalar
                    // text yields one result; otherwise every list element is cut with the same
                    // numbers. A non-integer argument leaves the result without a value, and
                    // out-of-range positions make Substring throw ArgumentOutOfRangeException.
                    case "SUBSTRING":
                        {
                            StringParameter result = new StringParameter();
                            if (output.Count == 2)
                            {
                                if (!string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)))
                                {
                                    int start = 0;
                                    // Example: text "abcdef" with start "2" gives "cdef".
                                    bool success = int.TryParse(StringOps.Sanitize(output[1].Parameter), out start);
                                    if (success)
                                    {
                                        result.Parameter = StringOps.UnSanitize(StringOps.Sanitize(output[0].Parameter).Substring(start));
                                    }
                                }
                                else
                                {
                                    foreach (string s in output[0].SubParameters)
                                    {
                                        int start = 0;
                                        bool success = int.TryParse(StringOps.Sanitize(output[1].Parameter), out start);
                                        if (success)
                                        {
                                            result.SubParameters.Add(StringOps.UnSanitize(StringOps.Sanitize(s).Substring(start)));
                                        }
                                    }
                                }

                                // A list that ended with exactly one element is turned into a
                                // scalar, a convention most commands below repeat. A one-element
                                // list and a plain value therefore look the same to parent
                                // commands and to Multiple's flattening.
                                if (result.SubParameters.Count == 1)
                                {
                                    result.Parameter = result.SubParameters[0];
                                    result.SubParameters.Clear();
                                }

                                return result;
                            }
                            else if (output.Count == 3)
                            {
                                if (!string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)))
                                {
                                    int start = 0;
                                    int end = 0;
                                    bool success1 = int.TryParse(StringOps.Sanitize(output[1].Parameter), out start);
                                    bool success2 = int.TryParse(StringOps.Sanitize(output[2].Parameter), out end);
                                    if (success1)
                                    {
                                        if (success2)
                                        {
                                            // .NET's Substring(int, int) takes a start and a
                                            // length, so the third argument counts characters:
                                            // "abcdef", 1, 3 gives "bcd".
                                            result.Parameter = StringOps.UnSanitize(StringOps.Sanitize(output[0].Parameter).Substring(start, end));
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (string s in output[0].SubParameters)
                                    {
                                        int start = 0;
                                        int end = 0;
                                        bool success1 = int.TryParse(StringOps.Sanitize(output[1].Parameter), out start);
                                        bool success2 = int.TryParse(StringOps.Sanitize(output[2].Parameter), out end);
                                        if (success1)
                                        {
                                            if (success2)
                                            {
                                                result.SubParameters.Add(StringOps.UnSanitize(StringOps.Sanitize(s).Substring(start, end)));
                                            }
                                        }
                                    }
                                }

                                if (result.SubParameters.Count == 1)
                                {
                                    result.Parameter = result.SubParameters[0];
                                    result.SubParameters.Clear();
                                }

                                return result;
                            }
                            else
                            {
                                break;
                            }
                        }
                    // Encodes through ASCII bytes, so "abc" becomes "YWJj". Characters outside
                    // ASCII become '?' before encoding, and a list is encoded element by element.
                    case "BASE64ENCODE":
                        {
                            StringParameter result = new StringParameter();
                            if (output.Count == 1)
                            {
                                if (!string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)))
                                {
                                    result.Parameter = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(StringOps.Sanitize(output[0].Parameter)));
                                }
                                else
                                {
                                    foreach (string s in output[0].SubParameters)
                                    {
                                        result.SubParameters.Add(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(StringOps.Sanitize(s))));
                                    }
                                }

                                if (result.SubParameters.Count == 1)
                                {
                                    result.Parameter = result.SubParameters[0];
                                    result.SubParameters.Clear();
                                }

                                return result;
                            }
                            else
                            {
                                break;
                            }
                        }
                    // Inverse of BASE64ENCODE: "YWJj" gives "abc". Convert.FromBase64String throws
                    // FormatException on text that is not valid Base64, and that exception leaves
                    // DepthFirst.
                    case "BASE64DECODE":
                        {
                            StringParameter result = new StringParameter();
                            if (output.Count == 1)
                            {
                                if (!string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)))
                                {
                                    result.Parameter = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(StringOps.Sanitize(output[0].Parameter)));
                                }
                                else
                                {
                                    foreach (string s in output[0].SubParameters)
                                    {
                                        result.SubParameters.Add(System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(StringOps.Sanitize(s))));
                                    }
                                }

                                if (result.SubParameters.Count == 1)
                                {
                                    result.Parameter = result.SubParameters[0];
                                    result.SubParameters.Clear();
                                }

                                return result;
                            }
                            else
                            {
                                break;
                            }
                        }
                    // INDEXOF(text, search, start) or INDEXOF(text, search) returns the position
                    // as a string, "-1" when not found. With a start the search begins there:
                    // "abcabc", "c", 3 gives "5"; without one, "abcabc", "c" gives "2". A
                    // non-integer start leaves the result empty, and a start beyond the text
                    // length throws.
                    case "INDEXOF":
                        {
                            StringParameter result = new StringParameter();
                            if (output.Count == 3)
                            {
                                if (!string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)))
                                {
                                    int start = 0;
                                    bool success = int.TryParse(StringOps.Sanitize(output[2].Parameter), out start);
                                    if (success)
                                    {
                                        result.Parameter = StringOps.UnSanitize(StringOps.Sanitize(output[0].Parameter).IndexOf(StringOps.Sanitize(output[1].Parameter), start).ToString());
                                    }
                                }
                                else
                                {
                                    foreach (string s in output[0].SubParameters)
                                    {
                                        int start = 0;
                                        bool success = int.TryParse(StringOps.Sanitize(output[2].Parameter), out start);
                                        if (success)
                                        {
                                            result.SubParameters.Add(StringOps.UnSanitize(StringOps.Sanitize(s).IndexOf(StringOps.Sanitize(output[1].Parameter), start).ToString()));
                                        }
                                    }
                                }

                                if (result.SubParameters.Count == 1)
                                {
                                    result.Parameter = result.SubParameters[0];
                                    result.SubParameters.Clear();
                                }

                                return result;
                            }
                            else if (output.Count == 2)
                            {
                                if (!string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)))
                                {
                                    result.Parameter = StringOps.UnSanitize(StringOps.Sanitize(output[0].Parameter).IndexOf(StringOps.Sanitize(output[1].Parameter)).ToString());
                                }
                                else
                                {
                                    foreach (string s in output[0].SubParameters)
                                    {
                                        result.SubParameters.Add(StringOps.UnSanitize(StringOps.Sanitize(s).IndexOf(StringOps.Sanitize(output[1].Parameter)).ToString()));
                                    }
                                }

                                if (result.SubParameters.Count == 1)
                                {
                                    result.Parameter = result.SubParameters[0];
                                    result.SubParameters.Clear();
                                }

                                return result;
                            }
                            else
                            {
                                break;
                            }
                        }
                    // FILTER(list, selector) keeps some elements of a list; a non-empty scalar
                    // first argument is returned as it is. The selector is a range "a-b"
                    // (inclusive, with E meaning the last index), a single index, or a comma list
                    // of indexes. An empty selector keeps every element.
                    case "FILTER":
                        {
                            StringParameter result = new StringParameter();

                            if (output.Count == 2)
                            {
                                if (!string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)))
                                {
                                    result.Parameter = output[0].Parameter;
                                    return result;
                                }
                                else
                                {
                                    if (output[0].SubParameters.Count > 0)
                                    {
                                        // copy everything from output[0] sub parameter to result
                                        foreach (string temp in output[0].SubParameters)
                                        {
                                            result.SubParameters.Add(temp);
                                        }

                                        // modify sub parameters
                                        string subparam = StringOps.Sanitize(output[1].Parameter);
                                        if (!string.IsNullOrEmpty(subparam))
                                        {
                                            // Splitting on '-' decides the form, and exactly two
                                            // parts means a range. "-1" therefore also counts as a
                                            // range: its empty start parses to 0, giving 0-1.
                                            // "1-2-3" has three parts and matches neither branch,
                                            // so the full copy is kept.
                                            string[] ranges = subparam.Split(new char[] { '-' });
                                            if (ranges != null && ranges.Length == 2)
                                            {
                                                int start = 0;
                                                int end = 0;

                                                int.TryParse(ranges[0], out start);
                                                bool success = int.TryParse(ranges[1], out end);
                                                // When the end is not an integer, TryParse leaves it
                                                // at 0 unless it is E. With five elements, "1-E"
                                                // sets end to 4 and keeps indexes 1 to 4, while
                                                // "1-x" gives start 1, end 0 and removes everything.
                                                if (!success)
                                                {
                                                    if (ranges[1].Trim().ToUpper() == "E")
                                                    {
                                                        // end of the list
                                                        end = (result.SubParameters.Count - 1);
                                                    }
                                                }

                                                // remove everything except between start and end
                                                for (int i = (output[0].SubParameters.Count - 1); i >= 0; i--)
                                                {
                                                    // Walks backwards so RemoveAt does not shift the
                                                    // indexes still to be checked. Example: five
                                                    // elements with "2-3" remove indexes 4, 1 and 0,
                                                    // leaving the original elements 2 and 3.
                                                    if (i < start || i > end)
                                                    {
                                                        result.SubParameters.RemoveAt(i);
                                                    }
                                                }
                                            }
                                            else if (ranges != null && ranges.Length == 1)
                                            {
                                                // A lone integer within the list's bounds keeps just
                                                // that element. Anything else, including an
                                                // out-of-range number, is read as a comma list
                                                // below.
                                                int index = -1;
                                                bool success = int.TryParse(ranges[0], out index);
                                                if (!success)
                                                {
                                                    index = -1;
                                                }

                                                if (index != -1 && index >= 0 && index < result.SubParameters.Count)
                                                {
                                                    string output_sub = result.SubParameters[index];
                                                    result.SubParameters.Clear();
                                                    result.SubParameters.Add(output_sub);
                                                }
                                                else
                                                {
                                                    // keep only the listed indexes
                                                    string[] indexes = ranges[0].Split(new char[] { ',' });
                                                    // Indexes are compared as text against i.ToString(),
                                                    // so "0,2" keeps elements 0 and 2 in their original
                                                    // order, while " 2" or "02" match nothing. An
                                                    // out-of-range single index such as "7" on three
                                                    // elements therefore keeps no element.
                                                    List<string> list = new List<string>();
                                                    if (indexes != null && indexes.Length > 0)
                                                    {
                                                        list = indexes.ToList();
                                                    }

                                                    List<string> output_subs = new List<string>();

                                                    for (int i = (result.SubParameters.Count - 1); i >= 0; i--)
                                                    {
                                                        if (list.Contains(i.ToString()))
                                                        {
                                                            output_subs.Insert(0, result.SubParameters[i]);
                                                        }
                                                    }

                                                    result.SubParameters = output_subs;
                                                }
                                            }
                                        }

                                        if (result.SubParameters.Count == 1)
                                        {
                                            result.Parameter = result.SubParameters[0];
                                            result.SubParameters.Clear();
                                        }

                                        return result;
                                    }

                                    // Reached when the list argument is empty as well; the result
                                    // then carries no value.
                                    return result;
                                }
                            }
                            else if (output.Count == 1)
                            {
                                // FILTER with only one argument returns that argument's object
                                // itself.
                                return output[0];
                            }
                            else
                            {
                                break;
                            }
                        }
                    // SPLIT(value, separator). For a list input each element is split and all
                    // pieces go into one flat list; a scalar is split once.
                    // StringSplitOptions.None keeps empty pieces, so "a,,b" with "," gives a,
                    // empty, b. A value without the separator becomes a one-element list and so a
                    // scalar.
                    case "SPLIT":
                        {
                            if (output.Count != 2)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) &&
                                output[0].SubParameters.Count > 0)
                            {
                                result.Parameter = string.Empty;
                                foreach (string outer in output[0].SubParameters)
                                {
                                    string[] stringParameters = StringOps.Sanitize(outer).Split(new string[] { (StringOps.Sanitize(output[1].Parameter)) }, StringSplitOptions.None);
                                    foreach (string s in stringParameters)
                                    {
                                        result.SubParameters.Add(StringOps.UnSanitize(s));
                                    }
                                }

                                if (result.SubParameters.Count == 1)
                                {
                                    result.Parameter = result.SubParameters[0];
                                    result.SubParameters.Clear();
                                }

                                return result;
                            }

                            // if param is empty, only then we do sub parameters
                            string[] stringParameters1 = StringOps.Sanitize(output[0].Parameter).Split(new string[] { (StringOps.Sanitize(output[1].Parameter)) }, StringSplitOptions.None);
                            foreach (string s in stringParameters1)
                            {
                                result.SubParameters.Add(StringOps.UnSanitize(s));
                            }

                            if (result.SubParameters.Count == 1)
                            {
                                result.Parameter = result.SubParameters[0];
                                result.SubParameters.Clear();
                            }

                            return result;
                        }
                    // JOIN(list, separator) appends each element followed by the separator, then
                    // cuts one separator's length off the end: a, b, c with "," gives "a,b,c," and
                    // then "a,b,c". A scalar input comes back as its Parameter unchanged.
                    case "JOIN":
                        {
                            if (output.Count != 2)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) &&
                                output[0].SubParameters.Count > 0)
                            {
                                result.Parameter = string.Empty;
                                foreach (string outer in output[0].SubParameters)
                                {
                                    result.Parameter += (StringOps.Sanitize(outer) + StringOps.Sanitize(output[1].Parameter));
                                }

                                // remove the last key
                                if (result.Parameter.Length > 0)
                                    result.Parameter = result.Parameter.Substring(0, result.Parameter.Length - StringOps.Sanitize(output[1].Parameter).Length);

                                result.Parameter = StringOps.UnSanitize(result.Parameter);
                                return result;
                            }

                            result.Parameter = output[0].Parameter;
                            return result;
                        }
                    // GETRESULT(key) looks the key up in Results and returns the value
                    // GetParamOrFirstChild gives for it, or an empty string when the key is
                    // absent. A list of keys yields a list of looked-up values, and that list is
                    // not collapsed to a scalar when it has one element.
                    case "GETRESULT":
                        {
                            if (output.Count != 1)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) &&
                                output[0].SubParameters.Count > 0)
                            {
                                result.Parameter = string.Empty;
                                foreach (string outer in output[0].SubParameters)
                                {
                                    result.SubParameters.Add(GetResult(StringOps.Sanitize(outer)));
                                }

                                return result;
                            }

                            result.Parameter = GetResult(StringOps.Sanitize(output[0].Parameter));
                            return result;
                        }
                    // LENGTH counts items, not characters: a list gives its element count, a
                    // non-empty scalar gives "1", and an empty value gives "0". So LENGTH over
                    // three regex matches gives "3", and over "hello" gives "1".
                    case "LENGTH":
                        {
                            if (output.Count != 1)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                            {
                                result.Parameter = StringOps.UnSanitize(output[0].SubParameters.Count.ToString());
                                return result;
                            }

                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)))
                            {
                                result.Parameter = StringOps.UnSanitize("0");
                            }
                            else
                            {
                                result.Parameter = StringOps.UnSanitize("1");
                            }
                            return result;
                        }
                    // SETRESULT(name, value) stores value in Results under name and returns null,
                    // so it adds nothing to its parent's output or to Multiple's results. A single
                    // name stores the value object as it is, list or scalar; an empty name stores
                    // nothing.
                    case "SETRESULT":
                        {
                            if (output.Count != 2)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);
                            string variableName = StringOps.Sanitize(output[0].Parameter);
                            if (variableName.IndexOf(',') < 0)
                            {
                                if (!string.IsNullOrEmpty(variableName))
                                {
                                    SetResult(StringOps.Sanitize(output[0].Parameter), output[1]);
                                }
                            }
                            else
                            {
                                // Several comma-separated names take the value's list elements in
                                // order, each stored as a scalar under the trimmed name. Names
                                // beyond the list get an empty string: for "a,b,c" with elements
                                // x, y, the name c gets empty. A value collapsed to a scalar has
                                // an empty list, so every name then gets an empty string.
                                string[] variables = variableName.Split(new char[] { ',' });
                                int variableIndex = 0;
                                foreach (string variable in variables)
                                {
                                    string value = string.Empty;
                                    if (variableIndex < output[1].SubParameters.Count)
                                    {
                                        value = output[1].SubParameters[variableIndex];
                                    }

                                    SetResult(variable.Trim(),
                                        new StringParameter
                                        {
                                            Parameter = value
                                        });
                                    variableIndex++;
                                }
                            }
                            return null;
                        }
                    // REGEXSINGLE(text, pattern) returns the first match, or an empty string; the
                    // pattern is taken from GetParamOrFirstChild of the second argument. A list
                    // input gets one entry per element, empty where nothing matched, so entries
                    // stay aligned with the input positions. Regex.Match throws ArgumentException
                    // for an invalid pattern.
                    case "REGEXSINGLE":
                        {
                            if (output.Count != 2)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);

                            // which param to use?
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                            {
                                result.Parameter = string.Empty;
                                // loop through each regexes
                                foreach (string str in output[0].SubParameters)
                                {
                                    string temp = this.RegexSingle(StringOps.Sanitize(str), StringOps.Sanitize(output[1].GetParamOrFirstChild()));
                                    result.SubParameters.Add(StringOps.UnSanitize(temp));
                                }
                            }
                            else
                            {
                                string temp = this.RegexSingle(StringOps.Sanitize(output[0].Parameter), StringOps.Sanitize(output[1].GetParamOrFirstChild()));
                                result.Parameter = StringOps.UnSanitize(temp);
                            }
                            if (result.SubParameters.Count == 1)
                            {
                                result.Parameter = result.SubParameters[0];
                                result.SubParameters.Clear();
                            }

                            return result;
                        }
                    // STRIPHTML applies StringOps.StripHTML to the value, or to each list element
                    // with one output per input.
                    case "STRIPHTML":
                        {
                            if (output.Count != 1)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                            {
                                result.Parameter = string.Empty;
                                foreach (string outer in output[0].SubParameters)
                                {
                                    string stripped = this.StripHtml(StringOps.Sanitize(outer));
                                    result.SubParameters.Add(StringOps.UnSanitize(stripped));
                                }
                            }
                            else
                            {
                                string stripped = this.StripHtml(StringOps.Sanitize(output[0].Parameter));
                                result.Parameter = StringOps.UnSanitize(stripped);
                            }

                            if (result.SubParameters.Count == 1)
                            {
                                result.Parameter = result.SubParameters[0];
                                result.SubParameters.Clear();
                            }

                            return result;
                        }
                    // REGEXMULTIPLE(text, pattern) returns every match. For a list input the
                    // matches of all elements go into one flat list, so the element each match
                    // came from is not kept. Zero matches overall leave an empty result, and
                    // exactly one collapses to a scalar.
                    case "REGEXMULTIPLE":
                        {
                            if (output.Count != 2)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                            {
                                result.Parameter = string.Empty;
                                // loop through the content parameters
                                foreach (string outer in output[0].SubParameters)
                                {
                                    // extract all the matches
                                    string[] matches = this.RegexMultiple(StringOps.Sanitize(outer), StringOps.Sanitize(output[1].GetParamOrFirstChild()));
                                    foreach (string s in matches)
                                    {
                                        result.SubParameters.Add(StringOps.UnSanitize(s));
                                    }
                                }
                            }
                            else
                            {
                                // extract all the matches
                                string[] matches = this.RegexMultiple(StringOps.Sanitize(output[0].Parameter), StringOps.Sanitize(output[1].GetParamOrFirstChild()));
                                foreach (string s in matches)
                                {
                                    result.SubParameters.Add(StringOps.UnSanitize(s));
                                }
                            }

                            if (result.SubParameters.Count == 1)
                            {
                                result.Parameter = result.SubParameters[0];
                                result.SubParameters.Clear();
                            }

                            return result;
                        }
                    // GETCOOKIEHEADER(url) returns the text webClient.Cookies.GetCookieHeader
                    // produces for that URL, one entry per element for a list. new Uri throws
                    // UriFormatException when the text is not an absolute URI.
                    case "GETCOOKIEHEADER":
                        {
                            if (output.Count != 1)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);
                            // Registers the result under this node's key before it is filled in.
                            // The dictionary holds this same object, so a later GETRESULT sees the
                            // final value. Example: as top-level node 0 the key is "0_0"; as the
                            // first child of that node it would be "0_0_0_0".
                            Results.Add(prefixCount, result);
                            count++;
                            prefixCount = prefix + "_" + (count);

                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                            {
                                result.Parameter = string.Empty;

                                foreach (string outer in output[0].SubParameters)
                                {
                                    // get their cookies
                                    string cookies = webClient.Cookies.GetCookieHeader(new Uri(StringOps.Sanitize(outer)));
                                    result.SubParameters.Add(StringOps.UnSanitize(cookies));
                                }
                            }
                            else
                            {
                                // get their cookies
                                string cookies = webClient.Cookies.GetCookieHeader(new Uri(StringOps.Sanitize(output[0].Parameter)));
                                result.Parameter = StringOps.UnSanitize(cookies);
                            }

                            if (result.SubParameters.Count == 1)
                            {
                                result.Parameter = result.SubParameters[0];
                                result.SubParameters.Clear();
                            }

                            return result;
                        }
                        // DOWNLOAD(url) fetches the page text through the client, one page per
                        // list element. An empty URL gives an empty string without a request. The
                        // text is also stored in Results under the position key.
                        case "DOWNLOAD":
                            {
                                if (output.Count != 1)
                                    break;

                                StringParameter result = new StringParameter();
                                output.Add(result);
                                Results.Add(prefixCount, result);
                                count++;
                                prefixCount = prefix + "_" + (count);

                                if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                                {
                                    result.Parameter = string.Empty;

                                    foreach (string outer in output[0].SubParameters)
                                    {
                                        // get their sources
                                        string source = this.Download(StringOps.Sanitize(outer));
                                        result.SubParameters.Add(StringOps.UnSanitize(source));
                                    }
                                }
                                else
                                {
                                    // get their sources
                                    string source = this.Download(StringOps.Sanitize(output[0].Parameter));
                                    result.Parameter = StringOps.UnSanitize(source);
                                }

                                if (result.SubParameters.Count == 1)
                                {
                                    result.Parameter = result.SubParameters[0];
                                    result.SubParameters.Clear();
                                }

                                return result;
                            }
                    // DOWNLOADAJAX(url) works like DOWNLOAD but calls the client's DownloadAjax.
                    case "DOWNLOADAJAX":
                        {
                            if (output.Count != 1)
                                break;

                            StringParameter result = new StringParameter();
                            output.Add(result);
                            Results.Add(prefixCount, result);
                            count++;
                            prefixCount = prefix + "_" + (count);

                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                            {
                                result.Parameter = string.Empty;

                                foreach (string outer in output[0].SubParameters)
                                {
                                    // get their sources
                                    string source = this.DownloadAjax(StringOps.Sanitize(outer));
                                    result.SubParameters.Add(StringOps.UnSanitize(source));
                                }
                            }
                            else
                            {
                                // get their sources
                                string source = this.DownloadAjax(StringOps.Sanitize(output[0].Parameter));
                                result.Parameter = StringOps.UnSanitize(source);
                            }

                            if (result.SubParameters.Count == 1)
                            {
                                result.Parameter = result.SubParameters[0];
                                result.SubParameters.Clear();
                            }

                            return result;
                        }
                    // DOWNLOADFILE takes url and folder, plus either a referer third, or post data
                    // third and referer fourth; each form calls the matching DownloadFile overload
                    // and returns what the client returns. For a list of URLs the results are
                    // returned as a list even when there is only one, unlike most commands.
                    case "DOWNLOADFILE":
                        {
                            if (output.Count == 2)
                            {
                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);
                                // get the folder
                                string folder = StringOps.Sanitize(output[1].Parameter);

                                if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                                {
                                    result2.Parameter = string.Empty;

                                    foreach (string outer in output[0].SubParameters)
                                    {
                                        result2.SubParameters.Add(StringOps.UnSanitize(this.DownloadFile(StringOps.Sanitize(outer), folder)));
                                    }

                                    return result2;
                                }

                                result2.Parameter = StringOps.UnSanitize(this.DownloadFile(StringOps.Sanitize(output[0].Parameter), StringOps.Sanitize(output[1].Parameter)));
                                return result2;
                            }
                            else if (output.Count == 3)
                            {
                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);
                                // get the folder
                                string folder = StringOps.Sanitize(output[1].Parameter);
                                // get the referer
                                string referer = StringOps.Sanitize(output[2].Parameter);

                                if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                                {
                                    result2.Parameter = string.Empty;

                                    foreach (string outer in output[0].SubParameters)
                                    {
                                        result2.SubParameters.Add(StringOps.UnSanitize(this.DownloadFile(StringOps.Sanitize(outer), folder, referer)));
                                    }

                                    return result2;
                                }

                                result2.Parameter = StringOps.UnSanitize(this.DownloadFile(StringOps.Sanitize(output[0].Parameter), folder, referer));
                                return result2;
                            }
                            else if (output.Count == 4)
                            {
                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);
                                // get the folder
                                string folder = StringOps.Sanitize(output[1].Parameter);
                                // get the post data
                                string postdata = StringOps.Sanitize(output[2].Parameter);
                                // get the referer
                                string referer = StringOps.Sanitize(output[3].Parameter);

                                if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                                {
                                    result2.Parameter = string.Empty;

                                    foreach (string outer in output[0].SubParameters)
                                    {
                                        result2.SubParameters.Add(StringOps.UnSanitize(this.DownloadFile(StringOps.Sanitize(outer), folder, postdata, referer)));
                                    }

                                    return result2;
                                }

                                result2.Parameter = StringOps.UnSanitize(this.DownloadFile(StringOps.Sanitize(output[0].Parameter), folder, postdata, referer));
                                return result2;
                            }
                            else
                            {
                                break;
                            }
                        }
                    // UPLOAD(url, method, data) sends data with GET or POST through Upload and
                    // returns the response text. The four-argument form, UPLOAD(url, method,
                    // template, keys), first builds the data from stored results.
                    case "UPLOAD":
                        {
                            if (output.Count == 3)
                            {
                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);
                                string postdata = StringOps.Sanitize(output[2].Parameter);

                                if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                                {
                                    result2.Parameter = string.Empty;

                                    foreach (string outer in output[0].SubParameters)
                                    {
                                        string temp = this.Upload(StringOps.Sanitize(outer), StringOps.Sanitize(output[1].Parameter), postdata);
                                        result2.SubParameters.Add(StringOps.UnSanitize(temp));
                                    }
                                }
                                else
                                {
                                    string temp = this.Upload(StringOps.Sanitize(output[0].Parameter), StringOps.Sanitize(output[1].Parameter), postdata);
                                    result2.Parameter = StringOps.UnSanitize(temp);
                                }

                                if (result2.SubParameters.Count == 1)
                                {
                                    result2.Parameter = result2.SubParameters[0];
                                    result2.SubParameters.Clear();
                                }

                                return result2;
                            }
                            else if (output.Count == 4)
                            {
                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);
                                // Each comma-separated key is looked up with GetResult, untrimmed.
                                // A key that is not present contributes an empty string, and an
                                // empty key list leaves the template as it is.
                                string baseString = StringOps.Sanitize(output[2].Parameter);
                                string results = StringOps.Sanitize(output[3].Parameter);
                                if (!string.IsNullOrEmpty(results))
                                {
                                    List<string> strings = new List<string>();
                                    string[] vars = results.Split(new char[] { ',' });
                                    if (vars != null && vars.Length > 0)
                                    {
                                        foreach (string s in vars)
                                        {
                                            string temp = this.GetResult(s);
                                            strings.Add(StringOps.Sanitize(temp));
                                        }

                                        // string.Format receives the looked-up values in key
                                        // order: template "user={0}&id={1}" with keys "a,b", where
                                        // a = x and b = 7, gives "user=x&id=7". A placeholder
                                        // index beyond the number of keys makes string.Format
                                        // throw FormatException.
                                        baseString = string.Format(baseString, strings.ToArray());
                                    }
                                }

                                if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                                {
                                    result2.Parameter = string.Empty;

                                    foreach (string outer in output[0].SubParameters)
                                    {
                                        string temp = this.Upload(StringOps.Sanitize(outer), StringOps.Sanitize(output[1].Parameter), baseString);
                                        result2.SubParameters.Add(StringOps.UnSanitize(temp));
                                    }
                                }
                                else
                                {
                                    string temp = this.Upload(StringOps.Sanitize(output[0].Parameter), StringOps.Sanitize(output[1].Parameter), baseString);
                                    result2.Parameter = StringOps.UnSanitize(temp);
                                }

                                if (result2.SubParameters.Count == 1)
                                {
                                    result2.Parameter = result2.SubParameters[0];
                                    result2.SubParameters.Clear();
                                }

                                return result2;
                            }
                            else
                            {
                                break;
                            }
                        }
                    // UPLOADFILE(url, fileKey, file, formKeys, resultKeys) uploads a file with
                    // extra form fields. formKeys and resultKeys are parallel comma lists. The
                    // field collection is built only when resultKeys is non-empty and both lists
                    // have the same length; otherwise null is passed on.
                    case "UPLOADFILE":
                        {
                            if (output.Count != 5)
                                break;

                            StringParameter result2 = new StringParameter();
                            output.Add(result2);
                            Results.Add(prefixCount, result2);
                            count++;
                            prefixCount = prefix + "_" + (count);
                            string keys = StringOps.Sanitize(output[3].Parameter);
                            string values = StringOps.Sanitize(output[4].Parameter);
                            System.Collections.Specialized.NameValueCollection newKeyValues = null;
                            if (!string.IsNullOrEmpty(values))
                            {
                                string[] newKeys = keys.Split(new char[] { ',' });
                                string[] newValues = values.Split(new char[] { ',' });
                                if (newKeys != null && newKeys.Length > 0)
                                {
                                    if (newValues != null && newValues.Length > 0)
                                    {
                                        if (newKeys.Length == newValues.Length)
                                        {
                                            newKeyValues = new System.Collections.Specialized.NameValueCollection();
                                            if (newValues != null && newValues.Length > 0)
                                            {
                                                for (int i = 0; i < newKeys.Length; i++)
                                                {
                                                    string k = newKeys[i];
                                                    // Each entry of resultKeys names a Results key, not
                                                    // literal text: with formKeys "user,token" and
                                                    // resultKeys "u,t", the field user gets the stored
                                                    // value of u.
                                                    string v = this.GetResult(newValues[i]);
                                                    newKeyValues.Add(k, StringOps.Sanitize(v));
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // get the file keys
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[1].Parameter)) && output[1].SubParameters.Count > 0)
                            {
                                // populate all the files
                                result2.Parameter = string.Empty;
                                // With a list of file keys, the files list from the third argument
                                // is paired with it by index, and each pair is uploaded
                                // separately. If the two lists differ in length, or either is
                                // empty, nothing is uploaded and the result stays empty.
                                string[] filekeys = output[1].SubParameters.ConvertAll(StringOps.Sanitize).ToArray();
                                string[] files = output[2].SubParameters.ConvertAll(StringOps.Sanitize).ToArray();

                                if (filekeys != null && filekeys.Length > 0)
                                {
                                    if (files != null && files.Length > 0)
                                    {
                                        if (filekeys.Length == files.Length)
                                        {
                                            for (int fileCounter = 0; fileCounter < filekeys.Length; fileCounter++)
                                            {
                                                string temp = UploadFile(StringOps.Sanitize(output[0].Parameter),
                                                                                                    filekeys[fileCounter],
                                                                                                    files[fileCounter],
                                                                                                    newKeyValues);
                                                result2.SubParameters.Add(StringOps.UnSanitize(temp));
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Scalar form: one upload with the three argument values as given.
                                string temp = UploadFile(StringOps.Sanitize(output[0].Parameter),
                                                                                    StringOps.Sanitize(output[1].Parameter),
                                                                                    StringOps.Sanitize(output[2].Parameter),
                                                                                    newKeyValues);
                                result2.Parameter = StringOps.UnSanitize(temp);
                            }

                            if (result2.SubParameters.Count == 1)
                            {
                                result2.Parameter = result2.SubParameters[0];
                                result2.SubParameters.Clear();
                            }

                            return result2;
                        }
                        // UPLOADFILENAMELESS(url, file) uploads each file through the client's
                        // UploadFile, with no field name and no extra fields, and returns the
                        // response bytes read as ASCII text.
                        case "UPLOADFILENAMELESS":
                            {
                                if (output.Count != 2)
                                    break;

                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);                              

                                // get the file keys
                                if (string.IsNullOrEmpty(StringOps.Sanitize(output[1].Parameter)) && output[1].SubParameters.Count > 0)
                                {
                                    // populate all the files
                                    result2.Parameter = string.Empty;
                                    string[] files = output[1].SubParameters.ToArray();

                                    if (files != null && files.Length > 0)
                                    {
                                        for (int fileCounter = 0; fileCounter < files.Length; fileCounter++)
                                        {
                                            string temp = UploadFileNameless(StringOps.Sanitize(output[0].Parameter),
                                                                                StringOps.Sanitize(files[fileCounter]));
                                            result2.SubParameters.Add(StringOps.UnSanitize(temp));
                                        }
                                    }
                                }
                                else
                                {
                                    string temp = UploadFileNameless(StringOps.Sanitize(output[0].Parameter),
                                                                                     StringOps.Sanitize(output[1].Parameter));
                                    result2.Parameter = StringOps.UnSanitize(temp);
                                }

                                if (result2.SubParameters.Count == 1)
                                {
                                    result2.Parameter = result2.SubParameters[0];
                                    result2.SubParameters.Clear();
                                }

                                return result2;
                            }
                    // UPLOADFILEDOUBLE takes the same five arguments and pairs fields and files
                    // the same way as UPLOADFILE. Each upload goes through UploadFileDouble, which
                    // hands the client a one-entry dictionary of file key to file.
                    case "UPLOADFILEDOUBLE":
                        {
                            if (output.Count != 5)
                                break;

                            StringParameter result2 = new StringParameter();
                            output.Add(result2);
                            Results.Add(prefixCount, result2);
                            count++;
                            prefixCount = prefix + "_" + (count);
                            string keys = StringOps.Sanitize(output[3].Parameter);
                            string values = StringOps.Sanitize(output[4].Parameter);
                            System.Collections.Specialized.NameValueCollection newKeyValues = null;
                            if (!string.IsNullOrEmpty(values))
                            {
                                string[] newKeys = keys.Split(new char[] { ',' });
                                string[] newValues = values.Split(new char[] { ',' });
                                if (newKeys != null && newKeys.Length > 0)
                                {
                                    if (newValues != null && newValues.Length > 0)
                                    {
                                        if (newKeys.Length == newValues.Length)
                                        {
                                            newKeyValues = new System.Collections.Specialized.NameValueCollection();
                                            if (newValues != null && newValues.Length > 0)
                                            {
                                                for (int i = 0; i < newKeys.Length; i++)
                                                {
                                                    string k = newKeys[i];
                                                    string v = this.GetResult(newValues[i]);
                                                    newKeyValues.Add(k, StringOps.Sanitize(v));
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // get the file keys
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[1].Parameter)) && output[1].SubParameters.Count > 0)
                            {
                                // populate all the files
                                result2.Parameter = string.Empty;
                                string[] filekeys = output[1].SubParameters.ConvertAll(StringOps.Sanitize).ToArray();
                                string[] files = output[2].SubParameters.ConvertAll(StringOps.Sanitize).ToArray();

                                if (filekeys != null && filekeys.Length > 0)
                                {
                                    if (files != null && files.Length > 0)
                                    {
                                        if (filekeys.Length == files.Length)
                                        {
                                            for (int fileCounter = 0; fileCounter < filekeys.Length; fileCounter++)
                                            {
                                                string temp = UploadFileDouble(StringOps.Sanitize(output[0].Parameter),
                                                                                    filekeys[fileCounter],
                                                                                    files[fileCounter],
                                                                                    newKeyValues);
                                                result2.SubParameters.Add(StringOps.UnSanitize(temp));
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                string temp = UploadFileDouble(StringOps.Sanitize(output[0].Parameter),
                                                                                    StringOps.Sanitize(output[1].Parameter),
                                                                                    StringOps.Sanitize(output[2].Parameter),
                                                                                    newKeyValues);
                                result2.Parameter = StringOps.UnSanitize(temp);
                            }

                            if (result2.SubParameters.Count == 1)
                            {
                                result2.Parameter = result2.SubParameters[0];
                                result2.SubParameters.Clear();
                            }

                            return result2;
                        }
                    // REPLACE(value, old, new) replaces every occurrence of old, with one output
                    // per list element. string.Replace throws ArgumentException when old is empty.
                    case "REPLACE":
                        {
                            if (output.Count != 3)
                                break;

                            StringParameter result2 = new StringParameter();
                            output.Add(result2);
                            Results.Add(prefixCount, result2);
                            count++;
                            prefixCount = prefix + "_" + (count);
                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                            {
                                result2.Parameter = string.Empty;
                                foreach (string outer in output[0].SubParameters)
                                {
                                    string replaced = StringOps.Sanitize(outer).Replace(StringOps.Sanitize(output[1].Parameter), StringOps.Sanitize(output[2].Parameter));
                                    result2.SubParameters.Add(StringOps.UnSanitize(replaced));
                                }
                            }
                            else
                            {
                                string replaced = StringOps.Sanitize(output[0].Parameter).Replace(StringOps.Sanitize(output[1].Parameter), StringOps.Sanitize(output[2].Parameter));
                                result2.Parameter = StringOps.UnSanitize(replaced);
                            }

                            if (result2.SubParameters.Count == 1)
                            {
                                result2.Parameter = result2.SubParameters[0];
                                result2.SubParameters.Clear();
                            }

                            return result2;
                        }
                    // FORMAT(template, arg1, arg2, ...) needs at least one value after the
                    // template. Each later argument contributes only its Parameter, which the
                    // list-producing cases above leave empty. Example: "{0}-{1}", "a", "b" gives
                    // "a-b". A list of templates gives one formatted string per template.
                    case "FORMAT":
                        {
                            if (output.Count <= 1)
                                break;

                            StringParameter result2 = new StringParameter();
                            output.Add(result2);
                            Results.Add(prefixCount, result2);
                            count++;
                            prefixCount = prefix + "_" + (count);
                            List<string> formatParams = new List<string>();
                            for (int i = 1; i < output.Count; i++)
                            {
                                formatParams.Add(StringOps.Sanitize(output[i].Parameter));
                            }

                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                            {
                                result2.Parameter = string.Empty;
                                foreach (string outer in output[0].SubParameters)
                                {
                                    string formatted = string.Format(StringOps.Sanitize(outer), formatParams.ToArray());
                                    result2.SubParameters.Add(StringOps.UnSanitize(formatted));
                                }
                            }
                            else
                            {
                                string formatted = string.Format(StringOps.Sanitize(output[0].Parameter), formatParams.ToArray());
                                result2.Parameter = StringOps.UnSanitize(formatted);
                            }

                            if (result2.SubParameters.Count == 1)
                            {
                                result2.Parameter = result2.SubParameters[0];
                                result2.SubParameters.Clear();
                            }

                            return result2;
                        }
                    // TAGMATCHSINGLE(text, containing, attributeStart, attributeEnd) passes its
                    // arguments in that order to StringOps.TagMatchSingle, reading the last three
                    // with GetParamOrFirstChild. A list input gives one entry per element. For a
                    // scalar, an empty match leaves Parameter unassigned.
                    case "TAGMATCHSINGLE":
                        {
                            if (output.Count != 4)
                                break;

                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count
                                > 0)
                            {
                                // create a result
                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);
                                foreach (string outer in output[0].SubParameters)
                                {
                                    string tag = TagMatchSingle(StringOps.Sanitize(outer),
                                        StringOps.Sanitize(output[1].GetParamOrFirstChild()),
                                        StringOps.Sanitize(output[2].GetParamOrFirstChild()),
                                        StringOps.Sanitize(output[3].GetParamOrFirstChild()));
                                    result2.SubParameters.Add(StringOps.UnSanitize(tag));
                                }

                                if (result2.SubParameters.Count == 1)
                                {
                                    result2.Parameter = result2.SubParameters[0];
                                    result2.SubParameters.Clear();
                                }

                                return result2;
                            }

                            string result = TagMatchSingle(StringOps.Sanitize(output[0].Parameter),
                                StringOps.Sanitize(output[1].GetParamOrFirstChild()),
                                StringOps.Sanitize(output[2].GetParamOrFirstChild()),
                                StringOps.Sanitize(output[3].GetParamOrFirstChild()));

                            StringParameter result3 = new StringParameter();
                            output.Add(result3);
                            Results.Add(prefixCount, result3);
                            count++;
                            prefixCount = prefix + "_" + (count);
                            if (!string.IsNullOrEmpty(result))
                            {
                                result3.Parameter = StringOps.UnSanitize(result);
                            }

                            return result3;
                        }
                    // TAGMATCH with three arguments passes (text, tagStart, tagEnd); with four,
                    // the fourth goes to the skip parameter of StringOps.TagMatch. Several matches
                    // form a list, one forms a scalar, and none or null give an empty result. For
                    // a list input the matches of all elements go into one flat list.
                    case "TAGMATCH":
                        {
                            // param, tagstart, tagend
                            if (output.Count == 3)
                            {
                                if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) &&
                                    output[0].SubParameters.Count > 0)
                                {
                                    // create a result
                                    StringParameter result3 = new StringParameter();
                                    output.Add(result3);
                                    Results.Add(prefixCount, result3);
                                    count++;
                                    prefixCount = prefix + "_" + (count);

                                    foreach (string outer in output[0].SubParameters)
                                    {
                                        string[] tag = TagMatch(StringOps.Sanitize(outer),
                                            StringOps.Sanitize(output[1].GetParamOrFirstChild()),
                                            StringOps.Sanitize(output[2].GetParamOrFirstChild()));

                                        if (tag != null && tag.Length > 1)
                                        {
                                            foreach (string s in tag)
                                            {
                                                result3.SubParameters.Add(StringOps.UnSanitize(s));
                                            }
                                        }
                                        else if (tag != null && tag.Length == 1)
                                        {
                                            result3.SubParameters.Add(StringOps.UnSanitize(tag[0]));
                                        }
                                    }

                                    if (result3.SubParameters.Count == 1)
                                    {
                                        result3.Parameter = result3.SubParameters[0];
                                        result3.SubParameters.Clear();
                                    }

                                    return result3;
                                }

                                string[] result = TagMatch(StringOps.Sanitize(output[0].Parameter),
                                    StringOps.Sanitize(output[1].GetParamOrFirstChild()),
                                    StringOps.Sanitize(output[2].GetParamOrFirstChild()));

                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);
                                if (result != null && result.Length > 1)
                                {
                                    foreach (string s in result)
                                    {
                                        result2.SubParameters.Add(StringOps.UnSanitize(s));
                                    }
                                }
                                else if (result != null && result.Length == 1)
                                {
                                    result2.Parameter = StringOps.UnSanitize(result[0]);
                                }

                                if (result2.SubParameters.Count == 1)
                                {
                                    result2.Parameter = result2.SubParameters[0];
                                    result2.SubParameters.Clear();
                                }

                                return result2;
                            }
                            else if (output.Count == 4)
                            {
                                // param, attribute, tagstart, tagend
                                // param, tagstart, tagend, skip
                                if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) &&
                                    output[0].SubParameters.Count > 0)
                                {
                                    // create a result
                                    StringParameter result3 = new StringParameter();
                                    output.Add(result3);
                                    Results.Add(prefixCount, result3);
                                    count++;
                                    prefixCount = prefix + "_" + (count);
                                    foreach (string outer in output[0].SubParameters)
                                    {
                                        string[] tag = TagMatch(StringOps.Sanitize(outer),
                                            StringOps.Sanitize(output[1].GetParamOrFirstChild()),
                                            StringOps.Sanitize(output[2].GetParamOrFirstChild()),
                                            StringOps.Sanitize(output[3].GetParamOrFirstChild()));

                                        if (tag != null && tag.Length > 1)
                                        {
                                            foreach (string s in tag)
                                            {
                                                result3.SubParameters.Add(StringOps.UnSanitize(s));
                                            }
                                        }
                                        else if (tag != null && tag.Length == 1)
                                        {
                                            result3.SubParameters.Add(StringOps.UnSanitize(tag[0]));
                                        }
                                    }

                                    if (result3.SubParameters.Count == 1)
                                    {
                                        result3.Parameter = result3.SubParameters[0];
                                        result3.SubParameters.Clear();
                                    }

                                    return result3;
                                }

                                string[] result = TagMatch(StringOps.Sanitize(output[0].Parameter),
                                    StringOps.Sanitize(output[1].GetParamOrFirstChild()),
                                    StringOps.Sanitize(output[2].GetParamOrFirstChild()),
                                    StringOps.Sanitize(output[3].GetParamOrFirstChild()));
                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);
                                if (result != null && result.Length > 1)
                                {
                                    foreach (string s in result)
                                    {
                                        result2.SubParameters.Add(StringOps.UnSanitize(s));
                                    }
                                }
                                else if (result != null && result.Length == 1)
                                {
                                    result2.Parameter = StringOps.UnSanitize(result[0]);
                                }

                                if (result2.SubParameters.Count == 1)
                                {
                                    result2.Parameter = result2.SubParameters[0];
                                    result2.SubParameters.Clear();
                                }

                                return result2;
                            }
                            else
                            {
                                break;
                            }
                        }
                    // TAGMATCHFROMBEHIND(text, tagStart, tagEnd) works like the three-argument
                    // TAGMATCH but calls StringOps.TagMatchFromBehind.
                    case "TAGMATCHFROMBEHIND":
                        {
                            if (output.Count != 3)
                                break;

                            if (string.IsNullOrEmpty(StringOps.Sanitize(output[0].Parameter)) && output[0].SubParameters.Count > 0)
                            {
                                // create a result
                                StringParameter result2 = new StringParameter();
                                output.Add(result2);
                                Results.Add(prefixCount, result2);
                                count++;
                                prefixCount = prefix + "_" + (count);
                                foreach (string outer in output[0].SubParameters)
                                {
                                    string[] tag = TagMatchFromBehind(StringOps.Sanitize(outer),
                                        StringOps.Sanitize(output[1].GetParamOrFirstChild()),
                                        StringOps.Sanitize(output[2].GetParamOrFirstChild()));

                                    if (tag != null && tag.Length > 1)
                                    {
                                        foreach (string s in tag)
                                        {
                                            result2.SubParameters.Add(StringOps.UnSanitize(s));
                                        }
                                    }
                                    else if (tag != null && tag.Length == 1)
                                    {
                                        result2.SubParameters.Add(StringOps.UnSanitize(tag[0]));
                                    }
                                }

                                if (result2.SubParameters.Count == 1)
                                {
                                    result2.Parameter = result2.SubParameters[0];
                                    result2.SubParameters.Clear();
                                }

                                return result2;
                            }

                            string[] result1 = TagMatchFromBehind(StringOps.Sanitize(output[0].Parameter),
                                StringOps.Sanitize(output[1].GetParamOrFirstChild()),
                                StringOps.Sanitize(output[2].GetParamOrFirstChild()));
                            StringParameter result = new StringParameter();
                            output.Add(result);
                            Results.Add(prefixCount, result);
                            count++;
                            prefixCount = prefix + "_" + (count);
                            if (result1 != null && result1.Length > 1)
                            {
                                foreach (string s in result1)
                                {
                                    result.SubParameters.Add(StringOps.UnSanitize(s));
                                }
                            }
                            else if (result1 != null && result1.Length == 1)
                            {
                                result.Parameter = StringOps.UnSanitize(result1[0]);
                            }

                            if (result.SubParameters.Count == 1)
                            {
                                result.Parameter = result.SubParameters[0];
                                result.SubParameters.Clear();
                            }

                            return result;
                        }
                    // Unknown commands, such as an IF or IFPARAM without five children, fall
                    // through to the value of their first argument.
                    default:
                        break;
                }

                if (output.Count > 0)
                {
                    return output[0];
                }
                else
                {
                    return null;
                }
            }

            // Literal node: its Command text is the value itself, run through Decode so doubled
            // quotes collapse to one.
            StringParameter result4 = new StringParameter();
            result4.Parameter = Decode(obj.Command);
            return result4;
        }

        /// <summary>
        /// Equality used by IF. Both null counts as equal and one null as unequal. Otherwise
        /// Parameter must match ignoring case, and if either side has list elements, both lists
        /// must have the same length and match element by element, ignoring case. So "ABC" equals
        /// "abc", but the list a, b differs from the list a.
        /// </summary>
        protected bool Compare(StringParameter sp1, StringParameter sp2)
        {
            if (sp1 == null && sp2 == null)
            {
                return true;
            }

            if ((sp1 == null || sp2 == null))
            {
                return false;
            }

            if (string.Compare(sp1.Parameter, sp2.Parameter, true) != 0)
            {
                return false;
            }

            if (sp1.SubParameters.Count > 0 || sp2.SubParameters.Count > 0)
            {
                if (sp1.SubParameters.Count != sp2.SubParameters.Count)
                {
                    return false;
                }

                for (int i = 0; i < sp1.SubParameters.Count; i++)
                {
                    if (string.Compare(sp1.SubParameters[i], sp2.SubParameters[i], true) != 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Equality used by IFPARAM: compares only the single value GetParamOrFirstChild returns
        /// for each side, ignoring case, with the same null rules as Compare.
        /// </summary>
        protected bool CompareParam(StringParameter sp1, StringParameter sp2)
        {
            if (sp1 == null && sp2 == null)
            {
                return true;
            }

            if ((sp1 == null || sp2 == null))
            {
                return false;
            }

            if (string.Compare(sp1.GetParamOrFirstChild(), sp2.GetParamOrFirstChild(), true) != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the first operand's value starts with the second's, ignoring case under the
        /// current culture; both sides use GetParamOrFirstChild after Sanitize. An empty second
        /// value always matches, since every string starts with the empty string.
        /// </summary>
        protected bool StartsWith(StringParameter sp1, StringParameter sp2)
        {
            if (sp1 == null && sp2 == null)
            {
                return true;
            }

            if ((sp1 == null || sp2 == null))
            {
                return false;
            }

            if (StringOps.Sanitize(sp1.GetParamOrFirstChild()).StartsWith(StringOps.Sanitize(sp2.GetParamOrFirstChild()), StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rules as StartsWith, but tests the end of the first value.
        /// </summary>
        protected bool EndsWith(StringParameter sp1, StringParameter sp2)
        {
            if (sp1 == null && sp2 == null)
            {
                return true;
            }

            if ((sp1 == null || sp2 == null))
            {
                return false;
            }

            if (StringOps.Sanitize(sp1.GetParamOrFirstChild()).EndsWith(StringOps.Sanitize(sp2.GetParamOrFirstChild()), StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the second value occurs anywhere in the first, ignoring case. IndexOf returns
        /// 0 for an empty second value, so that case is true.
        /// </summary>
        protected bool Contains(StringParameter sp1, StringParameter sp2)
        {
            if (sp1 == null && sp2 == null)
            {
                return true;
            }

            if ((sp1 == null || sp2 == null))
            {
                return false;
            }

            if (StringOps.Sanitize(sp1.GetParamOrFirstChild()).IndexOf(StringOps.Sanitize(sp2.GetParamOrFirstChild()), StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the text of the first match, or an empty string for no match or empty content.
        /// The pattern is used as given, with default RegexOptions.
        /// </summary>
        protected string RegexSingle(string content, string pattern)
        {
            if (string.IsNullOrEmpty(content))
                return string.Empty;

            Match match = Regex.Match(content, pattern);
            if (match.Success)
            {
                return match.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the text of every non-overlapping match, in order. Empty content gives an empty
        /// array without running the pattern.
        /// </summary>
        protected string[] RegexMultiple(string content, string pattern)
        {
            if (string.IsNullOrEmpty(content))
                return new string[0];

            MatchCollection matches = Regex.Matches(content, pattern);
            List<string> finalmatches = new List<string>();
            foreach (Match match in matches)
            {
                if (match.Success)
                {
                    finalmatches.Add(match.Value);
                }
            }

            return finalmatches.ToArray();
        }

        /// <summary>
        /// An empty URL returns an empty string without a request; errors from the client are not
        /// caught here and reach the caller.
        /// </summary>
        protected string Download(string url)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            return webClient.DownloadString(url);
        }

        /// <summary>
        /// Same empty-URL rule as Download, routed to the client's DownloadAjax.
        /// </summary>
        protected string DownloadAjax(string url)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            return webClient.DownloadAjax(url);
        }

        /// <summary>
        /// Two-argument form used by DOWNLOADFILE(url, folder). It passes an empty string as the
        /// third argument of the client's three-string DownloadFile, the same overload the referer
        /// form uses.
        /// </summary>
        protected string DownloadFile(string url, string folder)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            return webClient.DownloadFile(url, folder, string.Empty);
        }

        /// <summary>
        /// Four-argument form: post data comes before the referer, in the same order as the client
        /// call.
        /// </summary>
        protected string DownloadFile(string url, string folder, string poststring, string referer)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            return webClient.DownloadFile(url, folder, poststring, referer);
        }

        protected string DownloadFile(string url, string folder, string referer)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            return webClient.DownloadFile(url, folder, referer);
        }

        /// <summary>
        /// Sends postdata to url. Only a method of GET, ignoring case and surrounding spaces,
        /// appends the data to the query string and downloads that URL. Any other text, including
        /// an empty one, posts through the client's PostPage.
        /// </summary>
        protected string Upload(string url, string method, string postdata)
        {
            string methodtype = "POST";
            if (method.Trim().ToUpper() == "GET")
            {
                methodtype = "GET";
            }

            if (methodtype == "POST")
            {
                return webClient.PostPage(url, postdata);
            }
            else
            {
                string newurl = url;
                // A '?' after the first character means a query already exists, so the data is
                // joined with '&': "page?x=1" plus "y=2" gives "page?x=1&y=2", while "page" gives
                // "page?y=2".
                if (url.IndexOf("?") > 0)
                {
                    newurl = newurl + "&" + postdata;
                }
                else
                {
                    newurl = newurl + "?" + postdata;
                }
                return webClient.DownloadString(newurl);
            }
        }

        protected string UploadString(string url, string method, string postdata)
        {
            return webClient.UploadString(url, method, postdata);
        }

        /// <summary>
        /// Passes the field collection through to the client; it is null when the UPLOADFILE case
        /// could not build it.
        /// </summary>
        protected string UploadFile(string url, string filekey, string file, System.Collections.Specialized.NameValueCollection nvc)
        {
            return webClient.UploadFilesToRemoteUrlSingle(url, filekey, file, nvc);
        }

        /// <summary>
        /// The client's UploadFile returns bytes, which are decoded as ASCII, so non-ASCII bytes in
        /// the response come back as '?'.
        /// </summary>
        protected string UploadFileNameless(string url, string file)
        {
            return Encoding.ASCII.GetString(webClient.UploadFile(url, file));
        }

        /// <summary>
        /// Wraps the single key and file in a dictionary for the client's multi-file call and
        /// passes an empty string as its last argument.
        /// </summary>
        protected string UploadFileDouble(string url, string filekey, string file, System.Collections.Specialized.NameValueCollection nvc)
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            files.Add(filekey, file);
            return webClient.UploadFilesToRemoteUrlDouble(url, files, nvc, string.Empty);
        }

        /// <summary>
        /// These public tag helpers forward their arguments unchanged to StringOps; DepthFirst
        /// reaches StringOps' tag functions only through them.
        /// </summary>
        public string[] TagMatch(string webContent, string tagStart, string tagEnd)
        {
            return StringOps.TagMatch(webContent, tagStart, tagEnd);
        }

        public string[] TagMatch(string webContent, string tagStart, string tagEnd, string skip)
        {
            return StringOps.TagMatch(webContent, tagStart, tagEnd, skip);
        }

        public string TagMatchSingle(string content, string containing, string attributestart, string attributeend)
        {
            return StringOps.TagMatchSingle(content, containing, attributestart, attributeend);
        }

        public string StripHtml(string htmlString)
        {
            return StringOps.StripHTML(htmlString);
        }

        public string[] TagMatchFromBehind(string webContent, string tagStart, string tagEnd)
        {
            return StringOps.TagMatchFromBehind(webContent, tagStart, tagEnd);
        }

        /// <summary>
        /// Returns the stored value for id through GetParamOrFirstChild, or an empty string when no
        /// such key exists. Keys are matched exactly, including case and spaces.
        /// </summary>
        protected string GetResult(string id)
        {
            if (Results.ContainsKey(id))
            {
                return Results[id].GetParamOrFirstChild();
            }

            return string.Empty;
        }

        /// <summary>
        /// Overwrites an existing key instead of throwing, so a script can reassign a name; it can
        /// also replace an entry that a command registered under a position key.
        /// </summary>
        protected void SetResult(string variableName, StringParameter content)
        {
            if (Results.ContainsKey(variableName))
            {
                Results[variableName] = content;
            }
            else
            {
                Results.Add(variableName, content);
            }
        }

        #region IMonitorDownload Members

        public void OnProgressChanged(string filename, int progress)
        {
            // Reads the delegate once into a local, so the null check and the call use the same
            // value even if a handler is removed in between.
            EventHandler<ProgressChangedEventArgs> handler = ProgressChanged;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(filename, progress));
        }

        /// <summary>
        /// Reports completion with progress fixed at 100, using the same single-read pattern as
        /// OnProgressChanged.
        /// </summary>
        public void OnComplete(string filename)
        {
            EventHandler<ProgressChangedEventArgs> handler = Complete;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(filename, 100));

        }

        /// <summary>
        /// Reports cancellation with progress fixed at 0.
        /// </summary>
        public void OnCancelled(string filename)
        {
            EventHandler<ProgressChangedEventArgs> handler = Cancelled;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(filename, 0));
        }

        #endregion
    }
}
