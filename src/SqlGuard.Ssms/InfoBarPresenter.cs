/*
 * TryShow must run on the UI thread and returns whether a bar was shown: the result of Show, the
 * legacy result after an assembly load failure, or false with a logged exception for any other
 * error.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.Shell;

namespace SqlGuard.Ssms
{
    /// <summary>
    /// InfoBar przez interfejsy VS 17+; gdy ich brak, przechodzi na klasyczne
    /// IVsInfoBarHost / IVsInfoBarUIFactory (LegacyInfoBarPresenter).
    /// </summary>
    internal static partial class InfoBarPresenter
    {
        private static Events? _events;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool TryShow(object model, Action<string?> onAction)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                return Show(model, onAction);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is FileLoadException)
            {
                // When an interop assembly used by Show is missing or cannot be loaded, the
                // failure surfaces at this call as one of these load exceptions, so it can be
                // caught here.
                DiagLog.Write("InfoBarPresenter: VS 17+ interop not present, trying the classic interfaces");
                return LegacyInfoBarPresenter.TryShow(model, onAction);
            }
            catch (Exception ex)
            {
                DiagLog.WriteEx("InfoBarPresenter.TryShow", ex);
                return false;
            }
        }
    }
}
