using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SqlGuard.Core.Configuration;
using Task = System.Threading.Tasks.Task;

namespace SqlGuard.Ssms
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    // Load automatically at SSMS startup: SQL Guard is a global, always-on extension, so it must be
    // initialized before any query-view frame opens (only then can we hook that frame's pre-execution
    // pipeline). Being lazy (loaded only when the Tools menu is clicked) made the hooking too late.
    [ProvideAutoLoad(VSConstants.UICONTEXT.NoSolution_string, PackageAutoLoadFlags.BackgroundLoad)]
    // Provides the Tools menu command branding (title/icon). Required alongside the .vsct command table.
    [ProvideMenuResource("Menus.ctmenu", 2)]
    public sealed class SqlGuardPackage : AsyncPackage
    {
        public const string PackageGuidString = "beb4fe06-dd4c-4532-b171-dd8435f09230";

        private static readonly Guid SqlGuardCommandSetGuid = new Guid("e3c5a841-f290-4b17-9d6e-2a8c1f035b47");
        private const int CmdIdOpenSettings = 0x0100;

        private IOleCommandTarget _filter;                // field IOleCommandTarget registrato con priorita' alta
        private uint _priorityCommandCookie;              // token di registrazione del filtro
        private ViewHookManager _hookManager;
        private IVsMonitorSelection _monitorSelection;
        private SelectionEventsSink _selectionEventsSink;
        private uint _selectionEventsCookie;

        // Cartelle risolte una volta sola: la cartella dell'estensione (dove vive SqlGuard.Core.dll)
        // e la cartella di SSMS (dove gira questo devenv.exe), dove stanno le librerie SMO/XE.
        private static readonly string ExtensionDir = Path.GetDirectoryName(typeof(SqlGuardPackage).Assembly.Location);
        /// <summary>
        /// Resolved once per process from the host executable; every SMO/XE fallback path is built
        /// relative to this folder.
        /// </summary>
        private static readonly string SsmsIdeDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        // Registrato nel ctor STATICO della classe: una sola volta per AppDomain.
        // Evita le registrazioni cumulative quando VS ricarica il pacchetto nello stesso AppDomain.
        static SqlGuardPackage()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromExtensionDir;
        }

        // Il CLR chiama questo resolver quando non trova un'assembly da solo.
        private static Assembly ResolveFromExtensionDir(object sender, ResolveEventArgs args)
        {
            try
            {
                // AssemblyName strips version, culture and public key token, so the lookups below
                // match on the simple name only.
                var name = new AssemblyName(args.Name).Name;

                // Non risolvere mai le interfacce VS/SSMS: lasciamo che il CLR ignori
                // le versioni diverse di quelle caricate da SSMS.
                if (name.StartsWith("Microsoft.VisualStudio.", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("envdte", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("envdte80", StringComparison.OrdinalIgnoreCase))
                    return null;

                // SqlServer assemblies never fall through to the extension folder: if neither the
                // loaded set nor the SSMS folders have them, null is returned.
                if (name.StartsWith("Microsoft.SqlServer.", StringComparison.OrdinalIgnoreCase))
                {
                    // Se l'assembly è già caricato nel dominio (es. dal CLR del modello a oggetti,
                    // con il suo token di SSMS), lo RIUSIAMO invece di ricaricarlo dal percorso
                    // dell'estensione: due token di chiave pubblica della stessa assembly non sono
                    // cast-compatibili e il Service Broker interno di SSMS lancia SecurityException.
                    foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                        if (string.Equals(loaded.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                            return loaded;

                    // Prefer SMO assemblies from the SSMS install (Cache/$hash and CoreShare).
                    var ideDir = SsmsIdeDir;
                    if (ideDir != null)
                    {
                        // Probed in this order and the first existing file wins, so an assembly in
                        // Extensions\Application shadows copies in the older folders.
                        var candidates = new[]
                        {
                            // Cache/$hash layout (SSMS default since v20)
                            Path.Combine(ideDir, "Extensions", "Application", name + ".dll"),
                            // Legacy CoreShare layout
                            Path.Combine(ideDir, "PrivateAssemblies", name + ".dll"),
                            Path.Combine(ideDir, "PublicAssemblies", name + ".dll"),
                            Path.Combine(ideDir, name + ".dll")
                        };

                        foreach (var c in candidates)
                            if (File.Exists(c)) return Assembly.LoadFrom(c);
                    }

                    return null;
                }

                // Everything else is looked up beside this extension's own assembly; a missing
                // file or any exception ends in null, letting the CLR report its normal load
                // failure.
                var localPath = Path.Combine(ExtensionDir, name + ".dll");
                if (File.Exists(localPath)) return Assembly.LoadFrom(localPath);
            }
            catch { /* fall through */ }

            return null;
        }

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            DiagLog.Write("=== SqlGuardPackage.InitializeAsync() START ===");
            try
            {
                // The base initialization must finish before GetServiceAsync is used below.
                await base.InitializeAsync(cancellationToken, progress);
                DiagLog.Write("base.InitializeAsync() OK");

                // Sentry is opt-in: the service is disabled unless the user enabled error reporting.
                SentryService.Init(new JsonSettingsManager(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                 "SqlGuard", "settings.json")).Load().ErrorReportingEnabled);
                // Settings are read here only to decide whether error reporting starts; the same
                // file is read again wherever the settings are needed later.
                DiagLog.Write("Settings loaded OK");

                // Service acquisition and advise calls below are main-thread affine.
                await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                DiagLog.Write("Switched to main thread OK");

                // Hook the already-active view (e.g. a new query tab while the extension is still
                // initializing) and keep reacting to every active-frame change.
                _monitorSelection = await GetServiceAsync(typeof(SVsShellMonitorSelection)) as IVsMonitorSelection;
                DiagLog.Write("IVsMonitorSelection: " + (_monitorSelection != null ? "OK" : "NULL"));
                // Created even when the selection service is null, so the command filter and
                // TryHookActiveDocument always get a non-null manager.
                _hookManager = new ViewHookManager(_monitorSelection);
                if (_monitorSelection != null)
                {
                    _selectionEventsSink = new SelectionEventsSink(_hookManager);
                    // The cookie is kept so the advise can be paired with an unadvise using the
                    // same value.
                    _monitorSelection.AdviseSelectionEvents(_selectionEventsSink, out _selectionEventsCookie);
                    DiagLog.Write("AdviseSelectionEvents OK");
                }

                // Registra il filtro a priorita' alta sopra i filtri del package SSMS (QDS/Query/DocData),
                // cosi' vediamo l'Exec di SSMS prima che lo facciano gli altri target.
                var prioritySvc = await GetServiceAsync(typeof(SVsRegisterPriorityCommandTarget)) as IVsRegisterPriorityCommandTarget;
                DiagLog.Write("IVsRegisterPriorityCommandTarget: " + (prioritySvc != null ? "OK" : "NULL"));
                if (prioritySvc != null)
                {
                    _filter = new GlobalCommandFilter(_hookManager);
                    // The cookie identifies this registration; the same value is what
                    // unregistering the filter needs.
                    prioritySvc.RegisterPriorityCommandTarget(0, _filter, out _priorityCommandCookie);
                    DiagLog.Write("RegisterPriorityCommandTarget OK");
                }

                // Hooka la vista gia' attiva: al primo avvio la tab query corrente e' stata aperta
                // prima che l'estensione fosse caricata e non riceverebbe mai OnElementValueChanged.
                _hookManager.TryHookActiveDocument();
                DiagLog.Write("TryHookActiveDocument OK");

                // Voce di menu Strumenti -> Impostazioni di SQL Guard.
                var menuService = await GetServiceAsync(typeof(IMenuCommandService)) as IMenuCommandService;
                DiagLog.Write("IMenuCommandService: " + (menuService != null ? "OK" : "NULL"));
                if (menuService != null)
                {
                    var menuCommand = new OleMenuCommand(OpenSettingsWindow, new CommandID(SqlGuardCommandSetGuid, CmdIdOpenSettings));
                    // The caption is set on every status query rather than once, so it follows the
                    // current UI language.
                    menuCommand.BeforeQueryStatus += (s, e) => { ((OleMenuCommand)s).Text = Strings.MenuCaption; };
                    menuService.AddCommand(menuCommand);
                    DiagLog.Write("MenuCommand registered OK");
                }

                // Controllo aggiornamenti in background: una toast appare solo se disponibile
                // una versione piu' nuova di quella installata, altrimenti nessun messaggio.
                // Ogni controllo extra e' isolato cosi' non puo' bloccare l'avvio se manca un servizio opzionale.
                StartExtra("UpdateNotifier", () => UpdateNotifier.CheckInBackgroundAsync(this.DisposalToken));
                // Prompt di valutazione.
                StartExtra("RatingPrompt", () => RatingPrompt.ShowIfDueAsync(this, this.DisposalToken));
            }
            catch (Exception ex)
            {
                DiagLog.WriteEx("InitializeAsync", ex);
                // Rethrown after logging so a failed initialization is not hidden; the END marker
                // is written only on success.
                throw;
            }
            DiagLog.Write("=== SqlGuardPackage.InitializeAsync() END ===");
        }

        private static void StartExtra(string name, Func<Task> start)
        {
            // The returned task is not awaited: only exceptions thrown synchronously before the
            // first await are caught here, and later faults stay inside the task.
            try { start(); }
            catch (Exception ex) { DiagLog.WriteEx("StartExtra(" + name + ")", ex); }
        }

        private static void OpenSettingsWindow(object sender, EventArgs e)
        {
            var window = new SettingsWindow();
            // ShowDialog blocks until the window closes; the owner is set first so the modal
            // window stays above SSMS.
            DialogOwnerHelper.TrySetSsmsAsOwner(window); // window finestra WPF modale sopra SSMS
            window.ShowDialog();
        }

        private class SelectionEventsSink : IVsSelectionEvents
        {
            private readonly ViewHookManager _hookManager;

            public SelectionEventsSink(ViewHookManager hookManager)
            {
                _hookManager = hookManager;
            }

            // elementid == SEID_DocumentFrame: cambio del documento attivo
            public int OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
            {
                // Only document-frame changes count; varValueNew can be a non-frame or null, and
                // the 'as' cast then passes null to HookFrame.
                if (elementid == (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame)
                    _hookManager.HookFrame(varValueNew as IVsWindowFrame);
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Not used; S_OK is returned so the shell goes on notifying the other sinks.
            /// </summary>
            public int OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld,
                IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew) => VSConstants.S_OK;

            public int OnCmdUIContextChanged(uint dwCmdUICookie, int fActive) => VSConstants.S_OK;
        }
    }
}
