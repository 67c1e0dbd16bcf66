/*
 * Treats each command that passes through it as a cue to hook the active document, at most once
 * per 200 ms. It never handles the command itself.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;

namespace SqlGuard.Ssms
{
    internal class GlobalCommandFilter : IOleCommandTarget
    {
        private readonly ViewHookManager _hookManager;
        /// <summary>
        /// A fifth of a second in Stopwatch ticks; with a frequency of 10,000,000 this is 2,000,000
        /// ticks.
        /// </summary>
        private static readonly long ThrottleInterval = System.Diagnostics.Stopwatch.Frequency / 5;
        private long _lastHookTimestamp;

        public GlobalCommandFilter(ViewHookManager hookManager)
        {
            _hookManager = hookManager;
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();

            if (now - _lastHookTimestamp > ThrottleInterval)
            {
                _lastHookTimestamp = now;
                _hookManager.TryHookActiveDocument();
            }

            // Reporting the command as not supported lets the shell pass it on to the real
            // handler.
            return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
        }
    }
}
