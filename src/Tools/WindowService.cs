/*
 * Keeps at most one open window per key. A repeated call activates the existing window and ignores
 * the new instance passed in.
 */
using System.Collections.Generic;
using Avalonia.Controls;

namespace FtpWebdavUtility.Tools;
public class WindowService
{
    private static Dictionary<string, Window> _windows = new Dictionary<string, Window>();

    public static void OpenWindow(string key, Window window)
    {
        if (!_windows.ContainsKey(key))
        {
            _windows[key] = window;
            // Removing the key on close lets the next call with that key show a fresh window.
            window.Closed += (sender, args) => { _windows.Remove(key);};
            window.Show();
        }
        else
        {
            _windows[key].Activate();
        }
    }
}
