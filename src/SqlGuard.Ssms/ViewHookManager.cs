using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace SqlGuard.Ssms
{
    /// <summary>
    /// Puts one LocalViewCommandFilter at the head of each query editor's command chain.
    /// </summary>
    internal class ViewHookManager
    {
        private readonly IVsMonitorSelection? _monitorSelection;
        /// <summary>
        /// One filter per text view, kept alive as long as its view so that none is made twice or
        /// collected while the view still routes commands to it.
        /// </summary>
        private readonly ConditionalWeakTable<IVsTextView, LocalViewCommandFilter> _filters =
            new ConditionalWeakTable<IVsTextView, LocalViewCommandFilter>();

        public ViewHookManager(IVsMonitorSelection? monitorSelection)
        {
            _monitorSelection = monitorSelection;
        }

        public void TryHookActiveDocument()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (_monitorSelection == null) return;

            try
            {
                if (_monitorSelection.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out var frame) == VSConstants.S_OK)
                    HookFrame(frame as IVsWindowFrame);
            }
            catch (Exception ex)
            {
                DiagLog.WriteEx("ViewHookManager.TryHookActiveDocument", ex);
            }
        }

        public void HookFrame(IVsWindowFrame? frame)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (frame == null) return;

            try
            {
                // Null for frames without a text editor (Object Explorer details, designers...).
                var textView = VsShellUtilities.GetTextView(frame);
                if (textView == null || _filters.TryGetValue(textView, out _)) return;

                _filters.Add(textView, new LocalViewCommandFilter(textView, frame));
                DiagLog.Write("ViewHookManager: command filter added to the active text view");
            }
            catch (Exception ex)
            {
                DiagLog.WriteEx("ViewHookManager.HookFrame", ex);
            }
        }
    }
}
