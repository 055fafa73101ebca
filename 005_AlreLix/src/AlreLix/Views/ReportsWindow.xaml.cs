/*
 * Keeps one report, _current, bound to the editor fields. Selecting a grid row, New, Save and
 * Delete each replace _current through ShowReport. Field values are copied into it only on save,
 * while loading a file changes only its encrypted template text. Every service call and report
 * operation runs through RunAsync, so failures appear as a message box and the window stays open.
 * Localization is reapplied when the language changes, and the handler is removed when the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AlreLix.Helpers;
using AlreLix.Localization;
using AlreLix.Reports;
using Stimulsoft.Report;
using Stimulsoft.Report.Viewer;

namespace AlreLix.Views
{
    /// <summary>
    /// The reports kept in the database: list, edit (description, type, default, template from an .mrt file),
    /// save, delete and preview.
    /// </summary>
    public partial class ReportsWindow : Window
    {
        private readonly IReportService _reportService;
        /// <summary>
        /// Starts as an empty, unsaved report whose Id is Guid.Empty, which Delete treats as
        /// nothing to remove.
        /// </summary>
        private ReportDto _current = new ReportDto();

        public ReportsWindow(IReportService reportService)
        {
            _reportService = reportService;
            InitializeComponent();
            // Pairs each ReportType value with its Farsi text for display.
            TypeComboBox.ItemsSource = Enum.GetValues(typeof(ReportType)).Cast<ReportType>()
                .Select(t => new KeyValuePair<ReportType, string>(t, t.ToFarsiDescription()))
                .ToList();
            ShowReport(_current);
            AgentLocalization.Apply(this);
            AgentLocalization.LanguageChanged += OnLanguageChanged;
            // Without this, the static LanguageChanged event would keep a reference to the closed
            // window.
            Closed += (_, _) => AgentLocalization.LanguageChanged -= OnLanguageChanged;
            // The list loads only after the window is shown; a failed load appears as a message
            // box.
            Loaded += async (_, _) => await RunAsync(LoadReportsAsync);
        }

        private async Task LoadReportsAsync()
        {
            ReportsDataGrid.ItemsSource = await _reportService.GetReportsAsync();
        }

        private void ShowReport(ReportDto report)
        {
            // The object itself becomes _current, so edits saved later change the very row object
            // the grid holds.
            _current = report;
            DescriptionTextBox.Text = report.ReportDescription;
            TypeComboBox.SelectedValue = report.ReportType;
            DefaultCheckBox.IsChecked = report.IsDefaultReport;
        }

        private void ReportsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ReportsDataGrid.SelectedItem is ReportDto report)
            {
                ShowReport(report);
            }
        }

        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection raises SelectionChanged with null, which the type check
            // ignores, so only the new empty report is shown.
            ReportsDataGrid.SelectedItem = null;
            ShowReport(new ReportDto());
        }

        private async void LoadFileButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Stimulsoft report (*.mrt)|*.mrt" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            await RunAsync(() =>
            {
                var report = new StiReport();
                report.Load(dialog.FileName);
                ReportHelper.AddJsonReferences(report);
                // The template gets its JSON references before it is stored in encrypted form.
                // Only ReportContent changes until Save.
                _current.ReportContent = report.SaveEncryptedReportToString(ReportHelper.ReportEncryptionKey);
                if (string.IsNullOrWhiteSpace(DescriptionTextBox.Text))
                {
                    // Fills an empty description from the file name: Invoice.mrt gives Invoice.
                    DescriptionTextBox.Text = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
                }

                return Task.CompletedTask;
            });
        }

        private async void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync(() =>
            {
                var report = new StiReport();
                // Previews the stored encrypted template, not the file on disk, so a freshly
                // loaded file can be previewed before saving.
                report.LoadEncryptedReportFromString(_current.ReportContent, ReportHelper.ReportEncryptionKey);
                ReportHelper.AddJsonReferences(report);
                report.Compile();
                // The viewer is modeless and owned by this window, so it closes along with it.
                new StiWpfViewerWindow(report.Render(false)) { Owner = this }.Show();
                return Task.CompletedTask;
            });
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync(async () =>
            {
                _current.ReportDescription = DescriptionTextBox.Text.Trim();
                // With nothing selected, the type falls back to ReportType.Other.
                _current.ReportType = TypeComboBox.SelectedValue is ReportType type ? type : ReportType.Other;
                _current.IsDefaultReport = DefaultCheckBox.IsChecked == true;
                var saved = await _reportService.SaveReportAsync(_current);
                // The grid is reloaded before the saved copy is shown, so the list and editor
                // reflect the stored state.
                await LoadReportsAsync();
                ShowReport(saved);
            });
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // A report never saved is skipped without asking. Otherwise deletion needs an explicit
            // Yes.
            if (_current.Id == Guid.Empty || MessageBox.Show("آیا گزارش حذف شود؟", AgentLocalization.T("لیست گزارش‌ها"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            await RunAsync(async () =>
            {
                await _reportService.DeleteReportAsync(_current.Id);
                await LoadReportsAsync();
                ShowReport(new ReportDto());
            });
        }

        /// <summary>
        /// Catches every exception, so errors from async void handlers are shown to the user
        /// instead of being raised on the dispatcher.
        /// </summary>
        private async Task RunAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            AgentLocalization.Apply(this);
        }
    }
}
