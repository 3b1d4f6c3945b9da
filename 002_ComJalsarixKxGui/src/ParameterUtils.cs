using System;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// The named parameters of the command line, "/name=value" (or 'name=value'), names without
    /// regard to case.
    /// </summary>
    public static class ParameterUtils
    {
        /// <summary>The value of the parameter, or null when the command line lacks it.</summary>
        public static string GetParameter(string[] args, string name)
        {
            foreach (string arg in args)
            {
                string a = arg.Trim().TrimStart('/', '\'').TrimEnd('\'');
                int eq = a.IndexOf('=');
                if (eq > 0 && string.Equals(a.Substring(0, eq), name, StringComparison.OrdinalIgnoreCase))
                {
                    return a.Substring(eq + 1);
                }
            }
            return null;
        }

        public static string GetParameter(string[] args, string name, string def)
        {
            return GetParameter(args, name) ?? def;
        }

        public static int GetParameter(string[] args, string name, int def)
        {
            int v;
            return int.TryParse(GetParameter(args, name), out v) ? v : def;
        }

        public static bool GetParameter(string[] args, string name, bool def)
        {
            bool v;
            return bool.TryParse(GetParameter(args, name), out v) ? v : def;
        }
    }
}
