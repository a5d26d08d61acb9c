/*
 * Holds one license's data, serialized to and deserialized from the cached JSON.
 */
using System;

namespace Licensing.Model
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class LicenseInfo
    {
        public bool IsValid { get; set; }
        public string Type { get; set; }
        public string LicenseKey { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string HWID { get; set; }
        public string IP { get; set; }

        /// <summary>
        /// TimeSpan.Days truncates toward zero: 1 day 23 hours left gives 1, and half a day past
        /// expiry gives 0.
        /// </summary>
        public int DaysRemaining => (ExpiresAt - DateTime.UtcNow).Days;
    }
}
