/*
 * Accepts every login: the validator ignores the password and returns an authenticated principal
 * named after the given user name. The static helper that builds this principal is also used by
 * the password-checking provider.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using FubarDev.FtpServer.AccountManagement;

namespace FtpWebdavUtility.Common
{
    /// <summary>
    /// Sign-in off: any user name gets in, whatever the password.
    /// </summary>
    public class NoPasswordAnonymousMembershipProvider : IMembershipProvider
    {
        public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
        {
            return Task.FromResult(Authenticated(username));
        }

        public static MemberValidationResult Authenticated(string username)
        {
            // The identity carries only a Name claim, and giving it an authentication type
            // ("custom") is what makes ClaimsIdentity.IsAuthenticated true.
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username) }, "custom");
            return new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity));
        }
    }
}
