using System;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Cryptography;
using LicenseCore;
using LicenseRuntime;

namespace EmbeddedLicensing
{
    internal partial class EmbeddedLicenseProvider : LicenseProvider
    {
        internal static readonly object syncRoot = new object();

        // Key and IV of the runtime's own AES transform, derived from string 26174.
        internal static readonly byte[] aesKey = SHA256.Create().ComputeHash(AesCipherHelper.GetUnicodeSecretBytes());

        internal static readonly byte[] aesIv = AesCipherHelper.GetHashedSecret();

        // This machine's hardware ID when the license was loaded, and the one the license names.
        internal static object cachedKey;

        internal static object storedKey;

        internal static object KeyPrefix = "";

        internal static object ComputedKey = "";

        internal static object LastActivationCode = "";

        // Close the program after a grace period (ms) when ending the process at once fails.
        internal static bool RSZIWUij5m = true;

        internal static int uLmIloAJm5 = 10000;

        // Where no desktop can show the message (no display), it goes to standard error, and the
        // caller goes on to end the program all the same.
        internal static void ShowMessage(string message)
        {
            try
            {
                System.Windows.Forms.MessageBox.Show(message, CryptoProvider.StringTable.GetString(27592));
            }
            catch (Exception)
            {
                Console.Error.WriteLine(message);
            }
        }

        internal static bool l9txiDrJDo(byte[] first, byte[] second, int firstOffset, int secondOffset, int count)
        {
            if (first.Length < firstOffset + count || second.Length < secondOffset + count)
            {
                return false;
            }
            for (int index = 0; index < count; index++)
            {
                if (first[firstOffset + index] != second[secondOffset + index])
                {
                    return false;
                }
            }
            return true;
        }

        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        internal static extern bool BK8x5qMLCQ(IntPtr windowHandle, bool enable);

        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess")]
        internal static extern bool IwqxqIAkAl(IntPtr processHandle, uint exitCode);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        internal static extern IntPtr ejSxAdsH7d();

        private class vImJVPKVuLvJ1yJfli
        {
            internal static Timer Tlr7WbrWVR;

            internal void CBN7C2y2TX(object state)
            {
                Environment.Exit(1);
            }
        }

        // The parts of this machine that a hardware ID is built from.
        internal static string GetLeadingHardwareId()
        {
            return RuntimeInformation.ProcessArchitecture + ":" + Environment.ProcessorCount;
        }

        internal static string GetPrimaryHardwareId()
        {
            string lowest = null;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                string address = adapter.GetPhysicalAddress().ToString();
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && address.Length > 0
                    && (lowest == null || string.CompareOrdinal(address, lowest) < 0))
                {
                    lowest = address;
                }
            }
            if (lowest == null)
            {
                throw new InvalidOperationException("This machine has no network adapter address.");
            }
            return lowest;
        }

        internal static string GetSecondaryHardwareId()
        {
            return Environment.MachineName;
        }

        internal static string GetTertiaryHardwareId()
        {
            return Environment.OSVersion.VersionString;
        }

        internal static string GetAdditionalHardwareId()
        {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
            return drive.Name + drive.DriveFormat + drive.TotalSize;
        }

        internal static string GetExtendedHardwareId()
        {
            return Environment.UserDomainName;
        }

        internal static string GetTrailingHardwareId()
        {
            return Environment.Version.ToString();
        }

        internal static void checkLicString(object key, bool includeTertiaryId, bool includeAdditionalId, bool includePrimaryId, bool includeExtendedId, bool includeLeadingId, bool includeTrailingId)
        {
            LicenseManager2 license = LicenseHandler.GetLicense();
            if (!string.IsNullOrEmpty(license.HardwareID) && license.HardwareID != (string)key)
            {
                SetStatus(license, LicenseStatus.LicenseStatus.HardwareMismatch);
            }
        }

        // CRC-32 over the three strings.
        internal static uint computeCheckSumCore(object customerId, object deviceName, object biosVer)
        {
            byte[] data = Encoding.UTF8.GetBytes(customerId + "|" + deviceName + "|" + biosVer);
            uint crc = 0xFFFFFFFF;
            foreach (byte value in data)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }

        internal static bool VerifySignature(object keys, byte[] data, byte[] signature)
        {
            RsaKeyPair keyPair = (RsaKeyPair)keys;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(keyPair.KeySize))
            {
                RSAParameters parameters = new RSAParameters();
                parameters.Modulus = keyPair.Modulus.Value;
                parameters.Exponent = keyPair.PublicExponent.Value;
                rsa.ImportParameters(parameters);
                return rsa.VerifyData(data, new SHA1CryptoServiceProvider(), signature);
            }
        }

        // The run-time limit is over: status Expired, the message, and the program closes.
        internal static void tEExKPsaYL(bool close)
        {
            LicenseManager2 license = LicenseHandler.GetLicense();
            license.SetExpired(true);
            license.statusOverride = true;
            license.status = LicenseStatus.LicenseStatus.Expired;
            LicenseValidator validator = new LicenseValidator(license.GetProductKey());
            validator.tDqe5F5tpM = true;
            validator.NNsgdDEAbZ = CryptoProvider.StringTable.GetString(35830);
            validator.b0weHUIUB4 = close;
            ValidationSession.ProcessMessage(validator);
        }

        private partial class TimerGuard
        {
            internal static bool timerDisposed;

            internal static object auygREIT1X;

            // Armed: the license carries a run-time limit.
            internal static bool b4TICXI0Ht;

            internal static object idsgN3mGfa;
        }

        internal class RsaKeyPair
        {
            public RsaKeyPair(int keySize)
            {
                KeySize = keySize;
            }

            internal int KeySize { get; private set; }

            internal BigNumber Modulus { get; set; }

            internal BigNumber PublicExponent { get; set; }

            internal BigNumber PrivateExponent { get; set; }

            internal BigNumber PrimeP { get; set; }

            internal BigNumber PrimeQ { get; set; }

            internal BigNumber ExponentP { get; set; }

            internal BigNumber ExponentQ { get; set; }

            internal BigNumber Coefficient { get; set; }
        }

        internal class BigNumber
        {
            public BigNumber(byte[] value)
            {
                Value = value;
            }

            // Big-endian, as RSAParameters takes it.
            internal byte[] Value { get; private set; }
        }

        internal class KeyedCipher
        {
            private readonly byte[] key;

            public KeyedCipher(string key)
            {
                this.key = Encoding.Unicode.GetBytes(key);
            }

            // XOR with a key stream of MD5(key, block number): the same call encrypts and decrypts.
            internal byte[] KKMgFalkHa(byte[] data)
            {
                byte[] result = new byte[data.Length];
                byte[] block = new byte[key.Length + 4];
                Array.Copy(key, block, key.Length);
                byte[] stream = null;
                for (int index = 0; index < data.Length; index++)
                {
                    if (index % 16 == 0)
                    {
                        Array.Copy(BitConverter.GetBytes(index / 16), 0, block, key.Length, 4);
                        stream = CryptoProvider.StringTable.ComputeHash(block);
                    }
                    result[index] = (byte)(data[index] ^ stream[index % 16]);
                }
                return result;
            }
        }

        internal partial class LicenseValidator : License
        {
            private readonly string licenseKey;

            internal static object CachedKeys;

            // Show the message, the message, and close the program when the license fails.
            internal bool tDqe5F5tpM;

            internal object NNsgdDEAbZ;

            internal bool b0weHUIUB4;

            internal LicenseValidator(string licenseKey)
            {
                this.licenseKey = licenseKey;
            }

            public override string LicenseKey
            {
                get { return licenseKey; }
            }

            public override void Dispose()
            {
            }

            // An Int32 length, then that many bytes.
            internal static byte[] ReadBlock(ref int position, byte[] buffer)
            {
                int length = BitConverter.ToInt32(buffer, position);
                byte[] block = new byte[length];
                Array.Copy(buffer, position + 4, block, 0, length);
                position += 4 + length;
                return block;
            }
        }
    }
}
