/*
 * Version window that, once its layout is loaded, shows a label followed by the executing
 * assembly's version.
 */
using System.Reflection;
using Avalonia.Controls;

namespace FtpWebdavUtility.Views;

public partial class VersionInfoSettingView : Window
{
    public VersionInfoSettingView()
    {
        InitializeComponent();
        VersionText.Text = "版本 " + Assembly.GetExecutingAssembly().GetName().Version;
    }
}
