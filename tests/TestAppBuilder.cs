using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(FtpWebdavUtility.Tests.TestAppBuilder))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FtpWebdavUtility.Tests;

/// <summary>
/// The program's own app builder on the headless platform. The headless session sets the app up
/// itself, so the desktop lifetime that StartWithClassicDesktopLifetime would hand to SetupWithLifetime
/// is put in the builder's field: App then opens its MainWindow as at a launch.
/// </summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }
}
