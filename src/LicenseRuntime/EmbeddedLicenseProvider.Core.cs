using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Assemblies;
using Cryptography;
using LicenseCore;
using LicenseRuntime;
using Messaging;

namespace EmbeddedLicensing
{
    internal partial class EmbeddedLicenseProvider
    {
        // The license bytes last loaded.
        internal static object p6rIhx7uVB;

        private static readonly Encoding strictUtf8 = new UTF8Encoding(false, true);

        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            lock (syncRoot)
            {
                return AGpx2jtGbI(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
            }
        }

        /// <summary>
        /// The license runtime's core: loads and checks a license (from bytes, a path or the default
        /// license file), or only validates bytes, extracts their payload, deactivates the license or
        /// checks a signed code. Returns the license when it is valid, else null.
        /// </summary>
        internal License AGpx2jtGbI(LicenseContext context, Type type, object instance, bool allowExceptions, bool explicitSource, bool deactivate, bool checkCode, string text, string path, byte[] bytes, bool unused, bool validateOnly, bool extract)
        {
            if (validateOnly || extract)
            {
                if (!LicenseValidator.IsLicenseValid(bytes))
                {
                    return null;
                }
                if (extract)
                {
                    AesCipherHelper.cipherBuffer = ReadPayload(bytes);
                }
                return new LicenseValidator("");
            }
            if (deactivate)
            {
                return Deactivate(text);
            }
            if (checkCode)
            {
                return CheckCode(text);
            }
            return LoadLicense(explicitSource, path, bytes);
        }

        private static License LoadLicense(bool explicitSource, string path, byte[] bytes)
        {
            LicenseHandler.IsLicenseChecked = true;
            LicenseManager2 license = LicenseHandler.GetLicense();
            license.SetSession(bytes != null ? AssemblyLocation.ExternalAssembly : AssemblyLocation.HDD);
            if (bytes == null)
            {
                string file = explicitSource ? path : DefaultLicenseFile();
                if (File.Exists(file))
                {
                    bytes = File.ReadAllBytes(file);
                }
            }
            p6rIhx7uVB = bytes;
            if (!LicenseValidator.IsLicenseValid(bytes))
            {
                SetStatus(license, LicenseStatus.LicenseStatus.Invalid);
                return null;
            }
            try
            {
                ApplyValues(license, ParsePayload(ReadPayload(bytes)));
            }
            catch (FormatException)
            {
                SetStatus(license, LicenseStatus.LicenseStatus.Invalid);
                return null;
            }
            storedKey = license.HardwareID;
            try
            {
                cachedKey = BuildSignature(true, true, true, true, true, true, false);
            }
            catch
            {
                cachedKey = "";
            }
            LicenseStatus.LicenseStatus status = LicenseStatus.LicenseStatus.Licensed;
            if (license.IsRevoked())
            {
                status = LicenseStatus.LicenseStatus.Revoked;
            }
            else if (license.IsBlocked())
            {
                status = LicenseStatus.LicenseStatus.Blocked;
            }
            else if (license.ExpirationDate != DateTime.MinValue && license.ExpirationDate < DateTime.Now)
            {
                license.SetExpired(true);
                status = LicenseStatus.LicenseStatus.Expired;
            }
            SetStatus(license, status);
            checkLicString(cachedKey, true, true, true, true, true, true);
            if (license.ResolveStatus() != LicenseStatus.LicenseStatus.Licensed)
            {
                return null;
            }
            if (license.Runtime > 0)
            {
                lock (TimerGuard.auygREIT1X)
                {
                    TimerGuard.DisposeSharedTimer();
                    TimerGuard.timerDisposed = false;
                    TimerGuard.b4TICXI0Ht = true;
                    TimerGuard.idsgN3mGfa = new Timer(TimerGuard.HandleTimerElapsed, null, license.Runtime * 60000, Timeout.Infinite);
                }
            }
            if (license.FloatingLicense)
            {
                StartFloatingSession(license);
            }
            return new LicenseValidator(license.GetProductKey());
        }

        // The status of the license, and of the session it came from.
        private static void SetStatus(LicenseManager2 license, LicenseStatus.LicenseStatus status)
        {
            license.SetPendingStatus(status);
            if (license.GetSession() == AssemblyLocation.HDD)
            {
                license.SetFallbackStatus(status);
            }
            if (license.GetSession() == AssemblyLocation.ExternalAssembly)
            {
                license.SetActiveStatus(status);
            }
        }

        // The license data after its signature block.
        private static byte[] ReadPayload(byte[] bytes)
        {
            int signatureLength = BitConverter.ToInt32(bytes, 0);
            byte[] payload = new byte[bytes.Length - 4 - signatureLength];
            Array.Copy(bytes, 4 + signatureLength, payload, 0, payload.Length);
            return payload;
        }

        // UTF-8 lines of Name=Value.
        private static SortedList ParsePayload(byte[] payload)
        {
            SortedList values = new SortedList();
            foreach (string line in Encoding.UTF8.GetString(payload).Split('\n'))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return values;
        }

        private static void ApplyValues(LicenseManager2 license, SortedList values)
        {
            SortedList attributes = new SortedList();
            foreach (DictionaryEntry entry in values)
            {
                string value = (string)entry.Value;
                switch ((string)entry.Key)
                {
                    case "HardwareID":
                        license.HardwareID = value;
                        break;
                    case "ExpirationDate":
                        license.ExpirationDate = DateTime.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "Runtime":
                        license.Runtime = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "FloatingLicense":
                        license.FloatingLicense = bool.Parse(value);
                        break;
                    case "LicenseServer":
                        license.LicenseServer = value;
                        break;
                    case "ProductKey":
                        license.SetProductKey(value);
                        break;
                    case "Blocked":
                        license.SetBlocked(bool.Parse(value));
                        break;
                    case "Revoked":
                        license.SetRevoked(bool.Parse(value));
                        break;
                    default:
                        attributes[entry.Key] = value;
                        break;
                }
            }
            license.SetAttributes(attributes);
        }

        // A floating license is confirmed by its license server: over WCF for an http address, else by heartbeat.
        private static void StartFloatingSession(LicenseManager2 license)
        {
            ConnectionSettings settings = new ConnectionSettings { TimeoutSeconds = 60, RetryIntervalSeconds = 10 };
            LicenseValidator validator = new LicenseValidator(license.GetProductKey());
            validator.tDqe5F5tpM = true;
            validator.NNsgdDEAbZ = CryptoProvider.StringTable.GetString(35962);
            validator.b0weHUIUB4 = true;
            byte[] sessionKey = CryptoProvider.StringTable.ComputeHash(p6rIhx7uVB);
            ulong clientId = BitConverter.ToUInt64(sessionKey, 0);
            int pollIntervalMs = settings.RetryIntervalSeconds * 1000;
            string server = license.LicenseServer ?? "";
            if (server.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                BasicHttpBinding binding = new BasicHttpBinding();
                ChannelFactory<IPayloadTransformService> factory = new ChannelFactory<IPayloadTransformService>(binding, new EndpointAddress(server));
                ChannelSession session = new ChannelSession(clientId, sessionKey, Guid.NewGuid(), settings.TimeoutSeconds, license.GetProductKey(), pollIntervalMs, validator, factory.CreateChannel(), factory);
                session.Binding = binding;
                session.EndpointUrl = server;
                session.PollTimer = new Timer(session.SendMessage, null, 0, pollIntervalMs);
                ChannelSession.AddSession(session.SessionId, session);
            }
            else
            {
                ValidationSession session = new ValidationSession(clientId, sessionKey, Guid.NewGuid(), settings.TimeoutSeconds, server, pollIntervalMs, validator);
                session.HeartbeatTimer = new Timer(session.OnHeartbeatTimer, null, pollIntervalMs, pollIntervalMs);
                ValidationSession.ActiveSession = session;
            }
        }

        // The license is marked deactivated; its deactivation code, from the license and the hardware ID when given.
        private static License Deactivate(string hardwareId)
        {
            LicenseHandler.GetLicense().SetEnabled(false);
            byte[] licenseBytes = (byte[])p6rIhx7uVB ?? new byte[0];
            byte[] idBytes = Encoding.Unicode.GetBytes(hardwareId ?? "");
            byte[] data = new byte[licenseBytes.Length + idBytes.Length];
            licenseBytes.CopyTo(data, 0);
            idBytes.CopyTo(data, licenseBytes.Length);
            ReflectiveMessenger.cachedValue = new Guid(CryptoProvider.StringTable.ComputeHash(data)).ToString("B").ToUpperInvariant();
            return null;
        }

        // A signed code (base64, in the form of a license) is valid when it verifies and names this license's hash.
        private static License CheckCode(string code)
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(code);
            }
            catch (Exception)
            {
                return null;
            }
            if (p6rIhx7uVB == null || !LicenseValidator.IsLicenseValid(bytes))
            {
                return null;
            }
            string license = (string)ParsePayload(ReadPayload(bytes))["License"];
            if (license != Convert.ToBase64String(CryptoProvider.StringTable.ComputeHash(p6rIhx7uVB)))
            {
                return null;
            }
            LicenseHandler.GetLicense().SetEnabled(true);
            return new LicenseValidator(code);
        }

        // License files: the default name, the program's folder, the user's local application data folder, the key file.
        internal static string DfmxOPgmS7(string name)
        {
            return Path.GetFileName(name);
        }

        internal static string dJJxUbM7Bh(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        internal static string hRNxJ6yXs9(string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CryptoProvider.StringTable.GetString(27592), fileName);
        }

        internal static string KEpx8PGj1V(string fileName)
        {
            return Path.ChangeExtension(dJJxUbM7Bh(fileName), ".key");
        }

        internal static void LVsZS63Ibt(string path, object data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, (byte[])data);
        }

        // The license data that a license key (base64) holds.
        internal static object fy4ZkYO5pa(object key)
        {
            return Convert.FromBase64String((string)key);
        }

        private static string DefaultLicenseFile()
        {
            string fileName = DfmxOPgmS7(CryptoProvider.StringTable.GetString(26174));
            string primary = dJJxUbM7Bh(fileName);
            return File.Exists(primary) ? primary : hRNxJ6yXs9(fileName);
        }

        // License text: kept per machine in a file named by LastActivationCode, encrypted with KeyedCipher.
        internal class TextHolder
        {
            internal string Text = "";
        }

        private static string TextFile()
        {
            return hRNxJ6yXs9((string)LastActivationCode);
        }

        internal static void Initialize(ref TextHolder holder, object unused, bool create)
        {
            if (create)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TextFile()));
            }
        }

        internal static void Load(ref TextHolder holder, Type owner, object unused)
        {
            if (File.Exists(TextFile()))
            {
                holder = new TextHolder();
                try
                {
                    holder.Text = strictUtf8.GetString(new KeyedCipher((string)LastActivationCode).KKMgFalkHa(File.ReadAllBytes(TextFile())));
                }
                catch (DecoderFallbackException)
                {
                    holder.Text = null;
                }
            }
        }

        // Drops a text that could not be read back, so that the caller starts a new one.
        internal static void Reset(ref TextHolder holder, object unused, bool deleteFile)
        {
            if (holder != null && holder.Text == null)
            {
                holder = null;
                if (deleteFile)
                {
                    File.Delete(TextFile());
                }
            }
        }

        internal static void Save(ref TextHolder holder, Type owner, bool create, object unused)
        {
            if (create)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TextFile()));
            }
            File.WriteAllBytes(TextFile(), new KeyedCipher((string)LastActivationCode).KKMgFalkHa(Encoding.UTF8.GetBytes(holder.Text)));
        }
    }
}
