/*
 * Pairs an Account with the Exception raised for it and compares them by value. Equality uses
 * Account's own field-wise Equals and Exception's default equality, which is reference identity.
 * So two errors match only when they hold the same exception object.
 */
using System;
using System.Collections.Generic;

namespace FastAuthSDK.Models
{
    public class AccountError
    {
        public Account Account { get; }
        public Exception Error { get; }

        public AccountError(Account account, Exception error)
        {
            Account = account;
            Error = error;
        }

        public override bool Equals(object obj)
        {
            return obj is AccountError error &&
                   EqualityComparer<Account>.Default.Equals(Account, error.Account) &&
                   EqualityComparer<Exception>.Default.Equals(Error, error.Error);
        }

        public override int GetHashCode()
        {
            var hashCode = 1948869453;
            hashCode = hashCode * -1521134295 + EqualityComparer<Account>.Default.GetHashCode(Account);
            hashCode = hashCode * -1521134295 + EqualityComparer<Exception>.Default.GetHashCode(Error);
            return hashCode;
        }
    }
}
