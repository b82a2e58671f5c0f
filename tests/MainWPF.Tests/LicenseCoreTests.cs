using System;
using System.IO;
using System.Security.Cryptography;
using Assemblies;
using Cryptography;
using EmbeddedLicensing;
using LicenseAccess;
using LicenseCore;
using LicenseRuntime;
using Xunit;
using Status = LicenseStatus.LicenseStatus;

namespace MainWPF.Tests
{
    public class LicenseCoreTests : IDisposable
    {
        private static readonly string LicenseFile = EmbeddedLicenseProvider.dJJxUbM7Bh("PD-Luna.license");
        private static readonly string KeyFile = EmbeddedLicenseProvider.KEpx8PGj1V("PD-Luna.license");

        private readonly LicenseManager2 license = LicenseHandler.GetLicense();

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with no license files
        /// and all three statuses at NotChecked.
        /// </summary>
        public LicenseCoreTests()
        {
            // File.Delete does not throw for a missing file, so cleaning up first works on a fresh
            // run.
            Dispose();
            license.SetPendingStatus(Status.NotChecked);
            license.SetActiveStatus(Status.NotChecked);
            license.SetFallbackStatus(Status.NotChecked);
        }

        public void Dispose()
        {
            File.Delete(LicenseFile);
            File.Delete(KeyFile);
        }

        [Fact]
        public void GetLicenseWithoutLicenseFileLoadsOnceAndIsNotLicensed()
        {
            LicenseHandler.IsLicenseChecked = false;

            Assert.Equal(Status.Invalid, LicenseAccessor.GetStatus());
            Assert.True(LicenseHandler.IsLicenseChecked);
            Assert.Equal(AssemblyLocation.HDD, license.GetSession());

            // GetLicense must not reload here, so GetLicenseBytes returns the bytes just assigned.
            EmbeddedLicenseProvider.p6rIhx7uVB = new byte[] { 1 };
            LicenseHandler.GetLicense();
            Assert.Equal(new byte[] { 1 }, LicenseHandler.GetLicenseBytes());
        }

        [Fact]
        public void LicenseFromMissingPathOrForgedFileIsInvalid()
        {
            LicenseHandler.LoadLicenseFile(Path.Combine(Path.GetTempPath(), "missing-PD-Luna.license"));
            Assert.Equal(Status.Invalid, LicenseAccessor.GetStatus());
            Assert.Equal(Status.Invalid, license.GetFallbackStatus());
            Assert.Equal(AssemblyLocation.HDD, license.GetSession());

            // A file with a made-up signature is read and kept, but it still gives Invalid and no
            // product key.
            byte[] forged = LicenseRuntimeTests.Forged("ProductKey=P\nExpirationDate=2099-01-01", new byte[128]);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, forged);
            LicenseHandler.LoadLicenseFile(path);
            File.Delete(path);
            Assert.Equal(Status.Invalid, LicenseAccessor.GetStatus());
            Assert.Equal(Status.Invalid, license.GetActiveStatus());
            Assert.Equal(AssemblyLocation.ExternalAssembly, license.GetSession());
            Assert.Equal(forged, LicenseHandler.GetLicenseBytes());
            Assert.Null(license.GetProductKey());
        }

        [Fact]
        public void SaveLicenseKeyWritesTheLicenseAndKeyFilesBesideTheProgram()
        {
            byte[] data = LicenseRuntimeTests.Forged("ProductKey=P", new byte[128]);
            string key = Convert.ToBase64String(data);

            LicenseHandler.SaveLicenseKey(key);

            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PD-Luna.license"), LicenseFile);
            Assert.Equal(data, File.ReadAllBytes(LicenseFile));
            // The key file holds two lines: the Base64 key, then the Base64 MD5 of the decoded
            // bytes.
            Assert.Equal(new[] { key, Convert.ToBase64String(MD5.Create().ComputeHash(data)) }, File.ReadAllLines(KeyFile));
        }

        [Fact]
        public void ForgedPayloadIsNeitherValidNorExtracted()
        {
            byte[] forged = LicenseRuntimeTests.Forged("ProductKey=P", new byte[128]);

            Assert.False(AesCipherHelper.IsValidPayload(forged));
            Assert.Empty(AesCipherHelper.ReadCipherBuffer(forged));
            // Checking a payload alone must not change the status set by the constructor.
            Assert.Equal(Status.NotChecked, LicenseAccessor.GetStatus());
        }
    }
}
