/*
 * Launch tests on the headless app. The first checks the main window the app opened at startup:
 * its IPv4 list, its stopped status and its button states. The second writes a settings file
 * before a view model is created. It then shows that the configuration is loaded and the server
 * restarted from it, and that an error is reported once the saved folder is gone.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using FtpWebdavUtility.Common;
using FtpWebdavUtility.Models;
using FtpWebdavUtility.ViewModels;
using FtpWebdavUtility.Views;
using Xunit;

namespace FtpWebdavUtility.Tests;

public class AppLaunchTests
{
    [AvaloniaFact]
    public void Launch_OpensMainWindowWithHostAddressesAndStoppedStatus()
    {
        var window = Assert.IsType<MainWindow>(Ui.Desktop.MainWindow);
        var vm = Assert.IsType<MainWindowViewModel>(window.DataContext);

        var expected = Dns.GetHostAddresses(Dns.GetHostName())
            .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).Select(ip => ip.ToString());
        Assert.Equal(expected, vm.IpItems.Select(i => i.Content!.ToString()));
        Assert.Contains("127.0.0.1", expected);
        Assert.Equal("停止", vm.CurrentStatus);
        Assert.True(vm.IsEnabledForStartButton);
        Assert.False(vm.IsEnabledForPauseButton || vm.IsEnabledForRestartButton);
    }

    [AvaloniaFact]
    public async Task SavedConfiguration_IsLoadedAndRestartedAtLaunch_OrReportsItsError()
    {
        var folder = Ui.SharedFolder();
        var port = Ui.FreePort();
        SettingsManagement.SaveAppSettings(new AppSettings { FolderPath = folder, IpAddress = "127.0.0.1", PortNo = port }, Ui.SettingsFile);
        try
        {
            // Result dialogs are looked for on the main window, so it is shown before the view
            // model starts its restart.
            Ui.MainWindow();
            var vm = new MainWindowViewModel();
            Assert.Equal(folder, vm.Main.FolderPath);
            Assert.Equal("127.0.0.1", vm.IpItems[vm.CurrentSelectedIndex].Content);
            Assert.Equal(port, vm.Main.PortNo);

            Assert.Equal("重启成功|", await Ui.Message());
            await Ui.Until(() => vm.CurrentStatus == "正在运行");
            Assert.False(vm.IsEnabledForStartButton);
            Assert.True(vm.IsEnabledForPauseButton && vm.IsEnabledForRestartButton);
            Assert.Contains("hello.txt", string.Join(",", await Ui.FtpList(port, "anyone", "")));

            // Deleting the shared folder makes the saved settings invalid, so a fresh view model
            // reports a restart error instead of success.
            Directory.Delete(folder, true);
            _ = new MainWindowViewModel();
            Assert.Equal("重启报错|配置有误", await Ui.Message());
        }
        finally
        {
            // Runs even when an assertion fails, so later tests find no running server and no
            // saved configuration.
            await Service.StopService(null);
            File.Delete(Ui.SettingsFile);
        }
    }
}
