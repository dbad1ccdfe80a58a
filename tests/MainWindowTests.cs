/*
 * UI tests for the main window view model. They run it through its menu command with the headless
 * app's main window open, so that result dialogs can be read. Covered are the folder picker's
 * cancel path, the order of Save's checks and the file it writes, and the port defaults per
 * install type. Also covered are the sign-in check box, start, restart and stop against a real FTP
 * client, and reuse of the version window.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using FtpWebdavUtility.Common;
using FtpWebdavUtility.Models;
using FtpWebdavUtility.ViewModels;
using FtpWebdavUtility.Views;
using Xunit;

namespace FtpWebdavUtility.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Shows the main window first, because Ui.Message finds dialogs there. The menu string picks
    /// the action, e.g. "Save", "Start", "Restart", "Pause" or "Version".
    /// </summary>
    private static void Run(MainWindowViewModel vm, string menu)
    {
        Ui.MainWindow();
        ((ICommand)vm.MenuCommand).Execute(menu);
    }

    [AvaloniaFact]
    public async Task FolderPicker_OpensFromTheDesktop_AndCancelKeepsTheFolder()
    {
        var vm = new MainWindowViewModel();
        vm.Main.FolderPath = "/kept";
        Ui.MainWindow();
        // The headless platform's picker answers like Cancel; awaiting the action shows any throw.
        var folderAction = typeof(MainWindowViewModel).GetMethod("FolderAction", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)folderAction.Invoke(vm, null)!;
        // Cancel leaves the previously chosen folder as it was.
        Assert.Equal("/kept", vm.Main.FolderPath);
    }

    [AvaloniaFact]
    public async Task Save_ShowsTheFirstFailingCheck_ThenWritesSettings()
    {
        var vm = new MainWindowViewModel();
        try
        {
            // Each Save reports only the first failed check, so the fields are filled in one at a
            // time in the order folder, IP, port, sign-in.
            Run(vm, "Save");
            Assert.Equal("报错|请选择文件目录", await Ui.Message());
            vm.Main.FolderPath = Ui.SharedFolder();
            Run(vm, "Save");
            Assert.Equal("报错|请选择IP地址", await Ui.Message());
            vm.CurrentSelectedIndex = vm.IpItems.FindIndex(i => i.Content!.ToString() == "127.0.0.1");
            // Port 0 counts as not entered.
            vm.Main.PortNo = 0;
            Run(vm, "Save");
            Assert.Equal("报错|请输入端口号", await Ui.Message());
            vm.Main.PortNo = 2345;
            vm.Main.IsCheckedAuth = true;
            vm.AuthenticationDialogCommand.Execute(false);
            Run(vm, "Save");
            Assert.Equal("报错|请输入认证用户名和密码", await Ui.Message());
            // None of the failed saves may have written the settings file.
            Assert.False(File.Exists(Ui.SettingsFile));

            // Setting only the user name is enough to pass the sign-in check here.
            vm.AuthenticationModel.UserName = "alice";
            Run(vm, "Save");
            Assert.Equal("保存成功|", await Ui.Message());
            var saved = SettingsManagement.GetAppSettings(Ui.SettingsFile);
            // Compared as tuples so one assertion covers every saved field.
            Assert.Equal((vm.Main.FolderPath, "127.0.0.1", 2345, true, "alice"),
                (saved.FolderPath, saved.IpAddress, saved.PortNo, saved.IsCheckedAuth, saved.AuthenticationModel.UserName));
        }
        finally
        {
            File.Delete(Ui.SettingsFile);
        }
    }

    [Fact]
    public void InstallTypeAndWebdavSsl_SetThePort()
    {
        // The port follows the install type and SSL flag. Type 1 gives 80, or 443 while
        // WebdavCheck is on, and type 0 gives 2121. Changing either property overwrites the port.
        var main = new MainEntity { InstallType = 1 };
        Assert.Equal(80, main.PortNo);
        main.WebdavCheck = true;
        Assert.Equal(443, main.PortNo);
        main.WebdavCheck = false;
        Assert.Equal(80, main.PortNo);
        main.InstallType = 0;
        Assert.Equal(2121, main.PortNo);
    }

    [AvaloniaFact]
    public void SignInBox_ClearsAndUnlocksTheFields_ThenRestoresAndLocksThem()
    {
        var vm = new MainWindowViewModel();
        // With App's main window open, closing this one does not end the app.
        Ui.MainWindow();
        // A second window bound to the same view model gives the clicks a real check box to hit.
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Found by its label text, so renaming that label breaks this test.
        var box = window.GetVisualDescendants().OfType<CheckBox>().Single(c => (string)c.Content! == "认证");
        void Click()
        {
            // Presses 5 pixels inside the box's top-left corner, translated into window
            // coordinates for the headless mouse.
            var point = box.TranslatePoint(new Point(5, 5), window)!.Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
        }

        // Checking empties both fields and unlocks them. Unchecking puts "***" back in both and
        // locks them again.
        Click();
        Assert.True(vm.Main.IsCheckedAuth && vm.IsEnabledAuthentication);
        Assert.Equal(("", ""), (vm.AuthenticationModel.UserName, vm.AuthenticationModel.Password));
        Click();
        Assert.False(vm.Main.IsCheckedAuth || vm.IsEnabledAuthentication);
        Assert.Equal(("***", "***"), (vm.AuthenticationModel.UserName, vm.AuthenticationModel.Password));
        window.Close();
    }

    [AvaloniaFact]
    public async Task StartStopRestart_ChangeStatusAndButtons_AndTheServerAnswers()
    {
        var vm = new MainWindowViewModel();
        vm.Main.FolderPath = Ui.SharedFolder();
        vm.Main.IpAddress = "127.0.0.1";
        vm.Main.PortNo = Ui.FreePort();
        try
        {
            // Holding the port with a listener makes the first Start fail, and the status must
            // then stay stopped.
            var taken = new TcpListener(IPAddress.Loopback, vm.Main.PortNo);
            taken.Start();
            Run(vm, "Start");
            Assert.Equal("启动报错|服务启动失败", await Ui.Message());
            Assert.Equal("停止", vm.CurrentStatus);
            taken.Stop();

            // After the port is released the same settings start. Any user name and password is
            // accepted because sign-in is off.
            Run(vm, "Start");
            Assert.Equal("启动成功|", await Ui.Message());
            Assert.Equal("正在运行", vm.CurrentStatus);
            Assert.Equal((false, true, true), (vm.IsEnabledForStartButton, vm.IsEnabledForPauseButton, vm.IsEnabledForRestartButton));
            Assert.Contains("hello.txt", string.Join(",", await Ui.FtpList(vm.Main.PortNo, "bob", "any")));

            Run(vm, "Restart");
            Assert.Equal("重启成功|", await Ui.Message());
            Assert.Equal("正在运行", vm.CurrentStatus);
            Assert.Contains("hello.txt", string.Join(",", await Ui.FtpList(vm.Main.PortNo, "carol", "")));

            Run(vm, "Pause");
            Assert.Equal("停止成功|", await Ui.Message());
            Assert.Equal("停止", vm.CurrentStatus);
            Assert.Equal((true, false, false), (vm.IsEnabledForStartButton, vm.IsEnabledForPauseButton, vm.IsEnabledForRestartButton));
            // After Pause the server no longer answers on that port.
            await Assert.ThrowsAnyAsync<Exception>(() => Ui.FtpList(vm.Main.PortNo, "bob", "any"));
        }
        finally
        {
            await Service.StopService(vm.Main);
        }
    }

    [AvaloniaFact]
    public void VersionButton_OpensOneWindow_AndASecondClickReusesIt()
    {
        var vm = new MainWindowViewModel();
        // Two clicks leave a single version window. Once it is closed, the next click opens a new
        // instance.
        Run(vm, "Version");
        Run(vm, "Version");
        var version = Assert.Single(Ui.Desktop.Windows.OfType<VersionInfoSettingView>());
        version.Close();
        Run(vm, "Version");
        Assert.NotSame(version, Assert.Single(Ui.Desktop.Windows.OfType<VersionInfoSettingView>()));
        Ui.Desktop.Windows.OfType<VersionInfoSettingView>().Single().Close();
    }
}
