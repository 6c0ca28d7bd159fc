/*
 * Pairs an account name with a password. Two instances are equal when both strings match. The hash
 * XORs the two string hashes, and a null string counts as 0.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.Rtk.DataType
{
    [Serializable]
    public class RtkAccount
    {
        public RtkAccount()
        {

        }
        public RtkAccount(string account, string password)
        {
            Account = account;
            Password = password;
        }

        public string Account { get; set; }

        public string Password { get; set; }

        public override string ToString()
        {
            return $"Account: {Account}, Password: {Password}";
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            RtkAccount other = (RtkAccount)obj;
            // The string == operator is ordinal and case-sensitive. Two null accounts compare
            // equal.
            return Account == other.Account && Password == other.Password;
        }

        public override int GetHashCode()
        {
            // When both fields are null the hash is 0. When the two strings are identical, their
            // hashes cancel to 0 as well.
            return (Account?.GetHashCode() ?? 0) ^ (Password?.GetHashCode() ?? 0);
        }
    }
}
