/*
 * Checks for a newer version in the background at startup and, only when one exists, shows an info
 * bar whose link opens the download. The check runs off the UI thread, and the method then
 * switches to the main thread before it builds and shows the bar. Every failure is logged rather
 * than thrown, and cancellation ends the method silently.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using SqlGuard.Core.Updates;

namespace SqlGuard.Ssms
{
    /// <summary>
    /// Startup update check: an info bar only when a newer version exists, nothing otherwise.
    /// </summary>
    internal static class UpdateNotifier
    {
        private const string ActionDownload = "download";

        public static async Task CheckInBackgroundAsync(CancellationToken cancellationToken)
        {
            try
            {
                var currentVersion = typeof(UpdateNotifier).Assembly.GetName().Version.ToString(3);
                // The HTTP request is started off the UI thread.
                var result = await Task.Run(
                    () => UpdateChecker.CheckAsync(currentVersion, new HttpUpdateSource(), cancellationToken),
                    cancellationToken);
                if (!result.IsUpdateAvailable)
                {
                    DiagLog.Write("UpdateNotifier: " + (result.Error == null ? "up to date" : "check failed: " + result.Error));
                    return;
                }

                // InfoBarPresenter checks that it runs on the UI thread, so this switch must come
                // before the bar is shown.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

                var model = RatingPrompt.CreateModel(Strings.ToastUpdateTitle(result.LatestVersion),
                    new[] { new InfoBarHyperlink(Strings.ToastUpdateBody, ActionDownload) });
                if (model == null || !InfoBarPresenter.TryShow(model, action =>
                    {
                        // The callback receives the clicked item's action string, or null when the
                        // bar is closed; only the download link opens the URL.
                        if (action == ActionDownload) OpenDownload(result.DownloadUrl);
                    }))
                {
                    DiagLog.Write("UpdateNotifier: InfoBar not available, notice skipped");
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DiagLog.WriteEx("UpdateNotifier.CheckInBackgroundAsync", ex);
            }
        }

        private static void OpenDownload(string url)
        {
            // UseShellExecute lets the shell open the URL in the default browser; a failure is
            // reported, not thrown.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { SentryService.Capture(ex, "UpdateNotifier.OpenDownload"); }
        }
    }
}
