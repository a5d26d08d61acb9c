using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Licensing;
using Licensing.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace GradingDesign.Tests
{
    public class LicensingTests : IDisposable
    {
        private const string RegistryPath = @"SOFTWARE\GradingDesign.Tests";
        private const string Secret = "test-secret";
        private readonly LicenseConfig _config = new LicenseConfig { AppName = "GradingDesign", OwnerId = "tests", Version = "1.0", RegistryPath = RegistryPath, EncryptionSecret = Secret };

        public LicensingTests()
        {
            // Passing false means a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
            GradingCommands.LicenseSettings.RegistryPath = RegistryPath;
            GradingCommands.LicenseSettings.EncryptionSecret = Secret;
            Application.DocumentManager.MdiActiveDocument = new Document(new Database());
        }

        public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);

        private static void Cache(string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue("LicenseData", value);
        }

        private static object Cached()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) return key?.GetValue("LicenseData");
        }

        /// <summary>
        /// Builds a valid Pro licence as JSON, encrypted with the given secret. Only the expiry and
        /// the secret change between tests.
        /// </summary>
        private static string Licence(DateTime expiresAt, string secret) =>
            LicenseCrypto.Encrypt(JsonConvert.SerializeObject(new LicenseInfo { IsValid = true, Type = "Pro", ExpiresAt = expiresAt }), secret);

        [Fact]
        public void GradingCommand_WithoutLicence_StopsAtTheGate()
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The lines after the key would only be read by prompts beyond the licence gate.
            Console.SetIn(new StringReader("ANY-KEY\n0\nTerreno\n"));

            new GradingCommands().Grading();

            // The echoed key shows the command did read the key from the console before refusing
            // it.
            Assert.Contains("Chave de licença: ANY-KEY", output.ToString());
            Assert.Contains("[ERRO]", output.ToString());
            Assert.DoesNotContain("Selecione a linha base", output.ToString());
            // A refused key must leave the registry value unwritten.
            Assert.Null(Cached());
        }

        [Fact]
        public async Task LoginAsync_RefusedKey_CachesNothing()
        {
            LicenseManager manager = new LicenseManager(_config);
            Assert.False(await manager.LoginAsync("ANY-KEY"));
            Assert.Null(manager.CurrentLicense);
            Assert.Null(Cached());
        }

        [Fact]
        public void TryLoadCachedLicense_NoneExpiredOrUndecryptable_IsNull()
        {
            LicenseManager manager = new LicenseManager(_config);
            Assert.Null(manager.TryLoadCachedLicense());
            // An expired licence that decrypts correctly still loads as null.
            Cache(Licence(DateTime.UtcNow.AddDays(-1), Secret));
            Assert.Null(manager.TryLoadCachedLicense());
            // A licence that is not expired but was encrypted with another secret also gives null.
            Cache(Licence(DateTime.UtcNow.AddDays(30), "another-secret"));
            Assert.Null(manager.TryLoadCachedLicense());
        }

        [Fact]
        public void LogoutCommand_RemovesTheCachedLicence()
        {
            // Logout removes the cached value even when that licence has already expired.
            Cache(Licence(DateTime.UtcNow.AddDays(-1), Secret));
            new GradingCommands().Logout();
            Assert.Null(Cached());
        }

        [Fact]
        public void LicenseCrypto_RoundTripsOnlyWithTheSameSecret()
        {
            string cipher = LicenseCrypto.Encrypt("{\"Type\":\"Pro\"}", Secret);
            Assert.Equal("{\"Type\":\"Pro\"}", LicenseCrypto.Decrypt(cipher, Secret));
            // Decrypt returns null instead of throwing, both for a wrong secret and for text that
            // is not a cipher.
            Assert.Null(LicenseCrypto.Decrypt(cipher, "another-secret"));
            Assert.Null(LicenseCrypto.Decrypt("not a cipher", Secret));
        }
    }
}
