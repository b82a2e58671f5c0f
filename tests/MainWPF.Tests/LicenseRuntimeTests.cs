using System;
using System.IO;
using System.Text;
using Cryptography;
using Decryption;
using EmbeddedLicensing;
using Internals;
using LicenseRuntime;
using Xunit;

namespace MainWPF.Tests
{
    /// <summary>
    /// Checks the license runtime piece by piece: hardware signatures, keys, checksum, ciphers, the
    /// signature check and type tokens.
    /// </summary>
    public class LicenseRuntimeTests
    {
        // A license in the runtime's form (Int32 length, signature, payload) whose signature is not the vendor's.
        internal static byte[] Forged(string payload, byte[] signature)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // BinaryWriter writes the count as a little-endian Int32, so a 128-byte signature
            // starts with 128, 0, 0, 0. The bytes after the signature are the payload.
            writer.Write(signature.Length);
            writer.Write(signature);
            writer.Write(Encoding.UTF8.GetBytes(payload));
            return stream.ToArray();
        }

        [Fact]
        public void BuildSignatureGivesSixGroupsThatFollowTheChosenParts()
        {
            string none = EmbeddedLicenseProvider.BuildSignature(false, false, false, false, false, false, false);
            string system = EmbeddedLicenseProvider.BuildSignature(true, false, false, false, false, false, false);

            // Six groups of four hex digits joined by five dashes give 6 * 4 + 5 = 29 characters.
            Assert.Equal(29, system.Length);
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$", system);
            // With no part chosen, the first group reads 0000.
            Assert.StartsWith("0000-", none);
            Assert.NotEqual(none, system);
            // The same flags give the same signature each time.
            Assert.Equal(system, EmbeddedLicenseProvider.BuildSignature(true, false, false, false, false, false, false));
        }

        [Fact]
        public void ActivationCodeAndLicenseKeyAreBracedGuids()
        {
            string guid = @"^\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\}$";

            Assert.Matches(guid, EmbeddedLicenseProvider.GenerateActivationCode(true));
            Assert.Matches(guid, EmbeddedLicenseProvider.ComputeLicenseKey());
        }

        [Fact]
        public void LicenseKeyFollowsTheLicensesHardwareIdOnceOneIsStored()
        {
            try
            {
                // Once a key is stored, ComputeLicenseKey follows it instead of this machine. The
                // second key differs only in its first group.
                EmbeddedLicenseProvider.storedKey = "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF";
                string first = EmbeddedLicenseProvider.ComputeLicenseKey();
                Assert.Equal(first, EmbeddedLicenseProvider.ComputeLicenseKey());

                EmbeddedLicenseProvider.storedKey = "0000-BBBB-CCCC-DDDD-EEEE-FFFF";
                Assert.NotEqual(first, EmbeddedLicenseProvider.ComputeLicenseKey());
            }
            finally
            {
                // The key is a shared static, so it is reset for the tests that follow.
                EmbeddedLicenseProvider.storedKey = null;
            }
        }

        [Fact]
        public void CheckSumIsTheCrc32OfItsInput()
        {
            // The expected value is fixed, and changing one character of an input changes it.
            Assert.Equal(1992302915u, EmbeddedLicenseProvider.ComputeCheckSum("device", "bios 1.0", "customer"));
            Assert.NotEqual(1992302915u, EmbeddedLicenseProvider.ComputeCheckSum("device", "bios 1.1", "customer"));
        }

        [Fact]
        public void AesRoundTripsAndRefusesGarbage()
        {
            byte[] data = Encoding.UTF8.GetBytes("license payload");

            Assert.Equal(data, AesCipherHelper.DecryptAes(AesCipherHelper.EncryptAes(data)));
            // Three bytes can't be a ciphertext, so decryption returns null instead of throwing.
            Assert.Null(AesCipherHelper.DecryptAes(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void KeyedCipherUndoesItselfWithTheSameKeyOnly()
        {
            byte[] data = Encoding.UTF8.GetBytes("a text longer than one block of the key stream");

            // The keyed cipher is its own inverse, so applying it to plain text encrypts it. The
            // text is longer than one block, which shows that the key stream goes on past the
            // first block.
            byte[] encrypted = CipherFacade.DecryptWithKey("key", data);

            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, CipherFacade.DecryptWithKey("key", encrypted));
            Assert.NotEqual(data, CipherFacade.DecryptWithKey("other key", encrypted));
        }

        [Fact]
        public void IsLicenseValidRefusesForgedUnsignedTruncatedAndMissingLicenses()
        {
            Assert.False(EmbeddedLicenseProvider.LicenseValidator.IsLicenseValid(null));
            // 128 zero bytes have the signature's length but are no signature. The next case has
            // an empty signature, and the last declares 200 signature bytes but only two follow.
            Assert.False(EmbeddedLicenseProvider.LicenseValidator.IsLicenseValid(Forged("ProductKey=P", new byte[128])));
            Assert.False(EmbeddedLicenseProvider.LicenseValidator.IsLicenseValid(Forged("ProductKey=P", new byte[0])));
            Assert.False(EmbeddedLicenseProvider.LicenseValidator.IsLicenseValid(new byte[] { 200, 0, 0, 0, 1, 2 }));

            // The refusals come from the shipped public key, which did load.
            EmbeddedLicenseProvider.RsaKeyPair keys = (EmbeddedLicenseProvider.RsaKeyPair)EmbeddedLicenseProvider.LicenseValidator.CachedKeys;
            // A 128-byte modulus is a 1024-bit key. With no private exponent, the program can
            // verify licenses but never sign them.
            Assert.Equal(128, keys.Modulus.Value.Length);
            Assert.Null(keys.PrivateExponent);
        }

        [Fact]
        public void VerifyAssemblyAttributesStartsThePollTimer()
        {
            // It is cleared first, so only this call can have created the timer.
            LicenseHandler.PollTimer = null;

            LicenseHandler.VerifyAssemblyAttributes();

            Assert.NotNull(LicenseHandler.PollTimer);
        }

        [Fact]
        public void TypeTokensGiveTypesThatLoadUnderMono()
        {
            // Each token is 0x02 (the TypeDef table) plus a row number in the assembly of
            // LicenseHandler. Adding or reordering types there changes which type a token names.
            int[] tokens = { 0x0200000E, 0x0200000F, 0x02000015, 0x02000037, 0x0200003E };
            string[] expected = { "Pipeline.DataIds", "Pipeline.CommandPipeline", "PDF.PDFManager", "Loura.Core.WPF.Controllers.HearingLossIndexController", "Database.DatabaseManager" };

            for (int index = 0; index < tokens.Length; index++)
            {
                Type type = Type.GetTypeFromHandle(MetadataResolver.GetTypeHandleFromToken(tokens[index]));
                Assert.Equal(expected[index], type.FullName);
                Assert.Equal(typeof(LicenseHandler).Assembly, type.Assembly);
            }
        }
    }
}
