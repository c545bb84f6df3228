/*
 * Computes a file's MD5 hash as lowercase hexadecimal, reading the file through a stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace QuariTro
{
    public static class MD5Compare
    {
        public static string GetMD5(string filename)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filename);
            var hash = md5.ComputeHash(stream);
            // Strips BitConverter's dashes and lowercases the result, giving 32 hex characters.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
