using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace SqlGuard.Ssms
{
    internal static partial class InfoBarPresenter
    {
        /// <summary>
        /// Shows the model on the main window's info bar through the VS 17+ interop services; false
        /// when a piece is missing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Show(object model, Action<string?> onAction)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var shell = ServiceProvider.GlobalProvider.GetService(typeof(SVsShell)) as IVsShell;
            var factory = ServiceProvider.GlobalProvider.GetService(typeof(SVsInfoBarUIFactory)) as IVsInfoBarUIFactory;
            object? hostObj = null;
            if (shell == null || factory == null || !(model is IVsInfoBar infoBar)
                || ErrorHandler.Failed(shell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out hostObj))
                || !(hostObj is IVsInfoBarHost host))
            {
                DiagLog.Write($"InfoBarPresenter: not available (shell={shell != null}, factory={factory != null}, host={hostObj != null})");
                return false;
            }

            var element = factory.CreateInfoBar(infoBar);
            if (element == null) return false;

            var events = new Events(onAction);
            element.Advise(events, out events.Cookie);
            // Held here while the bar is open; the sink clears it when the bar reports its outcome.
            _events = events;
            host.AddInfoBar(element);
            return true;
        }

        /// <summary>
        /// Reports one outcome per bar: the clicked item's ActionContext, or null when closed
        /// without a click.
        /// </summary>
        private sealed class Events : IVsInfoBarUIEvents
        {
            private readonly Action<string?> _onAction;
            public uint Cookie;
            private bool _done;

            public Events(Action<string?> onAction)
            {
                _onAction = onAction;
            }

            public void OnActionItemClicked(IVsInfoBarUIElement element, IVsInfoBarActionItem actionItem)
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                // Finished before Close, whose OnClosed would otherwise report a second outcome.
                if (!Finish(element)) return;
                element.Close();
                Report(actionItem.ActionContext as string);
            }

            public void OnClosed(IVsInfoBarUIElement element)
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                if (Finish(element)) Report(null);
            }

            private bool Finish(IVsInfoBarUIElement element)
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                if (_done) return false;
                _done = true;

                try { element.Unadvise(Cookie); }
                catch { }
                if (ReferenceEquals(_events, this)) _events = null;
                return true;
            }

            private void Report(string? action)
            {
                try { _onAction(action); }
                catch (Exception ex) { DiagLog.WriteEx("InfoBarPresenter.OnAction", ex); }
            }
        }
    }
}
