namespace EmbeddedLicensing {
	internal partial class EmbeddedLicenseProvider:System.ComponentModel.LicenseProvider {
		/* License implementation class. */
		internal partial class LicenseValidator { /* License key wrapper. */
			/* License key verifier. */
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal static System.Boolean IsLicenseValid(System.Object e) {
				// Any exception, including a malformed blob or e not being a byte array, makes the
				// check return false instead of propagating.
				try {
					/* Try to decrypt the signatures. */
					try {
						/* Load license key verification resource. */
						if(CachedKeys == null) {
							/* Open key reader. */
							System.IO.BinaryReader n = new System.IO.BinaryReader(System.Type.GetTypeFromHandle(Internals.MetadataResolver.GetTypeHandleFromToken(0x200000F)).Assembly.GetManifestResourceStream(CryptoProvider.StringTable.GetString(0x7F40)));

							n.BaseStream.Position = 0;

							System.Byte[] o = n.ReadBytes((System.Int32)n.BaseStream.Length);

							/* Resource decryption key (placeholder). */
							System.Byte[] p = new System.Byte[32];

							/* Resource decryption IV (placeholder). */
							System.Byte[] q = new System.Byte[16];

							System.Security.Cryptography.SymmetricAlgorithm r = CryptoProvider.StringTable.CreateCipher();

							r.Mode = System.Security.Cryptography.CipherMode.CBC;

							System.Security.Cryptography.ICryptoTransform s = r.CreateDecryptor(p, q);

							System.IO.MemoryStream t = new System.IO.MemoryStream();

							System.Security.Cryptography.CryptoStream u = new System.Security.Cryptography.CryptoStream(t, s, System.Security.Cryptography.CryptoStreamMode.Write);

							u.Write(o, 0, o.Length);
							// This processes the final block and padding, so it must run before
							// ToArray or the last block is lost.
							u.FlushFinalBlock();

							System.Byte[] v = t.ToArray();

							/* Close all services. */
							t.Close();
							u.Close();
							n.Close();

							/* Load RSA engine and read values. */
							CachedKeys = new RsaKeyPair(1024);

							// This is the read offset that each ReadBlock advances; the modulus
							// and public exponent always come first.
							System.Int32 w = 0;

							((RsaKeyPair)CachedKeys).Modulus = new BigNumber(ReadBlock(ref w, v));
							((RsaKeyPair)CachedKeys).PublicExponent = new BigNumber(ReadBlock(ref w, v));

							/* Read optional private values. */
							if(
								w < (v.Length - 1)
							) {
								((RsaKeyPair)CachedKeys).PrivateExponent = new BigNumber(ReadBlock(ref w, v));
								((RsaKeyPair)CachedKeys).PrimeP = new BigNumber(ReadBlock(ref w, v));
								((RsaKeyPair)CachedKeys).PrimeQ = new BigNumber(ReadBlock(ref w, v));
								((RsaKeyPair)CachedKeys).ExponentP = new BigNumber(ReadBlock(ref w, v));
								((RsaKeyPair)CachedKeys).ExponentQ = new BigNumber(ReadBlock(ref w, v));
								((RsaKeyPair)CachedKeys).Coefficient = new BigNumber(ReadBlock(ref w, v));
							}
						}
					} catch { }

					/* Check if there is any license data. */
					if(e == null)
						return false;

					/* Load signature. */
					System.IO.MemoryStream x = new System.IO.MemoryStream((System.Byte[])e);
					System.IO.BinaryReader y = new System.IO.BinaryReader(x);

					/* Rewind the license and read values. */
					x.Position = 0;
					// The blob starts with a 4-byte little-endian length, followed by that many
					// bytes.
					System.Byte[] z = y.ReadBytes(y.ReadInt32());
					// The remaining bytes form the rest; with 200 bytes and a 128 prefix,
					// 200-4-128 = 68.
					System.Byte[] aa = y.ReadBytes((System.Int32)(x.Length - 0x04 - z.Length));

					/* Close the license. */
					y.Close();

					/* Return authenticity case. */
					return EmbeddedLicenseProvider.VerifySignature(CachedKeys, aa, z);
				} catch {
					return false;
				}
			}
		}
	}
}
