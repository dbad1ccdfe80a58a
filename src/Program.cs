/*
 * Entry point that configures the Avalonia app and runs it under the classic desktop lifetime with
 * the command-line arguments.
 */
using System;
using Avalonia;
using FtpWebdavUtility.Common;
using ReactiveUI.Avalonia;

namespace FtpWebdavUtility;

public sealed class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// Kept public and separate so the headless test builder reuses this exact configuration.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseFontAlibaba()
            .UseReactiveUI(_ => { });
}
