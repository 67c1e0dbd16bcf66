/*
 * Finds the Tools menu command bar, accepting the English or Italian name. It tries three
 * late-bound lookups in turn and returns null when none succeeds.
 */
using System;

namespace SqlGuard.Ssms
{
    internal static class DteMenuHelper
    {
        private static dynamic _rawBtn;
        private static EnvDTE.CommandBarEvents _btnEvents;

        private static dynamic FindToolsTarget(dynamic commandBars, int count)
        {
            // Each name is tried as a direct key; a missing name throws, and the empty catch moves
            // on to the next candidate.
            string[] candidates = { "Tools", "Strumenti" };
            foreach (var c in candidates)
            {
                try
                {
                    return commandBars[c];
                }
                catch { }
            }
            // The fallback scan walks 1-based indices up to the count the caller supplies,
            // comparing names case-insensitively.
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    dynamic cb = commandBars.Item(i);
                    string nm = (string)cb.Name;
                    if (string.Equals(nm, "Tools", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(nm, "Strumenti", StringComparison.OrdinalIgnoreCase))
                        return cb;
                }
                catch { }
            }
            try
            {
                dynamic menuBar = commandBars["Menu Bar"];
                int cc = (int)menuBar.Controls.Count;
                for (int i = 1; i <= cc; i++)
                {
                    try
                    {
                        dynamic ctl = menuBar.Controls[i];
                        // Captions mark the access key with an ampersand, so "&Tools" becomes
                        // "Tools" before the comparison.
                        string cap = ((string)ctl.Caption).Replace("&", "").Trim();
                        if (string.Equals(cap, "Tools", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(cap, "Strumenti", StringComparison.OrdinalIgnoreCase))
                            return ctl.CommandBar;
                    }
                    catch { }
                }
            }
            catch { }
            // Null means all three lookups failed.
            return null;
        }
    }
}
