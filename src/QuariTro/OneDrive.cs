/*
 * Implements IStorage for OneDrive, with Download and Upload both throwing NotSupportedException
 * on every call.
 */
using System;
using System.Threading.Tasks;

namespace QuariTro
{
    internal class OneDrive : IStorage
    {
        public Task<QuarevelResult> Download(string filename, string destination)
        {
            throw new NotSupportedException();
        }

        public Task<QuarevelResult> Upload(string filename, string destination)
        {
            throw new NotSupportedException();
        }
    }
}
