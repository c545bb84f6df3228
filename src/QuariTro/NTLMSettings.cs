/*
 * Carries a username and password tagged with the NTLM authentication type, which the constructor
 * sets; all three properties stay publicly settable.
 */
namespace QuariTro
{
    public class NTLMSettings : IAuthenticationSettings
    {
        public IAuthenticationSettings.AuthorizationType Type { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public NTLMSettings(string username, string password)
        {
            Type = IAuthenticationSettings.AuthorizationType.NTLM;
            Username = username;
            Password = password;
        }
    }
}
