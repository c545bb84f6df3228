/*
 * Carries a username and password tagged with the Basic authentication type, which the constructor
 * sets; all three properties stay publicly settable.
 */
namespace QuariTro
{
    public class BasicSettings : IAuthenticationSettings
    {
        public IAuthenticationSettings.AuthorizationType Type { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public BasicSettings(string username, string password)
        {
            Type = IAuthenticationSettings.AuthorizationType.Basic;
            Username = username;
            Password = password;
        }
    }
}
