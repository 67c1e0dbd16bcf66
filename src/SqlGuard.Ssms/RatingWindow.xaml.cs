/*
 * Collects a 1 to 5 star rating with an optional comment, email and publish details, and submits
 * it through an IRatingSender. The constructor applies the localized texts and builds the star
 * buttons in code. Clicking a star fixes the rating and decides whether the email field is shown.
 * Send_Click builds a RatingRequest, shows the first validation error it gets, and otherwise
 * awaits the sender with the form locked. A successful send swaps the form for a thank-you panel
 * and turns Send into a Close button.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using SqlGuard.Core.Feedback;
using SqlGuard.Core.Localization;

namespace SqlGuard.Ssms
{
    /// <summary>
    /// Lightweight 1-5 star rating with manual localization. All contact/publish fields are optional.
    /// </summary>
    public partial class RatingWindow : Window
    {
        /// <summary>
        /// Filled by the constructor; index i holds the button for rating i + 1.
        /// </summary>
        private readonly Button[] _stars = new Button[5];
        private readonly IRatingSender _sender;
        /// <summary>
        /// Stays 0 until a star is clicked, which Validate reports as StarsRequired.
        /// </summary>
        private int _rating;
        /// <summary>
        /// True only while SendAsync is awaited; it blocks a second submit and makes OnClosing
        /// refuse to close.
        /// </summary>
        private bool _sending;

        /// <summary>True once the rating has been delivered.</summary>
        public bool Submitted { get; private set; }

        public RatingWindow(IRatingSender sender)
        {
            InitializeComponent();
            _sender = sender;
            ApplyLocalization();
            for (int i = 0; i < _stars.Length; i++)
            {
                // Copied on each pass so every click handler keeps its own value (1 to 5) rather
                // than sharing the loop variable.
                int value = i + 1;
                var btn = new Button
                {
                    Style = (Style)FindResource("StarButton"),
                    ToolTip = Strings.RatingStarTooltip(value),
                };
                // Gives screen readers the same per-star text that the tooltip shows.
                AutomationProperties.SetName(btn, Strings.RatingStarTooltip(value));
                btn.Click += (s, e) => SetRating(value);
                _stars[i] = btn;
                StarsPanel.Children.Add(btn);
            }
            // Hooked after the stars are built so the window cannot close while a send is running.
            Closing += OnClosing;
        }

        private void ApplyLocalization()
        {
            Title = Strings.RatingWindowTitle;
            TbQuestion.Text = Strings.RatingQuestion;
            TbCommentLabel.Text = Strings.RatingCommentLabel;
            TbEmailLabel.Text = Strings.RatingEmailLabel;
            TbPublishLabel.Text = Strings.RatingPublishLabel;
            RunPublishNote.Text = Strings.RatingPublishNote + " ";
            RunPrivacy.Text = Strings.RatingPrivacyLink;
            TbNameLabel.Text = Strings.RatingNameLabel;
            TbRoleLabel.Text = Strings.RatingRoleLabel;
            TbThanksTitle.Text = Strings.RatingThanksTitle;
            TbThanksBody.Text = Strings.RatingThanksBody;
            BtnCancel.Content = Strings.RatingCancel;
            BtnSend.Content = Strings.RatingSend;
        }

        private void SetRating(int value)
        {
            _rating = value;
            // Tags every star up to the chosen one: for value 3, stars 0 to 2 get "on" and stars 3
            // and 4 get null, so clicking a lower star clears the higher ones.
            for (int i = 0; i < _stars.Length; i++)
                _stars[i].Tag = i < value ? "on" : null;
            // At or below RatingRequest.MaxStarsForEmail the comment label asks what went wrong
            // and the email field appears; a higher rating hides the field, and Send_Click then
            // sends no email.
            bool low = value <= RatingRequest.MaxStarsForEmail;
            TbCommentLabel.Text = low ? Strings.RatingWhatsWrong : Strings.RatingCommentLabel;
            EmailPanel.Visibility = low ? Visibility.Visible : Visibility.Collapsed;
            HideError();
        }

        private void Publish_Changed(object sender, RoutedEventArgs e)
        {
            // Only changes visibility; Send_Click reads the name and role text whether or not the
            // box is checked.
            WhoPanel.Visibility = ChkPublish.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            HideError();
        }

        private void Privacy_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link through shell execute; a failure is reported to SentryService rather
            // than thrown out of the event handler.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { SentryService.Capture(ex, "RatingWindow.Privacy"); }
            // Marked handled so the hyperlink does not try to navigate on its own as well.
            e.Handled = true;
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            // After a successful send the button reads Close, so a further click just closes the
            // window.
            if (Submitted) { Close(); return; }
            // Ignores clicks while a request is in flight; SetSending also disables the button.
            if (_sending) return;

            var request = new RatingRequest
            {
                Stars = _rating,
                Comment = TxtComment.Text,
                Email = EmailPanel.Visibility == Visibility.Visible ? TxtEmail.Text : null,
                Publish = ChkPublish.IsChecked == true,
                Name = TxtName.Text,
                Role = TxtRole.Text,
                Lang = UiLanguage.IsItalian ? "it" : "en",
                SqlGuardVersion = SqlGuardVersion(),
                SsmsVersion = SsmsVersion(),
            };

            // Any result not listed here falls through to sending.
            switch (request.Validate())
            {
                case RatingValidationError.StarsRequired: ShowError(Strings.RatingErrStars); return;
                case RatingValidationError.NameAndRoleRequired: ShowError(Strings.RatingErrNameRole); return;
                case RatingValidationError.EmailInvalid: ShowError(Strings.RatingErrEmail); return;
            }

            // Locks the form before the await so no edits, second submits or closing happen while
            // waiting.
            SetSending(true);
            bool ok = await _sender.SendAsync(request, CancellationToken.None);
            SetSending(false);

            // The form stays filled in, so the user can press Send again.
            if (!ok) { ShowError(Strings.RatingSendFailed); return; }

            Submitted = true;
            FormPanel.Visibility = Visibility.Collapsed;
            ThanksPanel.Visibility = Visibility.Visible;
            BtnCancel.Visibility = Visibility.Collapsed;
            BtnSend.Content = Strings.RatingClose;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_sending) e.Cancel = true; // never abandon an in-flight submit
        }

        private void SetSending(bool sending)
        {
            _sending = sending;
            BtnSend.IsEnabled = !sending;
            BtnCancel.IsEnabled = !sending;
            FormPanel.IsEnabled = !sending;
            // Restores the normal label once sending ends, whether it succeeded or failed.
            BtnSend.Content = sending ? Strings.RatingSending : Strings.RatingSend;
            // Clears a stale validation error when sending starts; a send failure is shown after
            // the form is unlocked.
            if (sending) HideError();
        }

        private void ShowError(string text)
        {
            TbError.Text = text;
            TbError.Visibility = Visibility.Visible;
        }

        private void HideError() => TbError.Visibility = Visibility.Collapsed;

        private static string SqlGuardVersion()
        {
            return typeof(RatingWindow).Assembly.GetName().Version.ToString(3);
        }

        private static string SsmsVersion()
        {
            try
            {
                // Reads the file version of the host process's main executable as four dotted
                // parts; if that can't be read, the request carries null.
                var info = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo;
                return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
            }
            catch { return null; }
        }
    }
}
