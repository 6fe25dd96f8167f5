using System.Net.Http;
using System.Windows;
using CyteLix.Core.Abstractions;
using CyteLix.Core.Models;
using CyteLix.Infrastructure;
using CyteLix.Infrastructure.Concurrency;
using CyteLix.Infrastructure.Diagnostics;
using CyteLix.Infrastructure.Garvetia;
using CyteLix.Infrastructure.Hamlog;
using CyteLix.Infrastructure.Settings;
using cytelix.Services;
using cytelix.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace cytelix;

/// <summary>
/// 起動: appsettings.json → チャネル → DI → 設定読込 → プロファイル選択 → ProfileLock → メイン画面。
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _services;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();
        _services = ConfigureServices(configuration, new AppChannel(configuration["Channel"]));

        var settings = _services.GetRequiredService<IAppSettingsStore>().Load();
        var profile = ChooseProfile(settings.Profiles, e.Args);
        if (profile is null && settings.Profiles.Count > 0)
        {
            // プロファイル選択をキャンセルした。
            Shutdown();
            return;
        }

        if (profile is not null
            && !_services.GetRequiredService<ProfileLock>().TryAcquire(profile.CallsignId, profile.HdbPath, out var reason))
        {
            MessageBox.Show(reason, "cytelix", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        _services.GetRequiredService<MainViewModel>().UseProfile(profile);
        var window = _services.GetRequiredService<MainWindow>();
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    /// <summary><c>--profile &lt;CallsignId&gt;</c>、複数あれば選択ダイアログ、1 つならそれ（無ければ null）。</summary>
    private static Profile? ChooseProfile(List<Profile> profiles, string[] args)
    {
        var at = Array.IndexOf(args, "--profile");
        if (at >= 0 && at + 1 < args.Length
            && profiles.FirstOrDefault(p => p.CallsignId == args[at + 1]) is { } requested)
        {
            return requested;
        }
        if (profiles.Count > 1)
        {
            var picker = new ProfilePickerWindow(profiles);
            return picker.ShowDialog() == true ? picker.SelectedProfile : null;
        }
        return profiles.FirstOrDefault();
    }

    private static ServiceProvider ConfigureServices(IConfiguration configuration, AppChannel channel)
    {
        var garvetia = configuration.GetSection(GarvetiaOptions.SectionName).Get<GarvetiaOptions>() ?? new GarvetiaOptions();
        var hamlog = configuration.GetSection(HamlogOptions.SectionName).Get<HamlogOptions>() ?? new HamlogOptions();

        var services = new ServiceCollection();
        services.AddSingleton(channel);
        services.AddSingleton(garvetia);
        services.AddSingleton(hamlog);
        services.AddSingleton<ISecureStore, DpapiSecureStore>();
        services.AddSingleton<IStartupRegistration, RunKeyStartupRegistration>();
        services.AddSingleton<IAppSettingsStore>(_ => new JsonAppSettingsStore(channel));
        services.AddSingleton<CookieJar>();
        services.AddSingleton(sp => new HttpClient(new HttpClientHandler { CookieContainer = sp.GetRequiredService<CookieJar>().Container })
        {
            BaseAddress = new Uri(garvetia.BaseUrl),
        });
        services.AddSingleton<IGarvetiaClient, GarvetiaApiClient>();
        services.AddSingleton<IHamlogReader, HamlogHdbReader>();
        services.AddSingleton<IHamlogWriter, HamlogDllWriter>();
        services.AddSingleton<HamlogCsvParser>();
        services.AddSingleton<HamlogCsvWriter>();
        services.AddSingleton(_ => new HamlogSnapshotStore(channel));
        services.AddSingleton(_ => new DiagnosticBackupService(channel));
        services.AddSingleton<HamlogImportService>();
        services.AddSingleton<HamlogExportService>();
        services.AddSingleton<SyncOrchestrator>();
        services.AddSingleton(_ => new ProfileLock(channel));
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
        return services.BuildServiceProvider();
    }

    /// <summary>終了時に同期オーケストレーターと ProfileLock を破棄する（DI が持つ単一インスタンス）。</summary>
    private void Application_Exit(object sender, ExitEventArgs e) => _services?.Dispose();
}
