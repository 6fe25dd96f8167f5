/*
 * Main window code-behind that forwards each button click to the view model passed into the
 * constructor, which is also the window's binding context. Async handlers await the matching view
 * model call, so the work runs without blocking the UI thread. The password is read from the
 * password box when a button is clicked and handed to the view model as an argument. The two
 * browse handlers write the chosen path into a view model property only when the dialog is
 * confirmed.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using cytelix.ViewModels;

namespace cytelix;

/// <summary>
/// 設定を一画面に集約したシンプルなメイン画面。
/// ロジックは <see cref="MainViewModel"/> に委ね、ここはイベント結線のみ。
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        // Setting DataContext makes the XAML bindings resolve against the same view model instance
        // that the handlers call.
        DataContext = viewModel;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // DI が ViewModel を生成した時点ではウィンドウ未表示のためここで通知する。
        await _viewModel.StartAsync();
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // The password is read from the box on each click and passed as an argument rather than
        // held in a field here.
        await _viewModel.LoginAsync(PasswordBox.Password);
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.VerifyAsync(PasswordBox.Password);
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Logout();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Shutdown ends the whole application, not just this window.
        Application.Current.Shutdown();
    }

    // アプリ設定エリアを開く
    private async void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.OpenSettingsAsync();
    }

    // 設定エリア左カラム「メイン」→ メイン画面へ戻る
    private void GoMain_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.ReturnToMain();
    }

    // 設定エリア左カラムの紐付けグループ（+）
    private void AddProfile_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.AddProfile();
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SaveSettings();
    }

    private async void SaveQsl_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.SaveQslMappingAsync();
    }

    // QSL 取込方式を既定値に戻す
    private void ResetQsl_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.ResetQslMapping();
    }

    private async void ManualSync_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.ManualSyncAsync();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "HAMLOG HDB ファイルを選択",
            Filter = "HAMLOG データ (*.hdb)|*.hdb|すべてのファイル (*.*)|*.*",
        };

        // ShowDialog returns a nullable bool, and cancelling or closing the dialog does not give
        // true, so HdbPath keeps its previous value in that case.
        if (dialog.ShowDialog() == true)
        {
            _viewModel.HdbPath = dialog.FileName;
        }
    }

    private void BrowseHamlogDir_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "HAMLOG のインストールフォルダ（Hamlog50.dll の場所）を選択",
        };
        if (dialog.ShowDialog() == true)
        {
            // On cancel HamlogProgramDir is left unchanged.
            _viewModel.HamlogProgramDir = dialog.FolderName;
        }
    }
}
