// Stand-in for the command-line parser ElviRex and MiveRex use: switches -N, --N or /N with
// their value after '=' or ':' or as the next token; a bare switch reads as "true".
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CommandLine.Utility
{
    public class Arguments
    {
        // A switch is a prefix and a plain name, then '=' or ':' and the value, or nothing;
        // so "/tmp/x", "C:\x" or "-5" are values, never switches.
        static readonly Regex Switch = new Regex(@"^(--|-|/)([A-Za-z_][A-Za-z0-9_]*)(?:[=:](.*))?$", RegexOptions.Singleline);

        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Arguments(string[] args)
        {
            string pending = null;
            foreach (string arg in args)
            {
                Match m = Switch.Match(arg);
                if (m.Success)
                {
                    if (pending != null) values[pending] = "true";
                    pending = null;
                    if (m.Groups[3].Success) values[m.Groups[2].Value] = Unquote(m.Groups[3].Value);
                    else pending = m.Groups[2].Value;
                }
                else if (pending != null)
                {
                    values[pending] = Unquote(arg);
                    pending = null;
                }
            }
            if (pending != null) values[pending] = "true";
        }

        public string this[string name]
        {
            get { string v; return values.TryGetValue(name, out v) ? v : null; }
        }

        static string Unquote(string value)
        {
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                return value.Substring(1, value.Length - 2);
            return value;
        }
    }
}
