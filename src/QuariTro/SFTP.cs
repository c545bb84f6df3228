/*
 * Storage backend whose download and upload both return faulted tasks, so awaiting either throws
 * NotSupportedException.
 */
namespace QuariTro;

internal class SFTP : IStorage
{
    private SFTPSettings Settings { get; set; }

    public SFTP(IStorageSettings settings)
    {
        // Any settings type other than SFTPSettings throws here.
        Settings = (SFTPSettings)settings;
    }

    public Task<QuarevelResult> Download(string filename, string destination)
    {
        return Task.FromException<QuarevelResult>(new NotSupportedException("SFTP download is not supported."));
    }

    public Task<QuarevelResult> Upload(string filename, string destination)
    {
        return Task.FromException<QuarevelResult>(new NotSupportedException("SFTP upload is not supported."));
    }
}
