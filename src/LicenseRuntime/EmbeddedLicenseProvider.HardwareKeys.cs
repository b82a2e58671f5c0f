/*
 * Builds license strings from machine hardware identifiers and fixed string-table values.
 * BuildSignature joins six two-byte hash segments under the syncRoot lock; each segment comes from
 * a hardware id or, when that id is excluded, from a hash of the text built so far.
 * ComputeLicenseKey and GenerateActivationCode share one pipeline: they add a prefix and suffix to
 * a seed, encrypt it with EncryptToBase64, format the first 16 bytes of the UTF-16 Base64 text,
 * wrap the result in table strings and insert four separators. When storeResult is true,
 * GenerateActivationCode runs ComputeLicenseKey first, which updates ComputedKey, and then records
 * LastActivationCode.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EmbeddedLicensing
{
    internal partial class EmbeddedLicenseProvider : System.ComponentModel.LicenseProvider
    {
        /// <summary>
        /// Segments are built in the order leading, tertiary, additional, primary, extended,
        /// trailing, which is not the parameter order. Every segment except the last is followed by
        /// a separator. The hash from ComputeHash must have at least 16 bytes, because one fallback
        /// reads index 15.
        /// </summary>
        internal static string BuildSignature(bool includeTertiaryId, bool includeAdditionalId, bool includePrimaryId, bool includeExtendedId, bool includeLeadingId, bool includeTrailingId, bool checkCachedKey)
        {
            string returnVal;

            // The lock is held for the whole build, including checkLicString and every hardware
            // read. The finally block releases it even when a getter throws.
            System.Threading.Monitor.Enter(syncRoot);
            try
            {
                // This runs only when the caller asks for it and cachedKey has at least 29
                // characters. The check uses the same six flags as the signature that follows.
                if (checkCachedKey && (cachedKey != null) && (((string)cachedKey).Length >= 29))
                {
                    checkLicString(cachedKey, includeTertiaryId, includeAdditionalId, includePrimaryId, includeExtendedId, includeLeadingId, includeTrailingId);
                }

                returnVal = "";
                if (includeLeadingId)
                {
                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetLeadingHardwareId()));
                    returnVal = encoded[3].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[11].ToString(CryptoProvider.StringTable.GetString(27554)) + CryptoProvider.StringTable.GetString(25900);
                }
                else
                {
                    // With the leading id excluded, the signature starts from a table string
                    // instead of staying empty, so the next fallback hash has input to work on.
                    returnVal = CryptoProvider.StringTable.GetString(27562);
                }
                if (includeTertiaryId)
                {

                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetTertiaryHardwareId()));
                    returnVal += encoded[3].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[11].ToString(CryptoProvider.StringTable.GetString(27554)) + CryptoProvider.StringTable.GetString(25900);
                }
                else
                {

                    // The fallback hashes the signature built so far, so an excluded slot still
                    // depends on every earlier segment. Each slot reads a different byte pair
                    // (6/7, 15/7, 2/14, 1/9, 6/8), so the same prefix gives different filler in
                    // each slot.
                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(returnVal));
                    returnVal += encoded[6].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[7].ToString(CryptoProvider.StringTable.GetString(27554)) + CryptoProvider.StringTable.GetString(25900);
                }
                if (includeAdditionalId)
                {

                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetAdditionalHardwareId()));
                    returnVal += encoded[3].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[11].ToString(CryptoProvider.StringTable.GetString(27554)) + CryptoProvider.StringTable.GetString(25900);
                }
                else
                {

                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(returnVal));
                    returnVal += encoded[15].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[7].ToString(CryptoProvider.StringTable.GetString(27554)) + CryptoProvider.StringTable.GetString(25900);
                }
                if (includePrimaryId)
                {

                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetPrimaryHardwareId()));
                    returnVal += encoded[3].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[11].ToString(CryptoProvider.StringTable.GetString(27554)) + CryptoProvider.StringTable.GetString(25900);
                }
                else
                {

                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(returnVal));
                    returnVal += encoded[2].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[14].ToString(CryptoProvider.StringTable.GetString(27554)) + CryptoProvider.StringTable.GetString(25900);
                }
                if (includeExtendedId)
                {


                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetExtendedHardwareId()));
                    returnVal += encoded[3].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[11].ToString(CryptoProvider.StringTable.GetString(27554)) + CryptoProvider.StringTable.GetString(25900);

                }
                else
                {

                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(returnVal));
                    returnVal += encoded[1].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[9].ToString(CryptoProvider.StringTable.GetString(27554)) + CryptoProvider.StringTable.GetString(25900);

                }
                if (includeTrailingId)
                {
                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetTrailingHardwareId()));
                    // The trailing segment, in either branch, adds no separator, so the signature
                    // never ends with one.
                    returnVal += encoded[3].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[11].ToString(CryptoProvider.StringTable.GetString(27554));



                }
                else
                {
                    Byte[] encoded = CryptoProvider.StringTable.ComputeHash(System.Text.Encoding.Unicode.GetBytes(returnVal));
                    returnVal += encoded[6].ToString(CryptoProvider.StringTable.GetString(27554)) + encoded[8].ToString(CryptoProvider.StringTable.GetString(27554));

                }





            }
            finally
            {
                System.Threading.Monitor.Exit(syncRoot);
            }

            return returnVal;

        }

        /// <summary>
        /// Encrypts the Unicode bytes of plainText in CBC mode, using the cipher from CreateCipher
        /// with the 32-byte key array and 16-byte IV array allocated here, and returns the result
        /// as Base64. A non-string argument throws InvalidCastException, and a null one throws
        /// ArgumentNullException from GetBytes.
        /// </summary>
        internal static string EncryptToBase64(object plainText)
        {
            Byte[] secretKey = new Byte[32];

            Byte[] encrypted;
            Byte[] IV = new Byte[16];
            using (SymmetricAlgorithm aesAlg = CryptoProvider.StringTable.CreateCipher())
            {
                aesAlg.Mode = CipherMode.CBC;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(secretKey, IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        Byte[] file = (Byte[])System.Text.Encoding.Unicode.GetBytes((string)plainText);
                        csEncrypt.Write(file, 0, file.Length);
                        // FlushFinalBlock writes the final block into the memory stream before
                        // ToArray reads it. Without it, the returned bytes would miss that block.
                        csEncrypt.FlushFinalBlock();
                        encrypted = msEncrypt.ToArray();
                        msEncrypt.Close();
                        csEncrypt.Close();
                    }
                }
            }

            return Convert.ToBase64String(encrypted);
        }

        internal static string GenerateActivationCode(bool storeResult)
        {
            if (storeResult)
            {
                // This only refreshes ComputedKey as a side effect. The code built below never
                // reads it.
                ComputeLicenseKey();
            }

            string returnVal = CryptoProvider.StringTable.GetString(27592);

            // KeyPrefix is added only when storing, so a code built for display differs from the
            // stored one whenever the prefix is non-empty. Because of the && short-circuit,
            // KeyPrefix is not read at all when storeResult is false.
            if (storeResult && (((string)KeyPrefix).Length > 0))
            {
                returnVal = (string)KeyPrefix + returnVal;
            }
            returnVal = EncryptToBase64(returnVal);
            // Base64 characters are ASCII, so in UTF-16 each takes two bytes and the second is
            // zero. The 16 bytes read by the loop therefore come from the first eight characters.
            // Text shorter than eight characters would throw IndexOutOfRangeException.
            Byte[] hashValue = System.Text.Encoding.Unicode.GetBytes(returnVal);
            returnVal = "";
            for (int index = 0; index < 16; index++)
            {
                returnVal += hashValue[index].ToString(CryptoProvider.StringTable.GetString(27554));
            }
            returnVal = CryptoProvider.StringTable.GetString(27676) + returnVal + CryptoProvider.StringTable.GetString(27682);
            // Inserts run in ascending order on a string that grows with each one, so each later
            // index already counts the separators inserted before it. Reordering them would shift
            // the groups, and an index past the current length throws ArgumentOutOfRangeException.
            returnVal = returnVal.Insert(9, CryptoProvider.StringTable.GetString(25900));
            returnVal = returnVal.Insert(14, CryptoProvider.StringTable.GetString(25900));
            returnVal = returnVal.Insert(19, CryptoProvider.StringTable.GetString(25900));
            returnVal = returnVal.Insert(24, CryptoProvider.StringTable.GetString(25900));



            if (storeResult)
            {
                LastActivationCode = returnVal;
            }
            return returnVal;
        }

        internal static string ComputeLicenseKey()
        {
            ComputedKey = "";
            // This uses the same 29-character minimum that BuildSignature applies to cachedKey. A
            // shorter stored key is ignored, and a hardware id is used instead.
            if ((storedKey != null) && (((string)storedKey).Length >= 29))
            {
                ComputedKey = storedKey;
            }
            else
            {
                // Any exception moves on to the next source in the order primary, secondary,
                // tertiary. If all three fail, the seed is empty and the key depends only on the
                // suffix and KeyPrefix.
                try
                {

                    ComputedKey = GetPrimaryHardwareId();

                }
                catch
                {
                    try
                    {

                        ComputedKey = GetSecondaryHardwareId();

                    }
                    catch
                    {
                        try
                        {

                            ComputedKey = GetTertiaryHardwareId();

                        }
                        catch
                        {
                            ComputedKey = "";
                        }
                    }
                }
            }
            // From here the steps match GenerateActivationCode, except that KeyPrefix is applied
            // unconditionally. A null KeyPrefix therefore throws NullReferenceException here.
            ComputedKey = (string)ComputedKey + CryptoProvider.StringTable.GetString(27688);
            if (((string)KeyPrefix).Length > 0)
            {
                ComputedKey = (string)KeyPrefix + (string)ComputedKey;
            }

            ComputedKey = EncryptToBase64(ComputedKey);
            Byte[] hashValue = System.Text.Encoding.Unicode.GetBytes((string)ComputedKey);
            ComputedKey = "";
            for (int index = 0; index < 16; index++)
            {
                ComputedKey = (string)ComputedKey + hashValue[index].ToString(CryptoProvider.StringTable.GetString(27554));
            }
            ComputedKey = CryptoProvider.StringTable.GetString(27676) + (string)ComputedKey + CryptoProvider.StringTable.GetString(27682);
            ComputedKey = ((string)ComputedKey).Insert(9, CryptoProvider.StringTable.GetString(25900));
            ComputedKey = ((string)ComputedKey).Insert(14, CryptoProvider.StringTable.GetString(25900));
            ComputedKey = ((string)ComputedKey).Insert(19, CryptoProvider.StringTable.GetString(25900));
            ComputedKey = ((string)ComputedKey).Insert(24, CryptoProvider.StringTable.GetString(25900));


            return (string)ComputedKey;
        }

        /// <summary>
        /// Passes externalCustomerID first to computeCheckSumCore, not in this method's parameter
        /// order. Any exception returns 0, so callers cannot tell a failure from a core result of
        /// 0.
        /// </summary>
        internal static uint ComputeCheckSum(object deviceName, object biosVer, object externalCustomerID)
        {
            try
            {
                uint serialNum = computeCheckSumCore(externalCustomerID, deviceName, biosVer);
                return serialNum;
            }
            catch
            {
                return 0;
            }

        }
    }
}
