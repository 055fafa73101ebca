/*
 * Dialog shown while a POS payment is pending: it shows the amount and the device, counts down ten
 * seconds, and then unlocks fields for entering a trace number and an effective amount by hand.
 * The owner subscribes to ManualConfirmRequested and CancelRequested. The _isCompleted flag keeps
 * closing or cancelling from raising CancelRequested once the window is completed, either by
 * confirm, by cancel or by the owner calling MarkCompleted.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using AlreLix.Localization;

namespace AlreLix.Views
{
    public partial class PosPaymentWindow : Window
    {
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Seconds left before the manual controls unlock; shown in the countdown text.
        /// </summary>
        private int _secondsRemaining = 10;
        /// <summary>
        /// Set by MarkCompleted; once true, the cancel button and closing no longer raise
        /// CancelRequested.
        /// </summary>
        private bool _isCompleted;

        public PosPaymentWindow(Guid requestId, string deviceTitle, string formattedAmount)
        {
            InitializeComponent();
            AgentLocalization.Apply(this);
            // Localized texts are applied again whenever the language changes.
            AgentLocalization.LanguageChanged += OnLanguageChanged;

            AmountTextBlock.Text = formattedAmount;
            DeviceTextBlock.Text = string.IsNullOrWhiteSpace(deviceTitle) ? AgentLocalization.T("Pos.Payment.PosMachineFallback") : deviceTitle;
            EffectiveAmountTextBox.Text = formattedAmount;

            // Manual entry stays disabled until the countdown reaches zero.
            TraceNumberTextBox.IsEnabled = false;
            EffectiveAmountTextBox.IsEnabled = false;
            ManualConfirmButton.IsEnabled = false;
            UpdateCountdownText();

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        public event EventHandler<ManualConfirmEventArgs> ManualConfirmRequested;
        public event EventHandler CancelRequested;

        /// <summary>
        /// Lets the owner end the countdown when the payment finishes; it stops the timer but does
        /// not close the window.
        /// </summary>
        public void MarkCompleted()
        {
            _isCompleted = true;
            if (_timer.IsEnabled)
            {
                _timer.Stop();
            }
        }

        /// <summary>
        /// Starting from 10, ticks one to nine lower the count to 9..1 and refresh the text, and
        /// the tenth tick reaches 0 and unlocks, about ten seconds after opening.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_secondsRemaining <= 0)
            {
                EnableManualControls();
                return;
            }

            _secondsRemaining--;
            if (_secondsRemaining <= 0)
            {
                EnableManualControls();
                return;
            }

            UpdateCountdownText();
        }

        private void EnableManualControls()
        {
            if (_timer.IsEnabled)
            {
                _timer.Stop();
            }

            // After unlocking, the countdown text is replaced by a fixed message.
            CountdownTextBlock.Text = "امکان تأیید دستی فعال شد.";
            TraceNumberTextBox.IsEnabled = true;
            EffectiveAmountTextBox.IsEnabled = true;
            ManualConfirmButton.IsEnabled = true;
            TraceNumberTextBox.Focus();
            TraceNumberTextBox.SelectAll();
        }

        private void UpdateCountdownText()
        {
            CountdownTextBlock.Text = string.Format("فعال شدن تأیید دستی تا {0} ثانیه دیگر", _secondsRemaining);
        }

        private void ManualConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: trace number present, amount present, amount parseable. Each
            // failure shows a warning and focuses the field without closing the window.
            var traceNumber = TraceNumberTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(traceNumber))
            {
                MessageBox.Show("لطفا شماره ردیابی را وارد کنید.", "تأیید دستی", MessageBoxButton.OK, MessageBoxImage.Warning);
                TraceNumberTextBox.Focus();
                return;
            }

            var effectiveAmountText = EffectiveAmountTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(effectiveAmountText))
            {
                MessageBox.Show("لطفا مبلغ موثر را وارد کنید.", "تأیید دستی", MessageBoxButton.OK, MessageBoxImage.Warning);
                EffectiveAmountTextBox.Focus();
                return;
            }

            if (!TryParseAmount(effectiveAmountText, out var effectiveAmount))
            {
                MessageBox.Show("مبلغ موثر نامعتبر است.", "تأیید دستی", MessageBoxButton.OK, MessageBoxImage.Warning);
                EffectiveAmountTextBox.Focus();
                EffectiveAmountTextBox.SelectAll();
                return;
            }

            // Marking the window completed before Close keeps OnClosing from also raising
            // CancelRequested.
            MarkCompleted();
            ManualConfirmRequested?.Invoke(this, new ManualConfirmEventArgs(traceNumber, effectiveAmount));
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isCompleted)
            {
                return;
            }

            MarkCompleted();
            CancelRequested?.Invoke(this, EventArgs.Empty);
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A title-bar close or any Close call before completion is reported as a cancel.
            if (!_isCompleted)
            {
                MarkCompleted();
                CancelRequested?.Invoke(this, EventArgs.Empty);
            }

            base.OnClosing(e);
        }

        private static bool TryParseAmount(string text, out decimal amount)
        {
            // Commas, spaces and the Arabic thousands separator are removed before parsing with
            // the invariant culture, so "1,250,000" gives 1250000 and "12.5" gives 12.5.
            var normalized = text.Replace(",", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("٬", string.Empty)
                .Trim();

            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            {
                return true;
            }

            return false;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            AgentLocalization.Apply(this);
        }
    }

    /// <summary>
    /// Carries the trimmed trace number and the parsed effective amount from the manual confirm
    /// button.
    /// </summary>
    public sealed class ManualConfirmEventArgs : EventArgs
    {
        public ManualConfirmEventArgs(string traceNumber, decimal effectiveAmount)
        {
            TraceNumber = traceNumber;
            EffectiveAmount = effectiveAmount;
        }

        public string TraceNumber { get; }
        public decimal EffectiveAmount { get; }
    }
}
