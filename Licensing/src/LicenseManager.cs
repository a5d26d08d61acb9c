/*
 * Manages a license through an online api client and a cache under the current user's registry.
 * LoginAsync checks a key online, maps the client's user data into a LicenseInfo, and stores it as
 * JSON encrypted by LicenseCrypto under one named value. TryLoadCachedLicense reverses that chain
 * and accepts the result only after an offline flag-and-expiry check. Logout deletes the value,
 * and CurrentLicense holds the license last accepted.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using KeyAuth;
using Licensing.Model;
using System.Net;

namespace Licensing
{
    public class LicenseManager
    {
        public api KeyAuthApp { get; private set; }
        public LicenseInfo CurrentLicense { get; private set; }

        private readonly LicenseConfig _config;
        private const string REGISTRY_KEY_NAME = "LicenseData";

        public LicenseManager(LicenseConfig config)
        {
            _config = config;
            KeyAuthApp = new api(_config.AppName, _config.OwnerId, _config.Version, null);
        }

        public async Task<bool> InitAsync()
        {
            // When the DNS probe fails, the client's init is skipped and false is returned; true
            // only means init was awaited, not that it succeeded.
            if (HasInternet())
            {
                await KeyAuthApp.init();
                return true;
            }
            return false;
        }

        public async Task<bool> LoginAsync(string key)
        {
            await KeyAuthApp.license(key, string.Empty);

            // Success is read from the client's response state set by the license call; on failure
            // CurrentLicense and the cache stay unchanged.
            if (KeyAuthApp.response.success)
            {
                CurrentLicense = MapKeyAuthToInfo(key);
                // Save errors are swallowed, so a login still returns true when the cache write
                // fails.
                SaveLicenseToRegistry(CurrentLicense);
                return true;
            }
            
            return false;
        }

        public void Logout()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(_config.RegistryPath, true))
                {
                    if (key != null)
                    {
                        // Passing false makes a missing value a no-op rather than an exception.
                        key.DeleteValue(REGISTRY_KEY_NAME, false);
                    }
                }
                // Reached only if the registry step did not throw; otherwise the exception is
                // swallowed and CurrentLicense is kept.
                CurrentLicense = null;
            }
            catch { }
        }

        public LicenseInfo TryLoadCachedLicense()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(_config.RegistryPath))
                {
                    if (key == null) return null;

                    string encrypted = key.GetValue(REGISTRY_KEY_NAME) as string;
                    if (string.IsNullOrEmpty(encrypted)) return null;

                    string json = LicenseCrypto.Decrypt(encrypted, _config.EncryptionSecret);
                    if (string.IsNullOrEmpty(json)) return null;

                    // Each failed step above returns null, as does any exception, including
                    // malformed JSON; CurrentLicense is set only for a license that passes the
                    // offline check.
                    LicenseInfo license = JsonConvert.DeserializeObject<LicenseInfo>(json);

                    // Check validation offline
                    if (IsLicenseValidOffline(license))
                    {
                        CurrentLicense = license;
                        return license;
                    }
                }
            }
            catch { }

            return null;
        }

        private void SaveLicenseToRegistry(LicenseInfo license)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(_config.RegistryPath))
                {
                    if (key != null)
                    {
                        string json = JsonConvert.SerializeObject(license);
                        string encrypted = LicenseCrypto.Encrypt(json, _config.EncryptionSecret);
                        key.SetValue(REGISTRY_KEY_NAME, encrypted);
                    }
                }
            }
            catch { }
        }

        private LicenseInfo MapKeyAuthToInfo(string key)
        {
            // Expects at least one subscription and reads only the first for type and expiry;
            // IsValid is set true because this runs only after a successful online check.
            return new LicenseInfo
            {
                LicenseKey = key,
                Type = KeyAuthApp.user_data.subscriptions[0].subscription,
                CreatedAt = UnixToDt(KeyAuthApp.user_data.createdate),
                ExpiresAt = UnixToDt(KeyAuthApp.user_data.subscriptions[0].expiry),
                HWID = KeyAuthApp.user_data.hwid,
                IP = KeyAuthApp.user_data.ip,
                IsValid = true
            };
        }

        private bool IsLicenseValidOffline(LicenseInfo lic)
        {
            if (lic == null || !lic.IsValid) return false;
            // Only the stored flag and expiry are checked; HWID and IP are carried but not
            // compared.
            if (lic.ExpiresAt < DateTime.UtcNow) return false; // Expired

            return true;
        }

        public static bool HasInternet()
        {
            try
            {
                // Connectivity is judged by whether a fixed host name resolves through DNS; any
                // exception means offline.
                Dns.GetHostEntry("google.com");
                return true;
            }
            catch
            {
                return false;
            }
        }

        private DateTime UnixToDt(string unixStr)
        {
            // Input is Unix seconds as text; a null or non-numeric value such as "abc" fails
            // parsing and yields the current local time instead.
            if (long.TryParse(unixStr, out long unix))
            {
                DateTime modifiedUnix = new DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Local);
                return modifiedUnix.AddSeconds(unix).ToLocalTime();
            }
            return DateTime.Now;
        }
    }
}
