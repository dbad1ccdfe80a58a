/*
 * Sets up the Avalonia application. Once the framework is ready, it gives desktop lifetimes a main
 * window bound to a new view model. It then reads the first loaded style as a FluentAvalonia theme
 * and sets its accent colour. Last, it ends the process if another instance already holds a mutex
 * named after the entry assembly.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using FluentAvalonia.Styling;
using FtpWebdavUtility.ViewModels;
using FtpWebdavUtility.Views;
using NLog;
using System;
using System.Reflection;
using System.Threading;

namespace FtpWebdavUtility;

public class App : Application
{
    #region 内部变量
    private static Logger logger = LogManager.GetCurrentClassLogger();
    FluentAvalonia.Styling.FluentAvaloniaTheme _faTheme;
    private Mutex _mutex;
    #endregion
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(),
            };
        }

        base.OnFrameworkInitializationCompleted();

        // The "as" cast gives null when the first style is not a FluentAvaloniaTheme.
        _faTheme = Current.Styles[0] as FluentAvalonia.Styling.FluentAvaloniaTheme;

        UpdateAppAccentColor(Avalonia.Media.Color.Parse("#1f69c7"));
        CheckRun();
    }
    #region 窗口新开判断
    private void CheckRun()
    {
        try
        {
            string? assemblyName = Assembly.GetEntryAssembly().GetName().Name;
            // Keeping the mutex in a field keeps it referenced while the app runs. A false
            // createdNew means another process already created a mutex with this name.
            _mutex = new Mutex(true, assemblyName, out bool createdNew);
            if (!createdNew)
            {
                Environment.Exit(-1);
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged, so startup continues without the single-instance check.
            logger.Debug(ex.Message);
        }
    }
    #endregion
    void UpdateAppAccentColor(Avalonia.Media.Color? color)
    {
        _faTheme.CustomAccentColor = color;
    }
}
