using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using SqlGuard.Core.Engine;
using SqlGuard.Core.Rules;

namespace SqlGuard.Ssms
{
    /// <summary>Result of the SqlGuard warning dialog.</summary>
    public enum WarningDialogDecision
    {
        /// <summary>The user did not confirm.</summary>
        Cancel,
        /// <summary>The user decided to run once without silencing the rule.</summary>
        RunOnce,
        /// <summary>The user decided to run and silence the rule for this session.</summary>
        RunAndIgnoreForSession,
    }

    /// <summary>
    /// Modal dialog shown when SqlGuard detects potentially risky SQL:
    /// a scrollable list of risks (one card per rule result, with severity, message and
    /// affected objects), typed confirmation inputs, and the option to silence the risk
    /// for the rest of the session.
    /// </summary>
    public partial class WarningDialog : Window
    {
        private readonly List<ConfirmField> _confirmFields = new List<ConfirmField>();

        // Rules whose cards show an estimated row count for the affected table.
        private static readonly HashSet<string> RowCountEligibleRules = new HashSet<string>
        {
            "DELETE_NO_WHERE",
            "UPDATE_NO_WHERE",
            "TRUNCATE_TABLE",
        };

        private readonly string _server;
        private readonly string _database;
        private readonly CancellationTokenSource _rowCountCts = new CancellationTokenSource();

        public WarningDialogDecision Decision { get; private set; }

        public WarningDialog(AnalysisResult analysis, string server, string database)
        {
            InitializeComponent();
            ApplyLocalization();

            _server = server ?? "";
            _database = database ?? "";

            // One card per rule result; nothing is grouped or filtered.
            var riskItems = analysis.Results.Select(RiskItem.From).ToList();
            RisksList.ItemsSource = riskItems;

            // Cancelling on Closed stops outstanding row-count fetches, and FetchRowCountAsync
            // checks this token before touching any card.
            Closed += (_, __) => _rowCountCts.Cancel();
            // Fetches start only after first render, so the dialog appears at once and counts fill
            // in as each estimate arrives.
            ContentRendered += (_, __) => StartRowCountFetches(riskItems);

            // The threshold is handed to ConfirmationRequirement.From together with the analysis;
            // how it shapes the requirement is decided there.
            BuildConfirmation(ConfirmationRequirement.From(analysis, ConfirmationRequirement.DefaultPerObjectThreshold));
        }

        private void BuildConfirmation(ConfirmationRequirement requirement)
        {
            // No typed confirmation is needed, so both run buttons are enabled at once and the
            // confirm panel stays collapsed.
            if (requirement.Mode == ConfirmationMode.None)
            {
                RunAnywayButton.IsEnabled = true;
                RunAndIgnoreButton.IsEnabled = true;
                return;
            }

            ConfirmPanel.Visibility = Visibility.Visible;

            // A single object gets one unlabelled box; several objects each get a labelled box,
            // and every one must be typed to enable running.
            if (requirement.Mode == ConfirmationMode.PerObject && requirement.Objects.Count == 1)
            {
                ConfirmLabel.Text = Strings.WarnConfirmPrompt(requirement.Objects[0]);
                AddConfirmField(requirement.Objects[0], showName: false);
            }
            else if (requirement.Mode == ConfirmationMode.PerObject)
            {
                ConfirmLabel.Text = Strings.WarnConfirmPromptMany(requirement.Objects.Count);
                foreach (var name in requirement.Objects)
                    AddConfirmField(name, showName: true);
            }
            else
            {
                ConfirmLabel.Text = Strings.WarnConfirmPromptCount(requirement.ConfirmationCount);
                AddConfirmField(Strings.WarnConfirmCountPhrase(requirement.ConfirmationCount), showName: false, ignoreCase: true);
            }

            // Enables or disables the run buttons from the fields just added, before any text is
            // typed.
            UpdateRunButtons();
        }

        private void AddConfirmField(string expected, bool showName, bool ignoreCase = false)
        {
            var textBox = new TextBox
            {
                FontSize = 13,
                FontFamily = new FontFamily("Consolas"),
                Padding = new Thickness(8, 6, 8, 6),
                BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165)),
                BorderThickness = new Thickness(1),
            };
            // The index suffix gives each box its own automation id in creation order:
            // ConfirmTextBox0, ConfirmTextBox1, and so on.
            AutomationProperties.SetAutomationId(textBox, "ConfirmTextBox" + _confirmFields.Count);

            _confirmFields.Add(new ConfirmField(textBox, expected, ignoreCase));
            textBox.TextChanged += (_, __) => UpdateRunButtons();

            // Every row after the first gets a 6-unit top gap, so the first row sits flush under
            // the prompt.
            var row = new Grid
            {
                Margin = new Thickness(0, _confirmFields.Count == 1 ? 0 : 6, 0, 0)
            };

            if (showName)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The name label and the text box split the row 1 : 1.4; for example, 500 units of
                // width become about 208 and 292.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });

                var nameLabel = new TextBlock
                {
                    Text = expected,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(153, 27, 27)),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = expected,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                // The box moves to column 1 only when a name label occupies column 0; otherwise it
                // fills the row alone.
                Grid.SetColumn(textBox, 1);
                row.Children.Add(nameLabel);
            }

            row.Children.Add(textBox);
            ConfirmFields.Children.Add(row);
        }

        private void UpdateRunButtons()
        {
            // With no confirm fields, All returns true and both run buttons are enabled; with
            // fields, every box must match before either run option is available.
            var allMatch = _confirmFields.All(f => f.IsMatch);
            RunAnywayButton.IsEnabled = allMatch;
            RunAndIgnoreButton.IsEnabled = allMatch;
        }

        /// <summary>Start one background row-count fetch per eligible card.</summary>
        private void StartRowCountFetches(List<RiskItem> riskItems)
        {
            // Without a server name nothing is queried, and every row-count line stays collapsed.
            if (string.IsNullOrEmpty(_server)) return;  // no server = no fetch (offline-friendly)

            foreach (var item in riskItems)
            {
                if (!RowCountEligibleRules.Contains(item.RuleId)) continue;
                // Only single-table results have a TableName, so multi-object or no-object risks
                // get no count.
                if (string.IsNullOrEmpty(item.TableName)) continue;

                // Cross-database warnings: query the database where the risk was detected,
                // NOT the connected one. Otherwise the tooltip shows a misleading count for a
                // different table that happens to share its name.
                var database = string.IsNullOrEmpty(item.DatabaseOverride) ? _database : item.DatabaseOverride;
                // If neither the result nor the connection names a database, there is nothing to
                // query, so the card gets no count line.
                if (string.IsNullOrEmpty(database)) continue;

                // The label names the database actually queried, so a cross-database count is not
                // read as belonging to the current one.
                item.MarkRowCountLoading(database);
                // Each fetch runs without being awaited; it handles its own late completion and UI
                // update.
                _ = FetchRowCountAsync(item, database);
            }
        }

        private async Task FetchRowCountAsync(RiskItem item, string database)
        {
            var count = await RowCountEstimator.TryEstimateRowCountAsync(
                _server, database, item.TableName, _rowCountCts.Token).ConfigureAwait(false);

            // The estimator gets the token, but a fetch that completes after Close must still be
            // dropped here; otherwise a closed dialog's card would be updated.
            if (_rowCountCts.IsCancellationRequested) return;

            try
            {
                // ConfigureAwait(false) leaves this continuation off the UI thread, so the update
                // is marshalled back; RiskItem raises PropertyChanged for bound WPF elements.
                Dispatcher.Invoke(() => item.SetRowCount(count));
            }
            catch (Exception) { /* dialog closed mid-flight - safe to ignore */ }
        }

        private void ApplyLocalization()
        {
            TbWarnTitle.Text = Strings.WarnTitle;
            TbWarnSubtitle.Text = Strings.WarnSubtitle;
            TbWarnBody.Text = Strings.WarnBody;
            TbRisksLabel.Text = Strings.WarnRisksLabel;
            BtnSettings.Content = Strings.WarnSettings;
            BtnCancel.Content = Strings.WarnCancel;
            RunAndIgnoreButton.Content = Strings.WarnRunAndIgnore;
            RunAnywayButton.Content = Strings.WarnRunAnyway;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Needed because WindowStyle None removes the title bar; DragMove may only be called
            // while the left button is down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Decision = WarningDialogDecision.Cancel;
            Close();
        }

        private void RunAnyway_Click(object sender, RoutedEventArgs e)
        {
            Decision = WarningDialogDecision.RunOnce;
            Close();
        }

        private void RunAndIgnore_Click(object sender, RoutedEventArgs e)
        {
            Decision = WarningDialogDecision.RunAndIgnoreForSession;
            Close();
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            // Opened as a child modal owned by this dialog, so it stays on top of it and the
            // warning stays open underneath.
            new SettingsWindow { Owner = this }.ShowDialog();
        }

        /// <summary>Typed confirmation input with the text it must match.</summary>
        private sealed class ConfirmField
        {
            private readonly TextBox _textBox;
            private readonly string _expected;
            private readonly StringComparison _comparison;

            public ConfirmField(TextBox textBox, string expected, bool ignoreCase)
            {
                _textBox = textBox;
                _expected = expected;
                _comparison = ignoreCase
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
            }

            /// <summary>
            /// Surrounding whitespace is trimmed before comparing. Object names compare
            /// case-sensitively; only the count phrase uses OrdinalIgnoreCase.
            /// </summary>
            public bool IsMatch =>
                string.Equals(_textBox.Text.Trim(), _expected, _comparison);
        }

        /// <summary>Risk item shown as a card in the list, carrying its own refresh notification.</summary>
        public sealed class RiskItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public string RuleId     { get; private set; }
            /// <summary>
            /// Table the rule says is affected (mostly single-table rules). Drives the
            /// optional row-count fetcher; null if the rule affects multiple tables or none.
            /// </summary>
            public string TableName  { get; private set; }
            /// <summary>
            /// Database the warning was actually detected in, for cross-database risks. The
            /// row-count fetcher must query THIS database - otherwise its result is about a
            /// different (often nonexistent) table and shown as a wrong estimate. Null when the
            /// warning belongs to the database the user is working in.
            /// </summary>
            public string DatabaseOverride { get; private set; }
            public string SeverityText   { get; private set; }
            public Brush  SeverityBrush  { get; private set; }
            public string Message { get; private set; }

            private string _rowCountText = "";
            private Visibility _rowCountVisibility = Visibility.Collapsed;
            private string _rowCountLabel = "";

            /// <summary>
            /// Estimated row count text, updated asynchronously after dialog construction.
            /// </summary>
            public string RowCountText
            {
                get => _rowCountText;
                private set { _rowCountText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowCountText))); }
            }

            public Visibility RowCountVisibility
            {
                get => _rowCountVisibility;
                private set { _rowCountVisibility = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowCountVisibility))); }
            }

            public string RowCountLabel
            {
                get => _rowCountLabel;
                private set { _rowCountLabel = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowCountLabel))); }
            }

            public void MarkRowCountLoading(string database)
            {
                RowCountLabel = Strings.WarnRowCountLabel(database);
                RowCountText = Strings.WarnRowCountLoading;
                RowCountVisibility = Visibility.Visible;
            }

            public void SetRowCount(long? count)
            {
                if (count.HasValue)
                {
                    RowCountText = Strings.WarnRowCountValue(count.Value);
                    RowCountVisibility = Visibility.Visible;
                }
                else
                {
                    // No estimate available - hide the row.
                    RowCountVisibility = Visibility.Collapsed;
                }
            }
            public string AffectedObject { get; private set; }
            public Visibility AffectedVisibility { get; private set; }
            public string RuleDescription { get; private set; }
            public Visibility RuleDescriptionVisibility { get; private set; }

            private static readonly Brush CriticalBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            private static readonly Brush InfoBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));

            public static RiskItem From(RuleResult r)
            {
                // AffectedObject lists every name joined by ", "; a null list gives an empty
                // string and hides that line.
                var objects = r.AffectedObjects != null ? string.Join(", ", r.AffectedObjects) : "";

                Brush brush;
                string severityText;
                switch (r.Severity)
                {
                    case RuleSeverity.Critical: brush = CriticalBrush; severityText = Strings.SeverityCritical; break;
                    case RuleSeverity.Warning: brush = WarningBrush; severityText = Strings.SeverityWarning; break;
                    // Any severity other than Critical or Warning is shown with the Info colour
                    // and label.
                    default: brush = InfoBrush; severityText = Strings.SeverityInfo; break;
                }

                // Find the rule description from the catalog
                var rule = RuleCatalog.AllRules.FirstOrDefault(candidate => candidate.Id == r.RuleId);
                // A rule id absent from the catalog gives an empty description, which hides that
                // line on the card.
                var ruleDescription = rule?.Description ?? "";

                return new RiskItem
                {
                    RuleId = r.RuleId,
                    TableName = (r.AffectedObjects != null && r.AffectedObjects.Count == 1)
                        ? r.AffectedObjects[0]
                        : null,
                    DatabaseOverride = r.AffectedDatabase,
                    SeverityText = severityText,
                    SeverityBrush = brush,
                    Message = r.Message,
                    AffectedObject = objects,
                    AffectedVisibility = string.IsNullOrEmpty(objects) ? Visibility.Collapsed : Visibility.Visible,
                    RuleDescription = ruleDescription,
                    RuleDescriptionVisibility = string.IsNullOrEmpty(ruleDescription) ? Visibility.Collapsed : Visibility.Visible
                };
            }
        }
    }
}
