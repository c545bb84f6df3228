/*
 * Holds the user's connection and check-out settings as an observable object that the view model
 * serializes to and from JSON. Each setter goes through SetProperty, which stores the value and
 * raises change notifications only when it differs from the current one. SettingsFactory reads the
 * protocol and authorization type to decide which service and authentication settings to build
 * from the remaining fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuariTro;

namespace AvaloniaCrossPlatform.Models
{
    public class Settings : ObservableObject
    {
        private string checkOutFolder;

        public string CheckOutFolder
        {
            get { return checkOutFolder; }
            set { SetProperty(ref checkOutFolder, value); }
        }

        private string quarevelUserName;

        public string QuarevelUserName
        {
            get { return quarevelUserName; }
            set { SetProperty(ref quarevelUserName, value); }
        }

        private string webServiceUserName;

        public string WebServiceUserName 
        { 
            get { return webServiceUserName; }
            set { SetProperty(ref webServiceUserName, value); }
        }

        private string webServicePassword;

        public string WebServicePassword
        {
            get { return webServicePassword; }
            set { SetProperty(ref webServicePassword, value); }
        }

        private string webServiceURL;

        public string WebServiceURL
        {
            get { return webServiceURL; }
            set { SetProperty(ref webServiceURL, value); }
        }

        /// <summary>
        /// Read by SettingsFactory only when the authorization type is OAuth.
        /// </summary>
        private string webServiceTokenURL;

        public string WebServiceTokenURL
        {
            get { return webServiceTokenURL; }
            set { SetProperty(ref webServiceTokenURL, value); }
        }

        private IAuthenticationSettings.AuthorizationType authorizationType;

        public IAuthenticationSettings.AuthorizationType AuthorizationType
        {
            get { return authorizationType; }
            set { SetProperty(ref authorizationType, value); }
        }

        /// <summary>
        /// Decides between SOAP and REST settings; a value matching neither leaves the built
        /// service settings null.
        /// </summary>
        private IWebServiceSettings.WebServiceProtocol webServiceProtocol;

        public IWebServiceSettings.WebServiceProtocol WebServiceProtocol
        {
            get { return webServiceProtocol; }
            set { SetProperty(ref webServiceProtocol, value); }
        }
    }
}
