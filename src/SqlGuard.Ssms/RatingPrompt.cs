/*
 * Decides when to ask the user for a rating and shows the request as an InfoBar with vote, later
 * and never links. It keeps the outcome in a RatingStateStore. ShowIfDueAsync checks
 * RatingPromptPolicy away from the UI thread, waits, and checks again. It then builds the model by
 * reflection on the main thread and hands it to InfoBarPresenter, with OnAction as the callback.
 * OnAction and OpenRatingWindow set Done, and RecordWarningShown counts warnings in the same
 * store.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using SqlGuard.Core.Feedback;

namespace SqlGuard.Ssms
{
    internal static class RatingPrompt
    {
        // Akcje InfoBara - payloady linkow.
        private const string ActionVote = "vote";
        private const string ActionLater = "later";
        private const string ActionNever = "never";

        private static readonly RatingStateStore Store = new RatingStateStore(RatingStateStore.DefaultPath);

        private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(20);

        public static async Task ShowIfDueAsync(AsyncPackage package, CancellationToken cancellationToken)
        {
            try
            {
                // Odczyt pliku stanu poza watkiem UI.
                RatingState pre = await Task.Run(() =>
                    {
                        RatingState s = Store.Load();
                        // The ?? keeps any first-seen time the store already holds, so the value
                        // is written only once.
                        if (s.FirstSeenUtc == null)
                        {
                            // Pierwsze uruchomienie - zaczynamy okres karencji.
                            s = Store.Update(st => st.FirstSeenUtc = st.FirstSeenUtc ?? DateTime.UtcNow);
                        }
                        return s;
                    }, cancellationToken);
                if (!RatingPromptPolicy.ShouldPrompt(pre, DateTime.UtcNow))
                {
                    return;
                }

                // Only a prompt that passed the first check waits 20 seconds. Cancellation during
                // the wait ends the method silently.
                await Task.Delay(StartupDelay, cancellationToken);

                // Kontekst moze sie zmienic w trakcie oczekiwania.
                RatingState recheck = await Task.Run(
                        () => Store.Load(),
                        cancellationToken);
                if (!RatingPromptPolicy.ShouldPrompt(recheck, DateTime.UtcNow))
                {
                    return;
                }

                // TryShow requires the UI thread, so this switch must come before the bar is built
                // and shown.
                await package.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

                // Each link's second argument is the string that comes back to OnAction when that
                // link is clicked.
                InfoBarModel model = CreateModel(Strings.RatingPromptText, new[]
                {
                    new InfoBarHyperlink(Strings.RatingVote, ActionVote),
                    new InfoBarHyperlink(Strings.RatingLater, ActionLater),
                    new InfoBarHyperlink(Strings.RatingNever, ActionNever)
                });

                // A null model or a failed show leaves the counters untouched.
                if (model == null || !InfoBarPresenter.TryShow(model, OnAction))
                {
                    DiagLog.Write("RatingPrompt: InfoBar not available, prompt skipped");
                    return;
                }

                // The counters change only after the bar has actually been shown.
                Store.Update(st =>
                {
                    st.PromptsShown++;
                    st.LastPromptUtc = DateTime.UtcNow;
                });
                DiagLog.Write("RatingPrompt: InfoBar shown");
            }
            catch (OperationCanceledException)
            {
                // Zamkniecie VS - nic do zrobienia.
            }
            catch (Exception ex)
            {
                DiagLog.WriteEx("RatingPrompt.ShowIfDueAsync", ex);
            }
        }

        // Osobna metoda (NoInlining), zeby typy InfoBar ladowaly sie dopiero przy wywolaniu.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static InfoBarModel CreateModel(string text, InfoBarHyperlink[] actions)
        {
            try
            {
                // Konstruktor InfoBarModel szukany po typach parametrow - rozni sie miedzy wersjami VS.
                var spans = new[] { new InfoBarTextSpan(text) };
                // Looks for a four-parameter constructor that takes the span array, the link
                // array, a value-type image parameter and a bool. With no match the method returns
                // null and the prompt is skipped.
                var ctor = typeof(InfoBarModel).GetConstructors().FirstOrDefault(c =>
                    {
                        var p = c.GetParameters();
                        return p.Length == 4
                            && p[0].ParameterType.IsAssignableFrom(spans.GetType())
                            && p[1].ParameterType.IsAssignableFrom(actions.GetType())
                            && p[2].ParameterType.IsValueType
                            && p[3].ParameterType == typeof(bool);
                    });
                if (ctor == null)
                {
                    return null;
                }

                Type monikerType = ctor.GetParameters()[2].ParameterType;
                // Falls back to the default value of the image type when no matching known moniker
                // is found.
                object moniker = KnownMoniker("StatusInformation", monikerType) ?? Activator.CreateInstance(monikerType);
                return (InfoBarModel)ctor.Invoke(new object[] { spans, actions, moniker, true });
            }
            catch (Exception ex)
            {
                DiagLog.WriteEx("RatingPrompt.CreateModel", ex);
                return null;
            }
        }

        // KnownMonikers late-bound: gdy brak pakietu ikon albo typ sie nie zgadza,
        // zwracamy null i zostaje moniker domyslny.
        private static object KnownMoniker(string name, Type monikerType)
        {
            try
            {
                // Type.GetType returns null when the assembly or type cannot be found. The moniker
                // is accepted only when its type exactly equals the constructor's parameter type.
                Type known = Type.GetType(
                    "Microsoft.VisualStudio.Imaging.KnownMonikers, Microsoft.VisualStudio.ImageCatalog");
                object moniker = known
                    ?.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    ?.GetValue(null);
                return moniker != null && moniker.GetType() == monikerType ? moniker : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Okno oceny; po wyslaniu oceny prompt juz nie wraca (Done).
        public static void OpenRatingWindow(Window owner = null)
        {
            try
            {
                var window = new RatingWindow(new HttpRatingSender());

                // An explicit owner takes precedence; otherwise SSMS becomes the owner.
                if (owner != null)
                {
                    window.Owner = owner;
                }
                else
                {
                    DialogOwnerHelper.TrySetSsmsAsOwner(window);
                }

                window.ShowDialog();
                // Closing the window without submitting leaves the state unchanged.
                if (window.Submitted)
                {
                    Store.Update(st => st.Done = true);
                }
            }
            catch (Exception ex)
            {
                SentryService.Capture(ex, "RatingPrompt.OpenRatingWindow");
            }
        }

        // Zlicza pokazane ostrzezenia w tle, bez blokowania UI.
        public static void RecordWarningShown()
        {
            // The update runs as an unawaited task, so its exceptions never reach the caller's
            // try/catch.
            Task.Run(() => Store.Update(st => st.WarningsShown++));
        }

        // Vote otwiera okno oceny, Never wylacza prompt na stale, Later/zamkniecie nic nie zmienia.
        private static void OnAction(string action)
        {
            // A null action, logged as 'close', comes from closing the bar without clicking a
            // link.
            DiagLog.Write("RatingPrompt: action '" + (action ?? "close") + "'");

            // Voting itself leaves Done unset; only a submitted rating in OpenRatingWindow sets
            // it.
            if (action == ActionVote)
            {
                OpenRatingWindow();
                return;
            }

            if (action == ActionNever)
            {
                Store.Update(st => st.Done = true);
            }
        }
    }
}
