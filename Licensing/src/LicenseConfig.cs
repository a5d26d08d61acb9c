using System;

namespace Licensing
{
    public class LicenseConfig
    {
        public string AppName { get; set; }
        public string OwnerId { get; set; }
        public string Version { get; set; }
        public string RegistryPath { get; set; } // e.g., "SOFTWARE\MyApp"
        /// <summary>
        /// Changing it leaves previously cached registry data undecryptable.
        /// </summary>
        public string EncryptionSecret { get; set; } // Used as salt for DPAPI
    }
}
