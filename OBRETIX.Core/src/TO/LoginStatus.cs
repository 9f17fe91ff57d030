/*
 * Three login outcomes. OK is 0, so a new LoginResult starts as OK.
 */
namespace OBRETIX.Core.TO
{
    public enum LoginStatus
    {
        OK,
        ERROR,
        ACCOUNT_VALIDATION
    }
}
