// Stand-in for the game's sign-in package Fidelity.Authentication.
using System;
using System.Threading.Tasks;

namespace Fidelity.Authentication
{
    public class AuthenticationData
    {
        public string token;
    }

    public class AuthenticationService
    {
        private readonly string token;

        public AuthenticationService(string token)
        {
            this.token = token;
        }

        public Task<AuthenticationData> GetAuthenticationData()
        {
            if (string.IsNullOrEmpty(token))
            {
                return Task.FromException<AuthenticationData>(new InvalidOperationException("The player is not signed in"));
            }
            return Task.FromResult(new AuthenticationData { token = token });
        }
    }

    public interface IBackoffStrategy
    {
        int GetRetryBackoff(int errorCount);
    }
}
