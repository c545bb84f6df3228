// Stand-in for the commercial GdPicture 14 imaging SDK (not served by NuGet): its licence manager.
namespace GdPicture14
{
    /// <summary>
    /// The stand-in makes no key valid: every key is refused.
    /// </summary>
    public class LicenseManager
    {
        public bool RegisterKEY(string key)
        {
            return false;
        }
    }
}
