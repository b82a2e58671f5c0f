/*
 * Loads a license once under a shared lock, saves license data and keys to the license context and
 * to files, and runs marked static methods found by reflection. GetLicense, LoadLicenseFile and
 * StoreLicenseBytes each call the provider's loader while holding
 * EmbeddedLicenseProvider.syncRoot, then call VerifyAssemblyAttributes. That method runs its
 * reflection scan until AttributesVerified is set. It then either calls a registered poll callback
 * right away or starts a two-second timer that calls it once it appears. Refresh and validation
 * work the same way, and all timer fields are read and written under the same lock.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using EmbeddedLicensing;
using Internals;
using LicenseCore;

namespace LicenseRuntime
{
    /// <summary>
    /// Holds only static state, so instances carry nothing.
    /// </summary>
    internal class LicenseHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicenseHandler()
        {
        }

        /// <summary>
        /// Runs before any static member is used, so license is already set when GetLicense first
        /// reads it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static LicenseHandler()
        {
            license = new LicenseManager2();
            AttributesVerified = false;
            IsLicenseChecked = false;
            SkipLicenseLoad = false;
            PollTimer = null;
            RefreshTimer = null;
            ValidationTimer = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LicenseManager2 GetLicense()
        {
            object obj = null;
            bool flag = false;
            LicenseManager2 result;
            try
            {
                // Enter sets flag only once the lock is taken, so the finally block releases only
                // a lock that was really acquired.
                Monitor.Enter(obj = EmbeddedLicenseProvider.syncRoot, ref flag);
                // When either flag is set, the loader is skipped and the cached license object is
                // returned as is.
                if (!IsLicenseChecked && !SkipLicenseLoad)
                {
                    // Passes empty strings for both text arguments and null for the byte argument,
                    // unlike LoadLicenseFile and StoreLicenseBytes, which supply a path or raw
                    // bytes and pass true for the fifth argument.
                    new EmbeddedLicenseProvider().AGpx2jtGbI(LicenseManager.CurrentContext, Type.GetTypeFromHandle(MetadataResolver.GetTypeHandleFromToken(33554487)), null, true, false, false, false, "", "", null, false, false, false);
                    VerifyAssemblyAttributes();
                }
                // Returns the object created in the static constructor, not a value produced by
                // the loader call.
                result = (LicenseManager2)license;
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(obj);
                }
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveLicenseKey(object licenseKey)
        {
            // Derives license data from the key with a provider helper, then saves both, so a key
            // file is written as well.
            WriteLicenseFile(EmbeddedLicenseProvider.fy4ZkYO5pa(licenseKey), licenseKey);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveLicenseData(object licenseData)
        {
            // A null key makes WriteLicenseFile skip the key file and write only the data.
            WriteLicenseFile(licenseData, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteLicenseFile(object licenseData, object licenseKey)
        {
            // Nothing is written at all unless this string-table flag is set.
            if (!CryptoProvider.StringTable.IsFlagSet(116))
            {
                return;
            }
            string inputstring;
            try
            {
                // The saved context key is the data as Base64, so licenseData must be a byte[].
                // Any failure here, including a bad cast, is swallowed so that the file writes
                // below still run.
                LicenseContext currentContext = LicenseManager.CurrentContext;
                if (currentContext != null)
                {
                    currentContext.SetSavedLicenseKey(Type.GetTypeFromHandle(MetadataResolver.GetTypeHandleFromToken(33554446)), Convert.ToBase64String((byte[])licenseData));
                }
            }
            catch
            {
            }
            // This derived string is the shared input from which the primary, key and fallback
            // file paths are all built.
            inputstring = EmbeddedLicenseProvider.DfmxOPgmS7(CryptoProvider.StringTable.GetString(26174));
            try
            {
                // Writes the data to the primary path first; a failure jumps to the fallback
                // write.
                string primaryPath = EmbeddedLicenseProvider.dJJxUbM7Bh(inputstring);
                EmbeddedLicenseProvider.LVsZS63Ibt(primaryPath, licenseData);
                if (licenseKey != null)
                {
                    // The key file holds two lines: the key, then the Base64 hash of the data.
                    // This lets the key be checked against the stored data.
                    string keyFilePath = EmbeddedLicenseProvider.KEpx8PGj1V(inputstring);
                    File.WriteAllLines(keyFilePath, new string[]
                    {
                        (string)licenseKey,
                        Convert.ToBase64String(CryptoProvider.StringTable.ComputeHash(licenseData))
                    });
                }
            }
            catch (Exception)
            {
                // If the primary write or the key write fails, only the data is rewritten, to a
                // fallback path. A failure there is ignored, so the method never throws after the
                // flag check.
                try
                {
                    string fallbackPath = EmbeddedLicenseProvider.hRNxJ6yXs9(inputstring);
                    EmbeddedLicenseProvider.LVsZS63Ibt(fallbackPath, licenseData);
                }
                catch
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] GetLicenseBytes()
        {
            // The cast throws if the provider's field holds something other than a byte array; a
            // null value passes through as null.
            return (byte[])EmbeddedLicenseProvider.p6rIhx7uVB;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLicenseFile(object path)
        {
            // An existing file is read whole and handed to StoreLicenseBytes, which takes the lock
            // itself, so this branch needs no lock.
            if (File.Exists((string)path))
            {
                StoreLicenseBytes(File.ReadAllBytes((string)path));
                return;
            }
            object thisLock = null;
            bool flag = false;
            try
            {
                Monitor.Enter(thisLock = EmbeddedLicenseProvider.syncRoot, ref flag);
                // If no file exists, the string is passed to the loader as its path argument with
                // no bytes. The loader's own handling then decides the outcome.
                new EmbeddedLicenseProvider().AGpx2jtGbI(LicenseManager.CurrentContext, Type.GetTypeFromHandle(MetadataResolver.GetTypeHandleFromToken(33554494)), null, true, true, false, false, "", (string)path, null, false, false, false);
                VerifyAssemblyAttributes();
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(thisLock);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StoreLicenseBytes(object licenseBytes)
        {
            object thisLock = null;
            bool flag = false;
            try
            {
                Monitor.Enter(thisLock = EmbeddedLicenseProvider.syncRoot, ref flag);
                // The same loader call as LoadLicenseFile, but with the raw bytes supplied instead
                // of a path.
                new EmbeddedLicenseProvider().AGpx2jtGbI(LicenseManager.CurrentContext, Type.GetTypeFromHandle(MetadataResolver.GetTypeHandleFromToken(33554494)), null, true, true, false, false, "", "", (byte[])licenseBytes, false, false, false);
                VerifyAssemblyAttributes();
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(thisLock);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void VerifyAssemblyAttributes()
        {
            // When this string-table flag is set, both the scan and the poll timer setup are
            // skipped.
            if (CryptoProvider.StringTable.IsFlagSet(112))
            {
                return;
            }
            if (!AttributesVerified)
            {
                // The flag is set before the scan. A callback or invoked method that re-enters
                // this method therefore skips the scan, and a scan that throws is not retried.
                AttributesVerified = true;
                if (attributesVerifyingCallback != null)
                {
                    ((LicenseCallback)attributesVerifyingCallback).Invoke();
                }
                // Matching compares an attribute's full type name with this string, then checks
                // that its Feature equals the second string.
                string obfuscationKey = CryptoProvider.StringTable.GetString(35708);
                string obfuscationFeature = CryptoProvider.StringTable.GetString(35788);
                try
                {
                    // Scans every type in the assembly of the type resolved from the metadata
                    // token. It looks only at attributes declared directly on each type, since
                    // inherit is false.
                    foreach (Type type in Type.GetTypeFromHandle(MetadataResolver.GetTypeHandleFromToken(33554453)).Assembly.GetTypes())
                    {
                        object[] customAttributes = type.GetCustomAttributes(false);
                        bool flag = false;
                        for (int i = 0; i < customAttributes.Length; i++)
                        {
                            if (customAttributes[i].GetType().FullName == obfuscationKey)
                            {
                                ObfuscationAttribute obfuscationAttribute = (ObfuscationAttribute)customAttributes[i];
                                if (obfuscationAttribute.Feature == obfuscationFeature)
                                {
                                    flag = true;
                                    break;
                                }
                            }
                        }
                        if (flag)
                        {
                            // GetMethods returns only public methods. Invoke with a null target
                            // and no arguments works only for static parameterless methods. Any
                            // exception ends the whole scan through the outer catch.
                            foreach (MethodInfo methodInfo in type.GetMethods())
                            {
                                object[] customAttributes2 = methodInfo.GetCustomAttributes(false);
                                for (int j = 0; j < customAttributes2.Length; j++)
                                {
                                    if (customAttributes2[j].GetType().FullName == obfuscationKey)
                                    {
                                        ObfuscationAttribute obfuscationAttribute2 = (ObfuscationAttribute)customAttributes2[j];
                                        if (obfuscationAttribute2.Feature == obfuscationFeature)
                                        {
                                            methodInfo.Invoke(null, new object[0]);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            // This part runs on every call, even after the attributes were verified earlier.
            object thisLock = null;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(thisLock = EmbeddedLicenseProvider.syncRoot, ref lockTaken);
                // With a callback registered, any pending timer is disabled and the callback runs
                // now, under the lock. Without one, a timer is created only if none exists, so
                // repeated calls never stack timers.
                if (pollCallback != null)
                {
                    if (PollTimer != null)
                    {
                        ((Timer)PollTimer).Change(-1, -1);
                        PollTimer = null;
                    }
                    ((LicenseCallback)pollCallback).Invoke();
                }
                else if (PollTimer == null)
                {
                    // First tick after 2000 ms, then every 2000 ms, until OnPollTimer finds a
                    // callback.
                    PollTimer = new Timer(new TimerCallback(OnPollTimer), null, 2000, 2000);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(thisLock);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void NotifyConnectionChanged(object connectionID)
        {
            // Both handlers, when present, receive the same id, which must be a string or the cast
            // throws.
            if (connectionHandler != null)
            {
                ((ConnectionEventHandler)connectionHandler).Invoke((string)connectionID);
            }
            if (secondaryConnectionHandler != null)
            {
                ((SecondaryConnectionEventHandler)secondaryConnectionHandler).Invoke((string)connectionID);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StartRefreshTimer()
        {
            object thisLock = null;
            bool flag = false;
            try
            {
                Monitor.Enter(thisLock = EmbeddedLicenseProvider.syncRoot, ref flag);
                // Either handler being present counts as registered. In that case starting is
                // always invoked before completed.
                if (refreshStartingHandler != null || refreshCompletedHandler != null)
                {
                    if (RefreshTimer != null)
                    {
                        ((Timer)RefreshTimer).Change(-1, -1);
                        RefreshTimer = null;
                    }
                    if (refreshStartingHandler != null)
                    {
                        ((RefreshStartingHandler)refreshStartingHandler).Invoke();
                    }
                    if (refreshCompletedHandler != null)
                    {
                        ((RefreshCompletedHandler)refreshCompletedHandler).Invoke();
                    }
                }
                else if (RefreshTimer == null)
                {
                    // Polls every two seconds through OnRefreshTimer until a handler appears.
                    RefreshTimer = new Timer(new TimerCallback(OnRefreshTimer), null, 2000, 2000);
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(thisLock);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void OnPollTimer(object state)
        {
            object thisLock = null;
            bool flag = false;
            try
            {
                Monitor.Enter(thisLock = EmbeddedLicenseProvider.syncRoot, ref flag);
                // Ticks do nothing until a callback is registered. The first tick that finds one
                // disables the timer and clears the field, so the callback runs once. Change(-1,
                // -1) stops further ticks but does not dispose the timer.
                if (pollCallback != null && PollTimer != null)
                {
                    ((Timer)PollTimer).Change(-1, -1);
                    PollTimer = null;
                    ((LicenseCallback)pollCallback).Invoke();
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(thisLock);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StartValidationTimer()
        {
            object thisLock = null;
            bool flag = false;
            try
            {
                Monitor.Enter(thisLock = EmbeddedLicenseProvider.syncRoot, ref flag);
                // The same call-now-or-poll pattern as the poll callback, for the validation
                // callback.
                if (validationCallback != null)
                {
                    if (ValidationTimer != null)
                    {
                        ((Timer)ValidationTimer).Change(-1, -1);
                        ValidationTimer = null;
                    }
                    ((ValidationCallback)validationCallback).Invoke();
                }
                else if (ValidationTimer == null)
                {
                    ValidationTimer = new Timer(new TimerCallback(OnValidationTimer), null, 2000, 2000);
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(thisLock);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void OnValidationTimer(object state)
        {
            object thisLock = null;
            bool flag = false;
            try
            {
                Monitor.Enter(thisLock = EmbeddedLicenseProvider.syncRoot, ref flag);
                // Checking ValidationTimer as well skips ticks that arrive after
                // StartValidationTimer has already cleared the timer and run the callback.
                if (validationCallback != null && ValidationTimer != null)
                {
                    ((Timer)ValidationTimer).Change(-1, -1);
                    ValidationTimer = null;
                    ((ValidationCallback)validationCallback).Invoke();
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(thisLock);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void OnRefreshTimer(object state)
        {
            object thisLock = null;
            bool flag = false;
            try
            {
                Monitor.Enter(thisLock = EmbeddedLicenseProvider.syncRoot, ref flag);
                // Runs the handlers once, in starting-then-completed order, on the first tick that
                // finds either one. The lock is held, so handlers must not block on another thread
                // that needs it.
                if ((refreshStartingHandler != null || refreshCompletedHandler != null) && RefreshTimer != null)
                {
                    ((Timer)RefreshTimer).Change(-1, -1);
                    RefreshTimer = null;
                    if (refreshStartingHandler != null)
                    {
                        ((RefreshStartingHandler)refreshStartingHandler).Invoke();
                    }
                    if (refreshCompletedHandler != null)
                    {
                        ((RefreshCompletedHandler)refreshCompletedHandler).Invoke();
                    }
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(thisLock);
                }
            }
        }

        /// <summary>
        /// Created in the static constructor and returned by GetLicense after the cast.
        /// </summary>
        private static object license;

        /// <summary>
        /// Together with SkipLicenseLoad, this decides whether GetLicense calls the loader.
        /// </summary>
        internal static bool IsLicenseChecked;

        internal static bool SkipLicenseLoad;

        /// <summary>
        /// Timer fields are typed object, so each use casts to Timer; null means no poll is
        /// pending.
        /// </summary>
        internal static object PollTimer;

        internal static object ValidationTimer;

        internal static object RefreshTimer;

        /// <summary>
        /// Callback and handler fields are stored as object and cast to their delegate types at the
        /// point of invocation.
        /// </summary>
        private static object pollCallback;

        private static object attributesVerifyingCallback;

        private static object validationCallback;

        private static object refreshStartingHandler;

        private static object refreshCompletedHandler;

        private static object connectionHandler;

        private static object secondaryConnectionHandler;

        /// <summary>
        /// Once set, VerifyAssemblyAttributes skips its reflection scan.
        /// </summary>
        internal static bool AttributesVerified;

        /// <summary>
        /// Delegate shapes used by the casts above; the two connection handlers share the same
        /// string-argument signature.
        /// </summary>
        public delegate void RefreshStartingHandler();

        public delegate void RefreshCompletedHandler();

        public delegate void ConnectionEventHandler(string connectionID);

        public delegate void SecondaryConnectionEventHandler(string connectionID);

        internal delegate void LicenseCallback();

        internal delegate void ValidationCallback();
    }
}
