/*
 * Holds a user name and password whose setters raise ReactiveUI change notifications, so bound
 * text boxes and the view model see each edit.
 */
using ReactiveUI;

namespace FtpWebdavUtility.Models;


public class AuthenticationEntity : ReactiveObject
{
    private string _userName = "***";

    private string _password = "***";

    public string UserName
    {
        get => _userName;
        set
        {
            if (_userName != value)
            {
                this.RaiseAndSetIfChanged(ref _userName, value);
            }
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (_password != value)
            {
                this.RaiseAndSetIfChanged(ref _password, value);
            }
        }
    }
}
