#pragma warning disable
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;

namespace Messaging
{
	internal class ReflectiveMessenger
	{
		internal static object cachedValue;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static bool ReportFailure()
		{
			EmbeddedLicensing.EmbeddedLicenseProvider.ShowMessage(CryptoProvider.StringTable.GetString(35830));
			return false;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static bool ReportAlternateFailure()
		{
			EmbeddedLicensing.EmbeddedLicenseProvider.ShowMessage(CryptoProvider.StringTable.GetString(35962));
			return false;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string FetchDefaultValue()
		{
			lock (EmbeddedLicensing.EmbeddedLicenseProvider.syncRoot)
			{
				cachedValue = "";
				new EmbeddedLicensing.EmbeddedLicenseProvider().AGpx2jtGbI(null, Type.GetTypeFromHandle(Internals.MetadataResolver.GetTypeHandleFromToken(33554494)), null, true, false, true, false, "", "", null, false, false, false);
				LicenseRuntime.LicenseHandler.GetLicense().SetPendingStatus((LicenseStatus.LicenseStatus)8);
				LicenseRuntime.LicenseHandler.GetLicense().SetActiveStatus((LicenseStatus.LicenseStatus)8);
				LicenseRuntime.LicenseHandler.GetLicense().SetFallbackStatus((LicenseStatus.LicenseStatus)8);
				return (string)cachedValue;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string BuildRequestTag(bool valueChanged, bool suppressDropDown, bool type, bool check, bool withDefault, bool standAlone)
		{
			lock (EmbeddedLicensing.EmbeddedLicenseProvider.syncRoot)
			{
				cachedValue = "";
				new EmbeddedLicensing.EmbeddedLicenseProvider().AGpx2jtGbI(null, Type.GetTypeFromHandle(Internals.MetadataResolver.GetTypeHandleFromToken(33554494)), null, true, false, true, false, EmbeddedLicensing.EmbeddedLicenseProvider.BuildSignature(valueChanged, suppressDropDown, type, check, withDefault, standAlone, false), "", null, false, false, false);
				LicenseRuntime.LicenseHandler.GetLicense().SetPendingStatus((LicenseStatus.LicenseStatus)8);
				LicenseRuntime.LicenseHandler.GetLicense().SetActiveStatus((LicenseStatus.LicenseStatus)8);
				LicenseRuntime.LicenseHandler.GetLicense().SetFallbackStatus((LicenseStatus.LicenseStatus)8);
				return (string)cachedValue;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static bool IsValidEntry(object param)
		{
			lock (EmbeddedLicensing.EmbeddedLicenseProvider.syncRoot)
			{
				if (new EmbeddedLicensing.EmbeddedLicenseProvider().AGpx2jtGbI(null, Type.GetTypeFromHandle(Internals.MetadataResolver.GetTypeHandleFromToken(33554494)), null, true, false, false, true, (string)param, "", null, false, false, false) == null)
				{
					return false;
				}
				LicenseRuntime.LicenseHandler.GetLicense().SetPendingStatus((LicenseStatus.LicenseStatus)9);
				LicenseRuntime.LicenseHandler.GetLicense().SetActiveStatus((LicenseStatus.LicenseStatus)9);
				LicenseRuntime.LicenseHandler.GetLicense().SetFallbackStatus((LicenseStatus.LicenseStatus)9);
				return true;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public ReflectiveMessenger()
		{
			Bootstrap.NoOpHooks.DoNothing();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static ReflectiveMessenger()
		{
			Bootstrap.NoOpHooks.DoNothing();
			cachedValue = "";
		}
	}
}
namespace Cryptography
{
	internal class AesCipherHelper
	{
		internal static object cipherBuffer;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static bool IsValidPayload(object ev)
		{
			lock (EmbeddedLicensing.EmbeddedLicenseProvider.syncRoot)
			{
				if (new EmbeddedLicensing.EmbeddedLicenseProvider().AGpx2jtGbI(null, Type.GetTypeFromHandle(Internals.MetadataResolver.GetTypeHandleFromToken(33554494)), null, true, false, false, false, "", "", (byte[])ev, false, true, false) == null)
				{
					return false;
				}
				return true;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static byte[] ReadCipherBuffer(object bytes)
		{
			cipherBuffer = new byte[0];
			lock (EmbeddedLicensing.EmbeddedLicenseProvider.syncRoot)
			{
				new EmbeddedLicensing.EmbeddedLicenseProvider().AGpx2jtGbI(null, Type.GetTypeFromHandle(Internals.MetadataResolver.GetTypeHandleFromToken(33554494)), null, true, false, false, false, "", "", (byte[])bytes, false, false, true);
			}
			return (byte[])cipherBuffer;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static byte[] EncryptAes(object data)
		{
			byte[] array = (byte[])data;
			byte[] input = array;
			System.Security.Cryptography.SymmetricAlgorithm symmetricAlgorithm = CryptoProvider.StringTable.CreateCipher();
			symmetricAlgorithm.Mode = System.Security.Cryptography.CipherMode.CBC;
			System.Security.Cryptography.ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateEncryptor((byte[])EmbeddedLicensing.EmbeddedLicenseProvider.aesKey, (byte[])EmbeddedLicensing.EmbeddedLicenseProvider.aesIv);
			System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
			System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, cryptoTransform, System.Security.Cryptography.CryptoStreamMode.Write);
			cryptoStream.Write(input, 0, input.Length);
			cryptoStream.FlushFinalBlock();
			array = memoryStream.ToArray();
			memoryStream.Close();
			return array;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static byte[] DecryptAes(object data)
		{
			byte[] result;
			try
			{
				byte[] array2 = (byte[])data;
				System.Security.Cryptography.SymmetricAlgorithm symmetricAlgorithm = CryptoProvider.StringTable.CreateCipher();
				symmetricAlgorithm.Mode = System.Security.Cryptography.CipherMode.CBC;
				System.Security.Cryptography.ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateDecryptor((byte[])EmbeddedLicensing.EmbeddedLicenseProvider.aesKey, (byte[])EmbeddedLicensing.EmbeddedLicenseProvider.aesIv);
				System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
				System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, cryptoTransform, System.Security.Cryptography.CryptoStreamMode.Write);
				cryptoStream.Write(array2, 0, array2.Length);
				cryptoStream.FlushFinalBlock();
				byte[] array = memoryStream.ToArray();
				memoryStream.Close();
				cryptoStream.Close();
				result = array;
			}
			catch
			{
				result = null;
			}
			return result;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static byte[] GetHashedSecret()
		{
			return CryptoProvider.StringTable.ComputeHash(GetUnicodeSecretBytes());
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static byte[] GetUnicodeSecretBytes()
		{
			return System.Text.Encoding.Unicode.GetBytes(CryptoProvider.StringTable.GetString(26174));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public AesCipherHelper()
		{
			Bootstrap.NoOpHooks.DoNothing();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static AesCipherHelper()
		{
			Bootstrap.NoOpHooks.DoNothing();
			cipherBuffer = new byte[0];
		}
	}
}
namespace Decryption
{
	internal class CipherFacade
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static byte[] DecryptWithKey(object key, object data)
		{
			EmbeddedLicensing.EmbeddedLicenseProvider.KeyedCipher cipher = new EmbeddedLicensing.EmbeddedLicenseProvider.KeyedCipher((string)key);
			return cipher.KKMgFalkHa((byte[])data);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public CipherFacade()
		{
			Bootstrap.NoOpHooks.DoNothing();
		}
	}
}
internal class KeyIndexRegistry
{
	internal static Dictionary<string, int> keyIndexes;
}
[ServiceContract(Name = "hKbV0NIkrxmjDtgaD7cJbeLP")]
[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public interface IPayloadTransformService
{
	[OperationContract(Name = "EIGwTGOrLkVIf0FnPhJw9iR")]
	[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
	byte[] Transform([MessageParameter(Name = "d2QSbxaR18gYVFU8I0")] byte[] payload);
}
namespace Assemblies
{
	internal enum AssemblyLocation
	{
		[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		Inbuilt,
		[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		ExternalAssembly,
		[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		HDD
	}
}
namespace Versioning
{
	internal class VersionConstants
	{
		/// <summary>
		/// verison 6.0.0.0
		/// </summary>
		internal const string FileVersion = "6.0.0.0";
		/// <summary>
		/// verison 4.1.0.0
		/// </summary>
		internal const string LegacyVersion = "4.1.0.0";
	}
}
