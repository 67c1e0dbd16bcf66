/*
 * Show collects the shell, the InfoBar factory, the main-window host and the IVsInfoBar model, and
 * logs and returns false if any of them is missing. Otherwise it creates the UI element,
 * subscribes an Events sink and adds the element to the host. The sink turns a link click or a
 * close into exactly one call of the callback, then unsubscribes itself.
 */
using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace SqlGuard.Ssms
{
    /// <summary>
    /// Klasyczny InfoBar przez IVsInfoBarHost / IVsInfoBarUIFactory - droga zapasowa
    /// dla InfoBarPresenter.
    /// </summary>
    internal static class LegacyInfoBarPresenter
    {
        /// <summary>
        /// Holds the sink of the most recently shown bar, so that sink stays referenced while it is
        /// subscribed.
        /// </summary>
        private static Events? _events;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool TryShow(object model, Action<string?> onAction)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                return Show(model, onAction);
            }
            catch (Exception ex)
            {
                DiagLog.WriteEx("LegacyInfoBarPresenter.TryShow", ex);
                return false;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Show(object model, Action<string?> onAction)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var shell = Package.GetGlobalService(typeof(SVsShell)) as IVsShell;
            var factory = Package.GetGlobalService(typeof(SVsInfoBarUIFactory)) as IVsInfoBarUIFactory;

            object? hostObj = null;
            // Without a shell, hr stays -1 and is logged as 0xFFFFFFFF.
            int hr = shell != null
                ? shell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out hostObj)
                : -1;

            var host = hostObj as IVsInfoBarHost;
            var infoBar = model as IVsInfoBar;

            if (shell == null || factory == null || hr < 0 || host == null || infoBar == null)
            {
                DiagLog.Write($"LegacyInfoBarPresenter: not available (shell={shell != null}, factory={factory != null}, "
                    + $"hr=0x{hr:X8}, host={host != null}, model={infoBar != null})");
                return false;
            }

            IVsInfoBarUIElement element = factory.CreateInfoBar(infoBar);
            if (element == null)
            {
                return false;
            }

            var events = new Events(onAction);
            element.Advise(events, out events.Cookie);
            _events = events;
            host.AddInfoBar(element);
            return true;
        }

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

                // The link's action context carries the string passed to the callback; a context
                // that is not a string becomes null.
                string? action = actionItem.ActionContext as string;

                // Finish runs before Close. If Close raises OnClosed, the guard is already set, so
                // no second, null action is reported.
                Finish(element);
                element.Close();
                Report(action);
            }

            /// <summary>
            /// Closing the bar without clicking a link reports null, unless a click has already
            /// reported.
            /// </summary>
            public void OnClosed(IVsInfoBarUIElement element)
            {
                ThreadHelper.ThrowIfNotOnUIThread();

                if (Finish(element))
                {
                    Report(null);
                }
            }

            /// <summary>
            /// Returns true only on the first call for this sink. Unsubscribe errors are ignored.
            /// The static field is cleared only while it still points at this sink, because a newer
            /// bar may have replaced it.
            /// </summary>
            private bool Finish(IVsInfoBarUIElement element)
            {
                ThreadHelper.ThrowIfNotOnUIThread();

                if (_done)
                {
                    return false;
                }

                _done = true;

                try
                {
                    element.Unadvise(Cookie);
                }
                catch { }

                if (ReferenceEquals(_events, this))
                {
                    _events = null;
                }

                return true;
            }

            /// <summary>
            /// Exceptions thrown by the callback are logged instead of reaching the shell.
            /// </summary>
            private void Report(string? action)
            {
                try
                {
                    _onAction(action);
                }
                catch (Exception ex)
                {
                    DiagLog.WriteEx("LegacyInfoBarPresenter.OnAction", ex);
                }
            }
        }
    }
}
