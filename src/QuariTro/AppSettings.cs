/*
 * Holds the checkout folder path and the web service settings as settable properties.
 */
namespace QuariTro
{
    public class AppSettings
    {
        public string CheckOutFolder { get; set; }

        public IWebServiceSettings WebServiceSettings { get; set; }
    }
}
