/*
 * Carries the result of creating an account with a password as one success flag, set at
 * construction.
 */
using System.Security;

namespace SolriRio.Common.PubSubMessages
{
    public class AccountWithPasswordCreationResultMessage
    {
        public bool IsSuccess { get; set; }

        public AccountWithPasswordCreationResultMessage(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }
    }
}
