/*
 * Parses a key=value language file from a stream into an in-memory table and serves its strings by
 * key through one lazily created shared instance. Load must run before GetString. A line
 * containing '=' starts a new entry, and any following lines without '=' are joined to its value,
 * so a value can span several lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MediaLauncher
{
    public class LocalizedStringManager
    {
        private static LocalizedStringManager _instance = null;
        /// <summary>
        /// Group 1 is the key: the run of non-space, non-'=' characters just before the first '='.
        /// </summary>
        private const string regexString = @"([^=\s]*)\s*=\s*(.*)";

        public static LocalizedStringManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LocalizedStringManager();
                }

                return _instance;
            }
        }

        private Dictionary<string, string> _muiString = new Dictionary<string, string>();

        protected LocalizedStringManager()
        {
        }

        public void Load(Stream langStream)
        {
            StreamReader sr = new StreamReader(langStream);
            StringBuilder sb = new StringBuilder();
            // Holds a line that was already read and starts the next entry, because the inner loop
            // must read one line past the current entry to find where it ends.
            string remain = null;
            Regex regex = new Regex(regexString);

            _muiString.Clear();

            while (!sr.EndOfStream || !string.IsNullOrEmpty(remain))
            {
                string sline;
                string nline;

                sb.Clear();

                if (string.IsNullOrEmpty(remain))
                {
                    sline = sr.ReadLine();
                }
                else
                {
                    sline = remain;
                    remain = null;
                }

                sb.AppendLine(sline);

                while (!sr.EndOfStream)
                {
                    nline = sr.ReadLine();

                    if (!nline.Contains('='))
                    {
                        sb.AppendLine(nline);
                        remain = null;
                    }
                    else
                    {
                        remain = nline;
                        break;
                    }
                }

                Match ret = regex.Match(sb.ToString());
                if (ret.Success)
                {
                    string key = ret.Groups[1].Value;
                    // The value is everything after the first '=', trimmed, so embedded line
                    // breaks survive; e.g. "A = one" followed by "two" gives "one", a newline,
                    // then "two".
                    string value = sb.ToString().Substring(sb.ToString().IndexOf('=') + 1).Trim();

                    // Add throws on a duplicate key, which aborts the whole load.
                    _muiString.Add(key, value);
                }
            }

            sr.Close();
        }

        public string GetString(string key)
        {
            // Throws KeyNotFoundException for a key the loaded file did not define.
            return _muiString[key];
        }
    }
}
