/*
 * Code-behind for the main window that only loads its XAML layout.
 */
using Avalonia.Controls;

namespace FtpWebdavUtility.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
