using System;
using System.Threading.Tasks;
using FtpWebdavUtility.Models;
using FubarDev.FtpServer.AccountManagement;

namespace FtpWebdavUtility.Common
{
    /// <summary>
    /// Sign-in on: only the user name and password saved in Settings.xml beside the program get in.
    /// </summary>
    public class TestMembershipProvider : IMembershipProvider
    {
        public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
        {
            var auth = SettingsManagement.GetAppSettings(AppContext.BaseDirectory + "Settings.xml").AuthenticationModel;
            if (auth != null && username == auth.UserName && password == auth.Password)
            {
                return Task.FromResult(NoPasswordAnonymousMembershipProvider.Authenticated(username));
            }

            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
        }
    }
}
