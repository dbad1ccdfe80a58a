/*
 * Message builds on MainWindow and Until. It shows the main window, polls until a dialog appears,
 * reads it, hides it, then polls until it is gone. Until runs pending dispatcher jobs between
 * checks, because the tests run on the UI thread and dialogs only appear when those jobs run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using FluentFTP;
using Xunit;

namespace FtpWebdavUtility.Tests;

/// <summary>
/// What the tests share: the main window App opened, its message dialogs, a shared folder, a free
/// port and an FTP listing over 127.0.0.1.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// The same path the sign-in provider reads, so tests can write or delete the app's settings
    /// directly.
    /// </summary>
    public static string SettingsFile => AppContext.BaseDirectory + "Settings.xml";

    public static IClassicDesktopStyleApplicationLifetime Desktop =>
        (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    public static Window MainWindow()
    {
        Desktop.MainWindow!.Show();
        return Desktop.MainWindow;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls at most 400 times at 25 ms each, about 10 seconds. The final assert makes a
        // timeout fail the test.
        for (var i = 0; i < 400 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        Assert.True(condition());
    }

    /// <summary>Waits for the message dialog on the main window, closes it and gives "header|content".</summary>
    public static async Task<string> Message()
    {
        var window = MainWindow();
        FATaskDialog dialog = null;
        await Until(() => (dialog = window.GetVisualDescendants().OfType<FATaskDialog>().FirstOrDefault()) != null);
        var text = dialog!.Header + "|" + dialog.Content;
        // Waiting until the dialog leaves the visual tree keeps the next Message call from finding
        // this one again.
        dialog.Hide();
        await Until(() => !window.GetVisualDescendants().OfType<FATaskDialog>().Any());
        return text;
    }

    public static string SharedFolder()
    {
        var folder = Directory.CreateTempSubdirectory("ftpshare").FullName;
        File.WriteAllText(Path.Combine(folder, "hello.txt"), "hello");
        return folder;
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free port. It is released before returning so the server
        // under test can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<string[]> FtpList(int port, string user, string password)
    {
        // A refused login or a closed port makes this throw, which the tests use as their negative
        // check.
        using var client = new AsyncFtpClient("127.0.0.1", user, password, port);
        await client.Connect();
        return await client.GetNameListing("/");
    }
}
