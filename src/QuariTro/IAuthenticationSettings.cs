/*
 * Declares which kind of authentication a settings object reports: Basic, NTLM or Oauth.
 */
namespace QuariTro
{
  public interface IAuthenticationSettings
  {
    IAuthenticationSettings.AuthorizationType Type { get; }

    public enum AuthorizationType
    {
      Basic,
      NTLM,
      Oauth
    }
  }
}
