/*
 * Holds a login and password that are fixed at construction; either one being null throws
 * ArgumentNullException, while empty strings are accepted.
 */
using System;

namespace COMServer.Analytics.AnalyticServer
{
    public class Credential
    {
        public string Login { get; }
        public string Password { get; }

        public Credential(string login, string password)
        {
            Login = login ?? throw new ArgumentNullException(nameof(login));
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }
    }
}
