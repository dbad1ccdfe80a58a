using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using FtpWebdavUtility.ViewModels;

namespace FtpWebdavUtility;

/// <summary>
/// Maps a view model to the view of the same name: FtpWebdavUtility.ViewModels.XViewModel to
/// FtpWebdavUtility.Views.XView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control Build(object data)
    {
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object data)
    {
        return data is ViewModelBase;
    }
}
