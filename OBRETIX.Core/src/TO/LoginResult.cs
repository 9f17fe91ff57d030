/*
 * Outcome of a login attempt: a LoginStatus and an error text.
 */
namespace OBRETIX.Core.TO
{
    public class LoginResult
    {
        public LoginStatus Status { get; set; }
        public string Error { get; set; }
    }
}
