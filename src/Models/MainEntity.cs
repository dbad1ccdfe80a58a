/*
 * Holds the bound form state for the main window and keeps the port and checkbox flags in step
 * with the install type. Two setters have side effects. Setting InstallType runs SetCheckBox even
 * when the value is unchanged. Setting WebdavCheck runs SetPortNoForSSL. So the order in which
 * callers assign properties decides the final PortNo.
 */
using ReactiveUI;

namespace FtpWebdavUtility.Models;

public class MainEntity : ReactiveObject
{
    private int _installType = -1;
    private string _folderpath;
    private string _ipaddress;
    private int _portno;
    private bool _isCheckedAuth;
    private AuthenticationEntity _authentication;
    private bool _ftpCheck;
    private bool _webdavCheck;
    private bool _isVisibleCheckBox;

    public int InstallType
    {
        get => _installType;
        set
        {
            this.RaiseAndSetIfChanged(ref _installType, value);
            // Runs after every assignment, so it clears both checks and resets PortNo each time,
            // discarding any port set earlier.
            SetCheckBox();
        }
    }


    public string FolderPath
    {
        get => _folderpath;
        set => this.RaiseAndSetIfChanged(ref _folderpath, value);
    }

    public string IpAddress
    {
        get => _ipaddress;
        set => this.RaiseAndSetIfChanged(ref _ipaddress, value);
    }

    public int PortNo
    {
        get => _portno;
        set => this.RaiseAndSetIfChanged(ref _portno, value);
    }

    public bool IsCheckedAuth
    {
        get => _isCheckedAuth;
        set => this.RaiseAndSetIfChanged(ref _isCheckedAuth, value);
    }

    public AuthenticationEntity AuthenticationModel
    {
        get => _authentication;
        set => this.RaiseAndSetIfChanged(ref _authentication, value);
    }


    public bool FtpCheck
    {
        get => _ftpCheck;
        set => this.RaiseAndSetIfChanged(ref _ftpCheck, value);
    }

    public bool WebdavCheck
    {
        get => _webdavCheck;
        set
        {
            this.RaiseAndSetIfChanged(ref _webdavCheck, value);
            // With InstallType 1 this overwrites PortNo, even when the check value itself did not
            // change.
            SetPortNoForSSL(value);
        }
    }


    public bool IsVisibleCheckBox
    {
        get => _isVisibleCheckBox;
        set => this.RaiseAndSetIfChanged(ref _isVisibleCheckBox, value);
    }

    /// <summary>
    /// Type 0 gives port 2121 with the checkboxes visible. Any other value, including -1, gives
    /// port 80 with them hidden. Clearing WebdavCheck here re-enters SetPortNoForSSL, which for
    /// type 1 also sets 80.
    /// </summary>
    public void SetCheckBox()
    {
        WebdavCheck = false;
        FtpCheck = false;
        if (InstallType == 0)
        {
            IsVisibleCheckBox = true;
            PortNo = 2121;
        }
        else
        {
            IsVisibleCheckBox = false;
            PortNo = 80;
        }
    }

    /// <summary>
    /// For type 1, checked means 443 and unchecked means 80. Other types leave PortNo alone.
    /// </summary>
    private void SetPortNoForSSL(bool value)
    {
        if (InstallType == 1)
        {
            if (value == true)
            {
                PortNo = 443;
            }
            else
            {
                PortNo = 80;
            }
        }
    }
}
