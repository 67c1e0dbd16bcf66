/*
 * Edits SqlGuard settings in a WPF dialog. The constructor loads one settings object through an
 * ISettingsManager and fills the rule list, the stored-procedure box, the error-reporting check
 * box and the table whitelist from it, then starts a quiet update check. The rule view models'
 * Enabled property writes straight into the loaded rule settings, while whitelist entries are
 * edited on separate view-model copies. Save_Click is the only place the edited values are copied
 * back and handed to the manager. Cancel_Click closes without saving. The whitelist form switches
 * between add and edit mode through _editingEntry, and ResetForm returns it to add mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SqlGuard.Core.Configuration;
using SqlGuard.Core.Rules;
using SqlGuard.Core.Updates;

namespace SqlGuard.Ssms
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Persists the settings; Load is called once in the constructor and Save only in
        /// Save_Click.
        /// </summary>
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// The single loaded settings instance; rule view models hold references into its Rules
        /// list, so their Enabled changes land here directly.
        /// </summary>
        private readonly SqlGuardSettings _settings;
        /// <summary>
        /// Working copies of the whitelist entries, each built with its own new rule-id list, so
        /// edits stay off _settings until Save_Click rebuilds TableWhitelist from them.
        /// </summary>
        private readonly List<WhitelistEntryViewModel> _whitelistVMs;

        // Stored when an update is found; Download button opens this URL.
        private string _pendingDownloadUrl;

        // Non-null when the form is in edit mode for an existing entry.
        private WhitelistEntryViewModel _editingEntry;

        private static string CurrentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        /// <summary>
        /// Stores settings as settings.json in a SqlGuard folder under the user's roaming
        /// application data.
        /// </summary>
        public SettingsWindow()
            : this(new JsonSettingsManager(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SqlGuard", "settings.json")))
        {
        }

        /// <summary>
        /// Takes the manager as a parameter so another ISettingsManager can be supplied; the
        /// parameterless constructor chains here.
        /// </summary>
        internal SettingsWindow(ISettingsManager settingsManager)
        {
            // Must run first so the named controls used below exist.
            InitializeComponent();
            _settingsManager = settingsManager;
            _settings = _settingsManager.Load();

            ApplyLocalization();

            // FindResource throws if a key is missing, so these three style resources must be
            // defined for the window to open.
            var criticalBrush = (Brush)FindResource("Danger");
            var warningBrush  = (Brush)FindResource("Warning");
            var infoBrush     = (Brush)FindResource("MutedText");

            RulesList.ItemsSource =
                _settings.Rules
                    .Select(setting =>
                    {
                        // Null when a saved setting names an id the catalog lacks; the view model
                        // then falls back to the raw id.
                        var rule = RuleCatalog.AllRules.FirstOrDefault(r => r.Id == setting.RuleId);
                        return new RuleDisplayViewModel(setting, rule, criticalBrush, warningBrush, infoBrush);
                    })
                    .ToList();

            // One procedure per line, the same format Save_Click parses back.
            DangerousProceduresBox.Text = string.Join("\n", _settings.DangerousStoredProcedures);

            ChkErrorReporting.IsChecked = _settings.ErrorReportingEnabled;

            _whitelistVMs = _settings.TableWhitelist
                .Select(e => new WhitelistEntryViewModel(e.TableName, new List<string>(e.IgnoredRuleIds)))
                .ToList();

            RefreshWhitelistView();
            BuildRuleChipPicker();

            TbVersionLabel.Text = Strings.SettingsVersionLabel + " " + CurrentVersion;

            // Fire-and-forget: the constructor does not wait, and silent mode hides failures from
            // the user.
            _ = CheckForUpdatesAsync(silent: true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        // ── Localization ──────────────────────────────────────────────────────

        private void ApplyLocalization()
        {
            Title = Strings.SettingsTitle;
            RunRateLink.Text = Strings.SettingsRateLink;

            TbActiveRules.Text          = Strings.SettingsActiveRules;
            TbActiveRulesSubtitle.Text  = Strings.SettingsActiveRulesSubtitle;

            TbDangerousProcs.Text         = Strings.SettingsDangerousProcs;
            TbDangerousProcsSubtitle.Text = Strings.SettingsDangerousProcsSubtitle;

            TbTableWhitelist.Text          = Strings.SettingsTableWhitelist;
            TbTableWhitelistSubtitle.Text  = Strings.SettingsTableWhitelistSubtitle;
            TbWhitelistHint.Text           = Strings.SettingsWhitelistHint;
            TbFormTitle.Text               = Strings.SettingsAddEntryTitle;
            TbTableNameHint.Text           = Strings.SettingsTableNameHint;
            TbIgnoreRulesHint.Text         = Strings.SettingsIgnoreRulesHint;
            BtnSelectAllRules.Content      = Strings.SettingsSelectAllRules;
            BtnSelectNoRules.Content       = Strings.SettingsSelectNoRules;
            BtnAddEntry.Content            = Strings.SettingsAddEntry;
            BtnCancelEdit.Content          = Strings.SettingsCancelEdit;

            BtnCancel.Content                = Strings.SettingsCancel;
            BtnSave.Content                  = Strings.SettingsSave;
            ChkErrorReporting.Content        = Strings.SettingsErrorReporting;
            TbErrorReportingNote.Text        = Strings.SettingsErrorReportingNote;
            BtnCheckUpdates.Content          = Strings.SettingsCheckUpdates;
            BtnDownloadUpdate.Content        = Strings.SettingsDownload;
        }

        // ── Rule chip picker ──────────────────────────────────────────────────

        private void BuildRuleChipPicker()
        {
            RuleChipPanel.Children.Clear();
            // Only rules that can be ignored per table get a chip; Tag carries the rule id that
            // the whitelist handlers read back.
            foreach (var rule in RuleCatalog.AllRules.Where(r => r.AppliesToTableWhitelist))
            {
                var chip = new ToggleButton
                {
                    Content = rule.DisplayName,
                    Tag = rule.Id,
                    ToolTip = rule.Description,
                    Style = (Style)FindResource("PickerChip")
                };
                RuleChipPanel.Children.Add(chip);
            }
        }

        private IEnumerable<ToggleButton> RuleChips
            => RuleChipPanel.Children.OfType<ToggleButton>();

        private void SelectAllRules_Click(object sender, RoutedEventArgs e
        ) { foreach (var chip in RuleChips) chip.IsChecked = true; }

        private void SelectNoRules_Click(object sender, RoutedEventArgs e
        ) { foreach (var chip in RuleChips) chip.IsChecked = false; }

        // ── Whitelist list helpers ────────────────────────────────────────────

        private void RefreshWhitelistView()
        {
            // The list and its view models raise no change notifications, so the source is cleared
            // and reassigned to make the ListView rebuild its items.
            WhitelistListView.ItemsSource = null;
            WhitelistListView.ItemsSource = _whitelistVMs;
        }

        private void ShowFormError(string message)
        {
            TbFormError.Text = message;
            TbFormError.Visibility = Visibility.Visible;
        }

        private void HideFormError()
        {
            TbFormError.Visibility = Visibility.Collapsed;
        }

        private void ResetForm()
        {
            // Also leaves edit mode, so the next click on the add button creates or merges instead
            // of overwriting.
            NewTableNameBox.Text = "";
            foreach (var chip in RuleChips) chip.IsChecked = false;
            HideFormError();

            _editingEntry = null;
            TbFormTitle.Text   = Strings.SettingsAddEntryTitle;
            BtnAddEntry.Content = Strings.SettingsAddEntry;
            BtnCancelEdit.Visibility = Visibility.Collapsed;
        }

        // ── Whitelist CRUD ────────────────────────────────────────────────────

        private void WhitelistEntry_Click(object sender, MouseButtonEventArgs e)
        {
            var border = (Border)sender;
            // The clicked Border's Tag must hold the entry; anything else is ignored.
            if (!(border.Tag is WhitelistEntryViewModel entry)) return;

            _editingEntry = entry;
            NewTableNameBox.Text = entry.TableName;
            // A chip is checked when its id is in the entry's list; ids with no matching chip are
            // not shown and are not kept when the entry is updated.
            foreach (var chip in RuleChips)
                chip.IsChecked = entry.IgnoredRuleIds.Contains((string)chip.Tag);

            TbFormTitle.Text    = Strings.SettingsEditEntryTitle;
            BtnAddEntry.Content = Strings.SettingsUpdateEntry;
            BtnCancelEdit.Visibility = Visibility.Visible;
            HideFormError();
            NewTableNameBox.Focus();
        }

        private void CancelEdit_Click(object sender, RoutedEventArgs e) => ResetForm();

        private void AddWhitelistEntry_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed so "  Orders " and "Orders" count as the same name in the duplicate check
            // below.
            var tableName = NewTableNameBox.Text.Trim();
            if (string.IsNullOrEmpty(tableName))
            {
                ShowFormError(Strings.SettingsMsgNoTable);
                NewTableNameBox.Focus();
                return;
            }

            var ignoredRuleIds = RuleChips.Where(c => c.IsChecked ?? false)
                                         .Select(c => (string)c.Tag)
                                         .ToList();

            // An entry with no ignored rules would have no effect, so at least one chip must be
            // checked.
            if (ignoredRuleIds.Count == 0)
            {
                ShowFormError(Strings.SettingsMsgNoRules);
                return;
            }

            // In edit mode the chosen entry is overwritten in place, name included, without
            // checking other entries for the same name.
            if (_editingEntry != null)
            {
                _editingEntry.TableName = tableName;
                _editingEntry.IgnoredRuleIds = ignoredRuleIds;
            }
            else
            {
                // In add mode a name matching an existing entry case-insensitively merges into it:
                // existing "dbo.Orders" with [A] plus "DBO.ORDERS" with [A, B] becomes
                // "dbo.Orders" with [A, B].
                var existing = _whitelistVMs.FirstOrDefault(v =>
                    string.Equals(v.TableName, tableName, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                    existing.IgnoredRuleIds = existing.IgnoredRuleIds.Union(ignoredRuleIds).ToList();
                else
                    _whitelistVMs.Add(new WhitelistEntryViewModel(tableName, ignoredRuleIds));
            }

            RefreshWhitelistView();
            ResetForm();
        }

        private void RemoveWhitelistEntry_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            if (!(btn.Tag is WhitelistEntryViewModel entry)) return;
            // Leaves edit mode first so a later update cannot target an entry that is no longer in
            // the list.
            if (ReferenceEquals(_editingEntry, entry)) ResetForm();
            _whitelistVMs.Remove(entry);
            RefreshWhitelistView();
        }

        // ── Save / Cancel ─────────────────────────────────────────────────────

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Split on '\n' and trimmed, which also strips '\r' from Windows line ends:
            // "sp_a\r\n\r\nsp_b" gives ["sp_a", "sp_b"] once the empty middle line is dropped.
            _settings.DangerousStoredProcedures =
                DangerousProceduresBox.Text
                    .Split('\n')
                    .Select(line => line.Trim())
                    .Where(line => line.Length > 0)
                    .ToList();

            // The new entries share the view models' rule-id lists rather than copying them.
            _settings.TableWhitelist = _whitelistVMs
                .Select(vm => new WhitelistEntry { TableName = vm.TableName, IgnoredRuleIds = vm.IgnoredRuleIds })
                .ToList();

            _settings.ErrorReportingEnabled = ChkErrorReporting.IsChecked ?? false;
            // Applies the error-reporting choice immediately, before the settings are written.
            SentryService.Init(_settings.ErrorReportingEnabled);

            _settingsManager.Save(_settings);
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        // ── Updates ───────────────────────────────────────────────────────────

        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
            => await CheckForUpdatesAsync(silent: false);

        private async Task CheckForUpdatesAsync(bool silent)
        {
            // Disabled for the duration of the check so clicks cannot start overlapping requests.
            BtnCheckUpdates.IsEnabled = false;
            if (!silent)
            {
                TbUpdateStatus.Text = Strings.SettingsCheckingForUpdates;
                BtnDownloadUpdate.Visibility    = Visibility.Collapsed;
                TbUpdateCloseSsmsNote.Visibility = Visibility.Collapsed;
            }

            var result = await UpdateChecker.CheckAsync(CurrentVersion, new HttpUpdateSource());

            BtnCheckUpdates.IsEnabled = true;

            // A failed check changes nothing visible in silent mode; the button is already
            // re-enabled above.
            if (result.Error != null)
            {
                if (!silent) TbUpdateStatus.Text = Strings.SettingsUpdateCheckFailed;
                return;
            }

            // Only errors are silenced: a successful check updates the status text even when
            // silent.
            if (result.IsUpdateAvailable)
            {
                // Remembered for DownloadUpdate_Click, which does nothing until this is set.
                _pendingDownloadUrl = result.DownloadUrl;
                TbUpdateStatus.Text = Strings.SettingsUpdateAvailable(result.LatestVersion);
                BtnDownloadUpdate.Visibility = Visibility.Visible;
                TbUpdateCloseSsmsNote.Text = Strings.SettingsCloseSsmsBeforeInstall;
                TbUpdateCloseSsmsNote.Visibility = Visibility.Visible;
            }
            else
            {
                TbUpdateCloseSsmsNote.Visibility = Visibility.Collapsed;
                TbUpdateStatus.Text = Strings.SettingsUpToDate;
                BtnDownloadUpdate.Visibility = Visibility.Collapsed;
            }
        }

        private void RateSqlGuard_Click(object sender, RoutedEventArgs e)
            => RatingPrompt.OpenRatingWindow(this);

        private void DownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_pendingDownloadUrl)) return;
            // UseShellExecute lets the operating system open the URL with its default handler; any
            // failure is reported through SentryService instead of escaping the click handler.
            try { Process.Start(new ProcessStartInfo(_pendingDownloadUrl) { UseShellExecute = true }); }
            catch (Exception ex) { SentryService.Capture(ex, "SettingsWindow.DownloadUpdate_Click"); }
        }

        // ── View models ───────────────────────────────────────────────────────

        private class RuleDisplayViewModel
        {
            /// <summary>
            /// Held by reference so Enabled reads and writes the loaded setting itself.
            /// </summary>
            private readonly RuleSetting _setting;

            public RuleDisplayViewModel(
                RuleSetting setting,
                IRule rule,
                Brush criticalBrush,
                Brush warningBrush,
                Brush infoBrush)
            {
                _setting    = setting;
                DisplayName = rule?.DisplayName ?? setting.RuleId;
                Description = rule?.Description  ?? "";
                // Override first, then the rule's default, then Warning: a setting with no
                // override whose id is missing from the catalog shows as Warning.
                var effectiveSeverity = setting.SeverityOverride ?? rule?.DefaultSeverity ?? RuleSeverity.Warning;
                switch (effectiveSeverity)
                {
                    case RuleSeverity.Critical:
                        SeverityLabel = Strings.SeverityCritical;
                        SeverityBrush = criticalBrush;
                        break;
                    case RuleSeverity.Warning:
                        SeverityLabel = Strings.SeverityWarning;
                        SeverityBrush = warningBrush;
                        break;
                    // Any severity other than Critical or Warning is shown as Info.
                    default:
                        SeverityLabel = Strings.SeverityInfo;
                        SeverityBrush = infoBrush;
                        break;
                }
            }

            public bool Enabled
            {
                get => _setting.Enabled;
                set => _setting.Enabled = value;
            }

            public string DisplayName { get; }
            public string Description { get; }
            public string SeverityLabel { get; }
            public Brush SeverityBrush { get; }
        }

        private class WhitelistEntryViewModel
        {
            /// <summary>
            /// Keeps the passed list itself; callers pass a new list so the saved settings are not
            /// shared.
            /// </summary>
            public WhitelistEntryViewModel(string tableName, List<string> ignoredRuleIds)
            {
                TableName        = tableName;
                IgnoredRuleIds   = ignoredRuleIds;
            }

            public string TableName { get; set; }
            public List<string> IgnoredRuleIds { get; set; }

            /// <summary>
            /// Recomputed on every read; an id missing from the catalog is shown as the id itself.
            /// </summary>
            public List<string> RuleDisplayNames =>
                IgnoredRuleIds
                    .Select(id => RuleCatalog.AllRules.FirstOrDefault(r => r.Id == id)?.DisplayName ?? id)
                    .ToList();
        }
    }
}
