/*
 * Runs the window's three features from button clicks: a read-only scan of six user folders whose
 * report fills the summary, grids and text report; licence activation and checkout links; and the
 * support diagnostics session, preview, export and cleanup. Each feature uses one service
 * instance, held in a readonly field for the life of the window. The scan runs on a worker thread,
 * and its result is then shown by ShowReport. The support buttons go through RunSupportAction, so
 * a refused action appears as status text. Export takes whatever text the preview box holds, so
 * Build Preview has to run first.
 */
using System.IO;
using System.Text;
using System.Windows;
using PCStorageGuard.Core.Models;
using PCStorageGuard.Core.Reports;
using PCStorageGuard.Core.Review;
using PCStorageGuard.Core.Scanning;

namespace PCStorageGuard.App;

/// <summary>
/// The window App.xaml starts: the read-only scan, the licence and the support diagnostics.
/// </summary>
public partial class MainWindow : Window
{
    private readonly IReadOnlyFolderScanner _scanner = new ReadOnlyFolderScanner();
    private readonly ReviewPlanBuilder _reviewPlanBuilder = new();
    private readonly TextScanReportBuilder _textScanReportBuilder = new();
    private readonly CommercialLicenseService _licenseService = new();
    private readonly SupportDiagnosticService _supportDiagnosticService = new();

    public MainWindow()
    {
        InitializeComponent();
        // Both statuses are read once, at start-up. As the diagnostics tests show, the support
        // state check can also disable an expired session and delete its file.
        LicenseStatusText.Text = _licenseService.GetStatus().Message;
        SupportStatusText.Text = _supportDiagnosticService.GetState().Message;
    }

    /// <summary>
    /// The display names are more than labels: the scanner gives download buckets only to a target
    /// named Downloads. SpecialFolder has no Downloads entry, so that path is built from the user
    /// profile.
    /// </summary>
    private static IReadOnlyList<ScanTarget> GetScanTargets() =>
    [
        new("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
        new("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
        new("Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
        new("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
        new("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
        new("Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic))
    ];

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second scan from starting while one is running. The finally
        // block enables it again even if the scan throws.
        ScanButton.IsEnabled = false;
        ScanStatusText.Text = "Scanning...";
        try
        {
            // The scanner works synchronously, so it runs off the UI thread.
            var report = await Task.Run(() => _scanner.ScanAsync(GetScanTargets()));
            ShowReport(report);
            ScanStatusText.Text = "Scan finished. Nothing was changed.";
        }
        finally
        {
            ScanButton.IsEnabled = true;
        }
    }

    private void ShowReport(ReadOnlyScanReport report)
    {
        var summary = new StringBuilder();
        // N0 writes counts with the current culture's group separators and no decimals. For
        // example, 1234567 bytes appears as 1,234,567 under an English culture.
        summary.AppendLine($"{report.TotalFiles:N0} files in {report.TotalDirectories:N0} folders, {report.TotalBytes:N0} bytes, {report.TotalSkippedItems:N0} skipped items.");
        foreach (var folder in report.Folders)
        {
            foreach (var warning in folder.Warnings)
            {
                summary.AppendLine($"{folder.DisplayName}: {warning}");
            }
        }

        SummaryText.Text = summary.ToString();
        ReviewPlanGrid.ItemsSource = _reviewPlanBuilder.Build(report);
        LargeFilesGrid.ItemsSource = report.LargeFiles;
        ReviewBucketsGrid.ItemsSource = report.ReviewBuckets;
        ReviewFilesGrid.ItemsSource = report.ReviewFiles;
        // Each candidate group becomes one row per file, and every row repeats its group's
        // Verified flag. The grid therefore lists files, not groups.
        DuplicatesGrid.ItemsSource = report.DuplicateCandidateGroups
            .SelectMany(group => group.Files.Select(file => new
            {
                Verified = group.IsContentVerified,
                file.Name,
                file.Path,
                file.SizeBytes,
                file.LastModifiedAt,
                file.ContentHashSha256
            }))
            .ToList();
        ReportText.Text = _textScanReportBuilder.Build(report);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        LicenseStatusText.Text = "Activating...";
        var status = await _licenseService.ActivateAsync(LicenseKeyBox.Text);
        LicenseStatusText.Text = status.Message;
        ActivateButton.IsEnabled = true;
    }

    private void BuyStripe_Click(object sender, RoutedEventArgs e)
        => CommercialLicenseService.OpenUrl(CommercialLicenseService.StripeCheckoutUrl);

    private void BuyPayPal_Click(object sender, RoutedEventArgs e)
        => CommercialLicenseService.OpenUrl(CommercialLicenseService.PayPalCheckoutUrl);

    private void EnableSupport_Click(object sender, RoutedEventArgs e)
        => RunSupportAction(() => _supportDiagnosticService.Enable().Message);

    private void DisableSupport_Click(object sender, RoutedEventArgs e)
        => RunSupportAction(() => _supportDiagnosticService.Disable().Message);

    private void BuildPreview_Click(object sender, RoutedEventArgs e)
        => RunSupportAction(() =>
        {
            // The preview is placed in PreviewText so the user can read it. ExportBundle later
            // reads it back from there.
            PreviewText.Text = _supportDiagnosticService.BuildReviewPreview(_licenseService.GetStatus());
            return "Review the preview below, then export it.";
        });

    private void ExportBundle_Click(object sender, RoutedEventArgs e)
        => RunSupportAction(() =>
            "Exported: " + _supportDiagnosticService.ExportBundle(PreviewText.Text, _licenseService.GetStatus()));

    private void DeleteBundles_Click(object sender, RoutedEventArgs e)
        => RunSupportAction(() =>
            $"Deleted {_supportDiagnosticService.DeleteGeneratedBundles():N0} generated diagnostic items.");

    /// <summary>
    /// Shows the service's refusal or file error as the status message instead of ending the app.
    /// </summary>
    private void RunSupportAction(Func<string> action)
    {
        try
        {
            SupportStatusText.Text = action();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            SupportStatusText.Text = exception.Message;
        }
    }
}
