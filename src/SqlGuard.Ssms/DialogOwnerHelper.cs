/*
 * Gets the shell's dialog owner window through IVsUIShell and sets its handle as the Win32 owner
 * of a WPF window via WindowInteropHelper.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace SqlGuard.Ssms
{
    /// <summary>
    /// Ustawia SSMS jako właściciela dialogów SqlGuard, żeby forma nie chodziła pod SSMS.
    /// </summary>
    internal static class DialogOwnerHelper
    {
        public static void TrySetSsmsAsOwner(Window window)
        {
            try
            {
                var uiShell = Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;

                // The owner is set only when the shell call returns S_OK with a non-zero handle.
                // In every other case, and on any exception reported to Sentry, the window is
                // shown without an owner.
                if (uiShell != null
                    && uiShell.GetDialogOwnerHwnd(out var ownerHandle) == 0
                    && ownerHandle != IntPtr.Zero)
                {
                    new WindowInteropHelper(window).Owner = ownerHandle;
                }
            }
            catch (Exception ex)
            {
                SentryService.Capture(ex, "DialogOwnerHelper.TrySetSsmsAsOwner");
            }
        }
    }
}
