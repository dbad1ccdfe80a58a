/*
 * Shows a modal message dialog with a single OK button. It anchors the dialog to the desktop main
 * window or to the single-view top level, whichever lifetime the application runs under, and can
 * be called from any thread.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;

namespace FtpWebdavUtility.Tools;

public class ShowMessageHelper
{
    public static async Task ShowMessage(string Header = "提示", string Content = "")
    {
        // The dialog belongs to the UI thread; a call from another thread is handed to it.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            await Dispatcher.UIThread.InvokeAsync(() => ShowMessage(Header, Content));
            return;
        }

        var dialog = new FATaskDialog
        {
            Header = Header,
            Content = Content,
            Buttons =
            {
                FATaskDialogButton.OKButton
            },
            FontSize = 15
        };

        // If the lifetime is neither kind, XamlRoot is left unset before showing.
        var lifetime = Application.Current.ApplicationLifetime;
        if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            dialog.XamlRoot = desktop.MainWindow;
        }
        else if (lifetime is ISingleViewApplicationLifetime singleView)
        {
            dialog.XamlRoot = TopLevel.GetTopLevel(singleView.MainView);
        }


        await dialog.ShowAsync(true);
    }
}
