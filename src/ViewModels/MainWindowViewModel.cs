/*
 * Drives the main window. It holds a MainEntity for the form and a shared AuthenticationEntity,
 * and lists this host's IPv4 addresses for the address picker. It loads and saves Settings.xml
 * under the application base directory. Menu buttons send a string through MenuCommand to
 * MenuAction, which validates and saves, picks a folder, opens the version window, or starts,
 * stops or restarts the service through Service. Each service call is followed by
 * GetServiceStatus, which sets the status text and which buttons are enabled. On construction,
 * saved settings with an address and folder trigger an automatic restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using FtpWebdavUtility.Common;
using FtpWebdavUtility.Tools;
using FtpWebdavUtility.Views;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace FtpWebdavUtility.ViewModels;


public class MainWindowViewModel : ViewModelBase
{
    private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    private List<FAComboBoxItem> _ipitems;
    private int _currentSelectedIndex;
    private bool _isEnabledAuthentication;
    private bool _isShowProgressBar;

    /// <summary>
    /// The checked flags record which of start, pause and restart was last pressed and are set
    /// together by CheckedStatus. The enabled flags are set only by GetServiceStatus.
    /// </summary>
    private bool _isCheckedForStartButton = false;
    private bool _isEnabledForStartButton = true;
    private bool _isCheckedForPauseButton = false;
    private bool _isEnabledForPauseButton = true;

    private bool _isCheckedForRestartButton = false;
    private bool _isEnabledForRestartButton = true;
    private bool _isVisibleTitleBar = true;

    /// <summary>
    /// After loading, this refers to the same instance as Main.AuthenticationModel, so credential
    /// edits reach Main without copying.
    /// </summary>
    private Models.AuthenticationEntity _model;

    private Models.MainEntity _main;
    private string _CurrentStatus = String.Empty;
    /// <summary>
    /// Kept between saves. When no address is selected, its earlier IpAddress stays in the file.
    /// </summary>
    private Models.AppSettings _appSettings;
    public ReactiveCommand<string, RxVoid> MenuCommand { get; }
    public FACommand AuthenticationDialogCommand { get; }

    public List<FAComboBoxItem> IpItems
    {
        get => _ipitems;
        set => this.RaiseAndSetIfChanged(ref _ipitems, value);
    }

    /// <summary>
    /// Index into IpItems. -1 means no selection, as when the saved address is not among the host's
    /// current addresses.
    /// </summary>
    public int CurrentSelectedIndex
    {
        get => _currentSelectedIndex;
        set => this.RaiseAndSetIfChanged(ref _currentSelectedIndex, value);
    }

    public bool IsEnabledAuthentication
    {
        get => _isEnabledAuthentication;
        set => this.RaiseAndSetIfChanged(ref _isEnabledAuthentication, value);
    }

    public bool IsShowProgressBar
    {
        get => _isShowProgressBar;
        set => this.RaiseAndSetIfChanged(ref _isShowProgressBar, value);
    }

    public bool IsCheckedForStartButton
    {
        get => _isCheckedForStartButton;
        set => this.RaiseAndSetIfChanged(ref _isCheckedForStartButton, value);
    }

    public bool IsCheckedForPauseButton
    {
        get => _isCheckedForPauseButton;
        set => this.RaiseAndSetIfChanged(ref _isCheckedForPauseButton, value);
    }

    public bool IsCheckedForRestartButton
    {
        get => _isCheckedForRestartButton;
        set => this.RaiseAndSetIfChanged(ref _isCheckedForRestartButton, value);
    }

    public bool IsEnabledForStartButton
    {
        get => _isEnabledForStartButton;
        set => this.RaiseAndSetIfChanged(ref _isEnabledForStartButton, value);
    }

    public bool IsEnabledForPauseButton
    {
        get => _isEnabledForPauseButton;
        set => this.RaiseAndSetIfChanged(ref _isEnabledForPauseButton, value);
    }

    public bool IsEnabledForRestartButton
    {
        get => _isEnabledForRestartButton;
        set => this.RaiseAndSetIfChanged(ref _isEnabledForRestartButton, value);
    }


    public bool IsVisibleTitleBar
    {
        get => _isVisibleTitleBar;
        set => this.RaiseAndSetIfChanged(ref _isVisibleTitleBar, value);
    }

    public Models.AuthenticationEntity AuthenticationModel
    {
        get => _model;
        set => this.RaiseAndSetIfChanged(ref _model, value);
    }

    public Models.MainEntity Main
    {
        get => _main;
        set => this.RaiseAndSetIfChanged(ref _main, value);
    }

    public string CurrentStatus
    {
        get => _CurrentStatus;
        set => this.RaiseAndSetIfChanged(ref _CurrentStatus, value);
    }


    public MainWindowViewModel()
    {
        _appSettings = new Models.AppSettings();
        Main = new Models.MainEntity();
        AuthenticationModel = new Models.AuthenticationEntity();
        MenuCommand = ReactiveCommand.Create<string>(MenuAction);
        AuthenticationDialogCommand = new FACommand(ExecuteAuthenticationCommand);


        // The IP list must exist before GetAppSettings, which looks up the saved address in it.
        IpItems = GetIpList();
        GetAppSettings();
        GetServiceStatus();
        IsShowTitleBar();
        // An int always has non-empty text, so the restart in effect depends on a saved address
        // and folder.
        if (!string.IsNullOrEmpty(Main.IpAddress))
            if (!string.IsNullOrEmpty(Main.PortNo.ToString()) && !string.IsNullOrEmpty(Main.FolderPath))
            {
                // Runs on a pool thread. ShowMessage passes itself to the UI thread, and
                // GetServiceStatus runs after the restart finishes.
                Task.Run(async () =>
                {
                    var ex = await Service.StartService(Main, "restart");
                    if (!string.IsNullOrEmpty(ex))
                    {
                        ShowMessageHelper.ShowMessage("重启报错", ex);
                    }
                    else
                    {
                        ShowMessageHelper.ShowMessage("重启成功", "");
                    }

                    GetServiceStatus();
                });
            }
    }

    /// <summary>
    /// Only the exact casings "UOS" and "uos" are matched. Without the file, for example off Linux,
    /// the title bar stays visible.
    /// </summary>
    private void IsShowTitleBar()
    {
        IsVisibleTitleBar = true;
        //判断是都是统信系统，不是的话显示自带的标题栏
        var filePath = "/etc/os-release";
        if (File.Exists(filePath))
        {
            foreach (var line in File.ReadAllLines(filePath))
            {
                if (line.Contains("UOS") || line.Contains("uos"))
                {
                    IsVisibleTitleBar = false;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The buttons are updated only when the first tuple item is empty. Otherwise the status text
    /// and button states keep their previous values. A running service enables only pause and
    /// restart. Any other status text enables only start.
    /// </summary>
    private async void GetServiceStatus()
    {
        var (status, info) = Service.GetServiceStatus();
        if (status == string.Empty)
        {
            CurrentStatus = info;
            if (info == "正在运行")
            {
                IsEnabledForStartButton = false;
                IsEnabledForPauseButton = true;
                IsEnabledForRestartButton = true;
            }
            else
            {
                IsEnabledForStartButton = true;
                IsEnabledForPauseButton = false;
                IsEnabledForRestartButton = false;
            }
        }
    }

    /// <summary>
    /// Strings not listed here do nothing.
    /// </summary>
    private void MenuAction(string type)
    {
        switch (type)
        {
            case "Folder":
                FolderAction();
                break;
            case "Version":
                VersionAction();
                break;
            case "Save":
                SaveAction();
                break;
            case "Start":
                StartAction();
                break;
            case "Pause":
                StopAction();
                break;
            case "Restart":
                RestartAction();
                break;
        }
    }

    /// <summary>
    /// The order of assignments matters because of MainEntity's setters. With saved type 1 and port
    /// 8080, InstallType first sets 80, PortNo then sets 8080, and WebdavCheck false sets 80 again.
    /// With type 0 the saved port survives.
    /// </summary>
    private void GetAppSettings()
    {
        _appSettings = Models.SettingsManagement.GetAppSettings(AppContext.BaseDirectory + "Settings.xml");
        Main.InstallType = _appSettings.InstallType;
        Main.FolderPath = _appSettings.FolderPath;
        Main.IpAddress = _appSettings.IpAddress;
        Main.PortNo = _appSettings.PortNo;
        Main.IsCheckedAuth = _appSettings.IsCheckedAuth;
        // Both references now point to the deserialized entity.
        Main.AuthenticationModel = AuthenticationModel = _appSettings.AuthenticationModel;
        Main.FtpCheck = _appSettings.FtpCheck;
        Main.WebdavCheck = _appSettings.WebdavCheck;
        Main.IsVisibleCheckBox = _appSettings.IsVisibleCheckBox;
        // FindIndex returns -1 when the saved address is not listed.
        CurrentSelectedIndex = IpItems.FindIndex(i => i.Content.ToString() == Main.IpAddress);

        AuthenticationModel = Main.AuthenticationModel;
        // The authentication fields are enabled exactly when authentication is checked.
        if (Main.IsCheckedAuth == false)
        {
            IsEnabledAuthentication = false;
        }
        else
        {
            IsEnabledAuthentication = true;
        }

        logger.Info("Load Settings file...");
    }

    /// <summary>
    /// Public and not guarded: a write failure propagates. From SaveAction it is caught and shown
    /// in the error dialog.
    /// </summary>
    public void SaveAppSettings()
    {
        _appSettings.InstallType = Main.InstallType;
        _appSettings.FolderPath = Main.FolderPath;
        _appSettings.PortNo = Main.PortNo;
        _appSettings.IsCheckedAuth = Main.IsCheckedAuth;
        _appSettings.FtpCheck = Main.FtpCheck;
        _appSettings.WebdavCheck = Main.WebdavCheck;
        _appSettings.IsVisibleCheckBox = Main.IsVisibleCheckBox;

        // Main takes the view model's credentials first, and then the same instance is stored.
        _appSettings.AuthenticationModel = Main.AuthenticationModel = AuthenticationModel;
        if (CurrentSelectedIndex != -1)
        {
            _appSettings.IpAddress = IpItems[CurrentSelectedIndex].Content.ToString();
        }

        Models.SettingsManagement.SaveAppSettings(_appSettings, AppContext.BaseDirectory + "Settings.xml");
        logger.Info("Save Settings file...");
        ShowMessageHelper.ShowMessage("保存成功", "");
    }


    /// <summary>
    /// Keeps only IPv4 addresses, in the order DNS returns them. A host with none yields an empty
    /// list, leaving every index lookup at -1.
    /// </summary>
    private List<FAComboBoxItem> GetIpList()
    {
        List<FAComboBoxItem> ipList = new List<FAComboBoxItem>();
        IPAddress[] addressList = Dns.GetHostAddresses(Dns.GetHostName());
        foreach (IPAddress ip in addressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                FAComboBoxItem ipItem = new FAComboBoxItem()
                {
                    Content = ip.ToString()
                };
                ipList.Add(ipItem);
            }
        }

        return ipList;
    }


    /// <summary>
    /// The button is marked as pressed before the await. Start and stop below follow the same
    /// pattern: show the error text when Service returns a non-empty string, otherwise a success
    /// message, then refresh the status.
    /// </summary>
    private async void RestartAction()
    {
        CheckedStatus(false, false, true);
        var ex = await Service.StartService(Main, "restart");
        if (!string.IsNullOrEmpty(ex))
        {
            ShowMessageHelper.ShowMessage("重启报错", ex);
        }
        else
        {
            ShowMessageHelper.ShowMessage("重启成功", "");
        }

        GetServiceStatus();
    }


    private async void StopAction()
    {
        CheckedStatus(false, true, false);
        var ex = await Service.StopService(Main);
        if (!string.IsNullOrEmpty(ex))
        {
            ShowMessageHelper.ShowMessage("停止报错", ex);
        }
        else
        {
            ShowMessageHelper.ShowMessage("停止成功", "");
        }

        GetServiceStatus();
    }

    private async void StartAction()
    {
        CheckedStatus(true, false, false);
        var ex = await Service.StartService(Main, "start");
        if (!string.IsNullOrEmpty(ex))
        {
            ShowMessageHelper.ShowMessage("启动报错", ex);
        }
        else
        {
            ShowMessageHelper.ShowMessage("启动成功", ex);
        }

        GetServiceStatus();
    }

    /// <summary>
    /// Each action passes true for exactly one button.
    /// </summary>
    private void CheckedStatus(bool start = false, bool pause = false, bool restart = false)
    {
        IsCheckedForStartButton = start;
        IsCheckedForPauseButton = pause;
        IsCheckedForRestartButton = restart;
    }

    /// <summary>
    /// Checks run in order and the first failure throws. For example, type -1 with an empty folder
    /// reports only the install-type message. The finally block hides the progress bar and
    /// refreshes the status on every path.
    /// </summary>
    private async void SaveAction()
    {
        try
        {
            IsShowProgressBar = true;
            if (Main.InstallType == -1)
            {
                throw new Exception("请选择安装类型");
            }

            if (String.IsNullOrEmpty(Main.FolderPath))
            {
                throw new Exception("请选择文件目录");
            }

            if (CurrentSelectedIndex == -1)
            {
                throw new Exception("请选择IP地址");
            }

            // A port of 0 counts as not entered.
            if (Main.PortNo == 0)
            {
                throw new Exception("请输入端口号");
            }

            // Only the user name is required. An empty password passes.
            if (Main.IsCheckedAuth == true)
            {
                if (string.IsNullOrEmpty(AuthenticationModel.UserName))
                {
                    throw new Exception("请输入认证用户名和密码");
                }
            }

            // Indexing is in range here because -1 was rejected above.
            Main.IpAddress = IpItems[CurrentSelectedIndex].Content.ToString();
            if (Main.IsCheckedAuth)
            {
                Main.AuthenticationModel = AuthenticationModel;
            }

            // Types 0 and 1 both save. Any other value passes validation but writes nothing.
            switch (Main.InstallType)
            {
                case 0:
                    SaveAppSettings();
                    break;
                case 1:
                    SaveAppSettings();
                    break;
            }
        }
        catch (Exception e)
        {
            ShowMessageHelper.ShowMessage("报错", e.Message);
        }
        finally
        {
            IsShowProgressBar = false;
            GetServiceStatus();
        }
    }


    /// <summary>
    /// Uses the desktop main window's storage provider and suggests the desktop as the starting
    /// folder.
    /// </summary>
    private async Task FolderAction()
    {
        var mw = (Application.Current.ApplicationLifetime as
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        var folders = await mw.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "请选择一个文件夹",
            SuggestedStartLocation = await mw.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Desktop)
        });

        // A cancelled picker returns an empty list and leaves FolderPath unchanged. Only the first
        // selected folder is used.
        if (folders.Count > 0)
        {
            Main.FolderPath = folders[0].TryGetLocalPath();
        }
    }

    /// <summary>
    /// A new view is built on each click, but under the fixed key it is shown only when no version
    /// window is open.
    /// </summary>
    private void VersionAction()
    {
        VersionInfoSettingView versionInfo = new VersionInfoSettingView();
        WindowService.OpenWindow("VersionInfo", versionInfo);
    }

    /// <summary>
    /// The argument is converted to a boolean, and Convert.ToBoolean turns null into false. True
    /// fills both fields with fixed text and disables them. False clears them and enables editing.
    /// </summary>
    public async void ExecuteAuthenticationCommand(object obj)
    {
        if (Convert.ToBoolean(obj))
        {
            AuthenticationModel.UserName = "***";
            AuthenticationModel.Password = "***";
            IsEnabledAuthentication = false;
        }
        else
        {
            AuthenticationModel.UserName = String.Empty;
            AuthenticationModel.Password = String.Empty;
            IsEnabledAuthentication = true;
        }
    }
}
