/*
 * Storage settings whose Type throws NotSupportedException on any read or write.
 */
using System;

namespace QuariTro
{
    internal class OneDriveSettings : IStorageSettings
    {
        public IStorageSettings.StorageType Type { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    }
}
