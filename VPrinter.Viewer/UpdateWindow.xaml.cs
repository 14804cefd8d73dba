/*
 * Shows an available update and can download its MSI with progress, start the installer and close
 * with DialogResult true. _download is set only while a download runs, and closing the window
 * cancels it; cancellation or an UpdateException puts the buttons back and shows a message. Skip
 * records the update through the view model.
 */
using System.Diagnostics;
using System.Windows;
using VPrinter.Core.Updates;

namespace VPrinter.Viewer;

/// <summary>更新を知らせるダイアログ。ダウンロード→インストーラーを起動し、アプリが再起動する。</summary>
public partial class UpdateWindow : Window {
    private readonly MainViewModel _vm;
    private readonly UpdateInfo _update;
    private CancellationTokenSource? _download;

    public UpdateWindow(MainViewModel vm, UpdateInfo update) {
        InitializeComponent();
        _vm = vm;
        _update = update;
        HeadlineText.Text = "新しいバージョン " + UpdateVersion.Format(update.Version) + " があります";
        VersionText.Text = "いまのバージョン: " + UpdateVersion.Format(UpdateInstaller.CurrentVersion)
            + (update.ReleaseDate is { } d ? $"　公開日: {d:yyyy/MM/dd}" : "");
        NotesText.Text = update.Notes ?? "（更新内容の説明はありません）";
        InfoLink.Visibility = update.InfoUri is null ? Visibility.Collapsed : Visibility.Visible;

        Closing += OnClosing;
    }

    private async void Update_Click(object sender, RoutedEventArgs e) {
        // A non-MSI copy can't be updated in place, so the user is told to get the installer
        // manually.
        if (!UpdateInstaller.IsInstalledByMsi) {
            MessageBox.Show(this,
                "このビューアはインストーラー（MSI）で入れたものではないため、" +
                "ここからは更新できません。\nHP から新しいインストーラーをダウンロードしてください。",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _download = new CancellationTokenSource();
        // While downloading, Later turns into Cancel: clicking it closes the window, and OnClosing
        // then cancels the token.
        UpdateButton.IsEnabled = SkipButton.IsEnabled = false;
        LaterButton.Content = "キャンセル";
        Progress.Visibility = ProgressText.Visibility = Visibility.Visible;
        ProgressText.Text = "ダウンロードしています…";

        // A null report switches the bar to indeterminate; a fraction such as 0.25 shows as 25.
        var progress = new Progress<double?>(p => {
            Progress.IsIndeterminate = p is null;
            if (p is { } fraction) Progress.Value = fraction * 100;
        });
        try {
            UpdateClient.CleanDirectory(UpdateInstaller.DownloadDirectory, _update.FileName);
            var msi = await _vm.UpdateClient.DownloadAsync(
                _update, UpdateInstaller.DownloadDirectory, progress, _download.Token);
            ProgressText.Text = "インストーラーを起動しています…";
            UpdateInstaller.StartInstall(msi, _update.Version);
            // Cleared before setting DialogResult closes the window, so OnClosing has nothing to
            // cancel once the installer is launched.
            _download = null;
            DialogResult = true;
        }
        catch (OperationCanceledException) { ResetButtons("キャンセルしました"); }
        catch (UpdateException ex) { ResetButtons(ex.Message); }
    }

    private void ResetButtons(string message) {
        _download = null;
        UpdateButton.IsEnabled = SkipButton.IsEnabled = true;
        LaterButton.Content = "あとで";
        Progress.Visibility = Visibility.Collapsed;
        ProgressText.Text = message;
    }

    /// <summary>
    /// Runs on every close, so any download still in progress is cancelled.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) => _download?.Cancel();

    private void Skip_Click(object sender, RoutedEventArgs e) {
        // The view model records the skipped update, and the dialog closes with false.
        _vm.SkipUpdate(_update);
        DialogResult = false;
    }

    private void InfoLink_Click(object sender, RoutedEventArgs e) {
        if (_update.InfoUri is { } uri) {
            // Opens the info page in the default browser; a failed launch is ignored.
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }
}
