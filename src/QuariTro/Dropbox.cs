/*
 * Dropbox storage holding an API key, loopback host and path; both transfer methods throw
 * NotSupportedException and are virtual, so a subclass can supply them.
 */
using System;
using System.Threading.Tasks;

namespace QuariTro
{
    public class Dropbox : IStorage
    {
        public string ApiKey;
        public string LoopbackHost;
        public string Path;

        public Dropbox(IStorageSettings settings)
        {
            // Casts without a check, so settings of any other type throw InvalidCastException
            // here.
            var s = (DropboxSettings)settings;
            ApiKey = s.ApiKey;
            LoopbackHost = s.LoopbackHost;
            Path = s.Path;
        }

        public Dropbox(string apiKey, string loopBackHost)
        {
            ApiKey = apiKey;
            LoopbackHost = loopBackHost;
        }

        public virtual Task<QuarevelResult> Download(string filename, string destination)
        {
            throw new NotSupportedException();
        }

        public virtual Task<QuarevelResult> Upload(string filename, string destination)
        {
            throw new NotSupportedException();
        }
    }
}
