/*
 * Drives the service directly with sign-in on. Only the user name and password saved in the
 * settings file get onto the FTP server, and after StopService the port refuses connections.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using FtpWebdavUtility.Common;
using FtpWebdavUtility.Models;
using Xunit;

namespace FtpWebdavUtility.Tests;

public class FtpServiceTests
{
    [AvaloniaFact]
    public async Task SignInOn_OnlyTheSavedPairGetsIn_AndStopClosesThePort()
    {
        var settings = new AppSettings { IsCheckedAuth = true };
        settings.AuthenticationModel.UserName = "alice";
        settings.AuthenticationModel.Password = "secret";
        // Saved first: the sign-in provider reads the pair from this file at each login attempt,
        // not when the server starts.
        SettingsManagement.SaveAppSettings(settings, Ui.SettingsFile);
        var main = new MainEntity { InstallType = 0, FolderPath = Ui.SharedFolder(), IpAddress = "127.0.0.1", IsCheckedAuth = true };
        main.PortNo = Ui.FreePort();
        try
        {
            // An empty string from StartService or StopService means success.
            Assert.Equal("", await Service.StartService(main));
            Assert.Contains("hello.txt", string.Join(",", await Ui.FtpList(main.PortNo, "alice", "secret")));
            await Assert.ThrowsAnyAsync<Exception>(() => Ui.FtpList(main.PortNo, "alice", "wrong"));
            // A wrong password and an anonymous login must both be rejected, so the listing
            // throws.
            await Assert.ThrowsAnyAsync<Exception>(() => Ui.FtpList(main.PortNo, "anonymous", "a@b.c"));

            Assert.Equal("", await Service.StopService(main));
            await Assert.ThrowsAnyAsync<Exception>(() => Ui.FtpList(main.PortNo, "alice", "secret"));
        }
        finally
        {
            await Service.StopService(main);
            File.Delete(Ui.SettingsFile);
        }
    }
}
