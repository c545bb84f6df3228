/*
 * Moves single files to and from an FTP server with WebClient, using the credentials and address
 * parts in FTPSettings. Both transfers build the remote URL through GetFullPath, send failures as
 * error notifications and return a QuarevelResult instead of throwing.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace QuariTro
{
    internal class FTP : IStorage
    {
        private FTPSettings Settings { get; set; }

        public FTP(IStorageSettings settings)
        {
            // Casts without a check; settings of any other type throw InvalidCastException.
            Settings = (FTPSettings)settings;
        }

        /// <summary>
        /// The transfer blocks the calling thread. Failures are sent as notifications and returned
        /// as an unsuccessful QuarevelResult rather than thrown.
        /// </summary>
        public async Task<QuarevelResult> Download(string filename, string localFile)
        {
            var u = GetFullPath(filename);

            using (var webClient = new WebClient())
            {
                webClient.Credentials = new NetworkCredential(Settings.Username, Settings.Password);

                try
                {
                    webClient.DownloadFile(u, localFile);
                }
                catch (Exception ex)
                {
                    this.Send(new NotifyMessage(NotifyType.Error, ex.Message));
                    // The returned message prefers the inner exception's text when there is one,
                    // while the notification carries the outer message.
                    return new QuarevelResult() { Success = false, Message = ex.InnerException?.Message ?? ex.Message };
                }
            }
            return new QuarevelResult() { Success = true };
        }

        /// <summary>
        /// Parameter order is the reverse of Download: local source first, then the remote file
        /// name.
        /// </summary>
        public async Task<QuarevelResult> Upload(string localFile, string filename)
        {
            var u = GetFullPath(filename);

            using (var webClient = new WebClient())
            {
                webClient.Credentials = new NetworkCredential(Settings.Username, Settings.Password);

                try
                {
                    webClient.UploadFile(u, localFile);
                }
                catch (Exception ex)
                {
                    this.Send(new NotifyMessage(NotifyType.Error, ex.Message));
                    return new QuarevelResult() { Success = false, Message = ex.Message };
                }
            }
            return new QuarevelResult() { Success = true };
        }

        private string GetFullPath(string filename)
        {
            var ret = Settings.Address;
            // A port in the settings is used unless the address names one itself.
            if (Settings.Port > 0 && Uri.TryCreate(ret, UriKind.Absolute, out var uri) && uri.IsDefaultPort)
                ret = new UriBuilder(uri) { Port = Settings.Port }.Uri.AbsoluteUri.TrimEnd('/');

            if (!string.IsNullOrEmpty(Settings.Path))
            {
                // Normalizes Settings.Path in place, so the stored settings keep the added slashes
                // for later calls.
                if (!Settings.Path.StartsWith("/")) Settings.Path = "/" + Settings.Path;
                if (!Settings.Path.EndsWith("/")) Settings.Path = Settings.Path + "/";
                ret += Settings.Path;
            }
            // Covers an empty path and an address without a trailing slash, so the file name is
            // not joined straight onto the host.
            if (!ret.EndsWith("/")) ret += "/";
            ret += filename;
            return ret;
        }
    }
}
