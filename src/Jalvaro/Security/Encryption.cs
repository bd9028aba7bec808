namespace Jalvaro.Security
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;




    /// <summary>
    /// Provides high-level encryption/decryption functionality.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// Salt length for new hashes only. ValidatePassword takes the salt from the stored string,
        /// so changing this leaves existing hashes valid.
        /// </summary>
        private const int PBKDF2_SALT_BYTES = 32;

        /// <summary>
        /// Hash length for new hashes only. ValidatePassword uses the decoded length of the stored
        /// hash, so hashes of another length still validate.
        /// </summary>
        private const int PBKDF2_HASH_BYTES = 32;

        // The number of hashing rounds used in the core PBKDF2 function.
        private const int PBKDF2_ITERATIONS = 1000;

        // Index of the iterations, salt and hash values in the password+salt string.
        private const int HASH_ITERATIONS_INDEX = 0;
        /// <summary>
        /// These indices must follow the order in which CreateHash joins its fields: iterations,
        /// then salt, then hash.
        /// </summary>
        private const int SALT_INDEX = 1;
        private const int RFC2898_KEY_INDEX = 2;


        // The delimter used in the password+salt string
        private const char HASH_SALT_DELIMITER = ':';

        /// <summary>
        /// The default encoding of this library, which is <see cref="Encoding.UTF8"/>.
        /// </summary>
        public static readonly Encoding DefaultEncoding = Encoding.UTF8;

        /// <summary>
        /// Encrypts the <paramref name="data"/> with given encoding and using Windows' built-in data proctection API.
        /// </summary>
        /// <param name="data">
        /// The data to encrypt.
        /// </param>
        /// <param name="dataProtectionScope">
        /// The <see cref="DataProtectionScope"/> to use, which defaults <see cref="DataProtectionScope.LocalMachine"/>.
        /// </param>
        /// <param name="salt">
        /// An optional salt.
        /// </param>
        /// <param name="encoding">
        /// The encoding to use, which defaults to <see cref="Encoding.UTF8"/> when left <c>null</c>.
        /// </param>
        /// <returns>
        /// The encrypted data.
        /// </returns>
        public static string Encrypt(
            string data,
            DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine,
            string salt = null,
            Encoding encoding = null)
        {
            // Decrypt must get the same encoding and salt, or Unprotect fails or returns different
            // text.
            encoding = encoding ?? DefaultEncoding;

            // With no salt, ProtectedData gets null optional entropy. Any salt given here must be
            // given again to Decrypt.
            byte[] saltBytes = null;

            if (salt != null)
            {
                saltBytes = encoding.GetBytes(salt);
            }

            byte[] plaintText = encoding.GetBytes(data);

            // CurrentUser scope ties the blob to the Windows user. LocalMachine lets any process
            // on the same machine unprotect it. The result is Base64 so it can be stored as text.
            return Convert.ToBase64String(ProtectedData.Protect(plaintText, saltBytes, dataProtectionScope));
        }

        /// <summary>
        /// Decrypts the <paramref name="data"/> with given encoding and using Windows' built-in data proctection API.
        /// </summary>
        /// <param name="data">
        /// The data to decrypt.
        /// </param>
        /// <param name="dataProtectionScope">
        /// The <see cref="DataProtectionScope"/> to use, which defaults <see cref="DataProtectionScope.LocalMachine"/>.
        /// </param>
        /// <param name="salt">
        /// An optional salt.
        /// </param>
        /// <param name="encoding">
        /// The encoding to use, which defaults to <see cref="Encoding.UTF8"/> when left <c>null</c>.
        /// </param>
        /// <returns>
        /// The decrypted and decoded data.
        /// </returns>
        public static string Decrypt(
            string data,
            DataProtectionScope dataProtectionScope = DataProtectionScope.LocalMachine,
            string salt = null,
            Encoding encoding = null)
        {
            encoding = encoding ?? DefaultEncoding;

            byte[] saltBytes = null;

            if (salt != null)
            {
                saltBytes = encoding.GetBytes(salt);
            }

            // Throws FormatException when data is not Base64.
            byte[] cipherText = Convert.FromBase64String(data);

            // Unprotect throws CryptographicException when the scope, salt, user or machine does
            // not match the one used to protect.
            return encoding.GetString(ProtectedData.Unprotect(cipherText, saltBytes, dataProtectionScope));
        }


        /// <summary>
        /// Encrypts a message based on password <paramref name="password"/>.
        /// </summary>
        /// <param name="message">
        /// The string to encrypt.
        /// </param>
        /// <param name="password">
        /// The <c>Password</c> which has been used to encrypt.
        /// </param>
        /// <param name="encoding">
        /// The encoding to use, which defaults to <see cref="Encoding.UTF8"/> when left <c>null</c>.
        /// </param>
        /// <returns>
        /// A Base64 encoding of the encrypted message.
        /// </returns>
        public static string Encrypt(string message, string password, Encoding encoding = null)
        {
            encoding = encoding ?? DefaultEncoding;

            byte[] encrypted;
            // The key depends only on the password and encoding, so Decrypt must derive it the
            // same way. Changing this makes existing ciphertext unreadable.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // MD5 yields 16 bytes, which TripleDES accepts as a two-key key length.
            byte[] key = md5.ComputeHash(encoding.GetBytes(password));

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = key;
            // ECB uses no IV, so equal messages under the same password always give equal output.
            tdes.Mode = CipherMode.ECB;
            // PKCS7 pads to the 8-byte block. A 5-byte message becomes 8 bytes, and an 8-byte
            // message becomes 16 because a full padding block is added.
            tdes.Padding = PaddingMode.PKCS7;

            byte[] buffer = encoding.GetBytes(message);

            try
            {
                ICryptoTransform cryptoTransform = tdes.CreateEncryptor();
                encrypted = cryptoTransform.TransformFinalBlock(buffer, 0, buffer.Length);
            }
            finally
            {
                // Clears key material from both providers even when the transform throws.
                tdes.Clear();
                md5.Clear();
            }

            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Decrypts a message that has been encrypted with <see cref="Encryption.Encrypt(string,string,Encoding)"/>.
        /// </summary>
        /// <param name="message">
        /// The encrypted <c>Base64</c> string to decrypt.
        /// </param>
        /// <param name="password">
        /// The <c>Password</c> which has been used to encrypt.
        /// </param>
        /// <param name="encoding">
        /// The encoding to use, which defaults to <see cref="Encoding.UTF8"/> when left <c>null</c>.
        /// </param>
        /// <returns>
        /// A decoded string of the decrypted message.
        /// </returns>
        public static string Decrypt(string message, string password, Encoding encoding = null)
        {
            encoding = encoding ?? DefaultEncoding;

            byte[] decrypted;
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] key = md5.ComputeHash(encoding.GetBytes(password));

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = key;
            tdes.Mode = CipherMode.ECB;
            // Key, mode and padding must match Encrypt exactly.
            tdes.Padding = PaddingMode.PKCS7;

            byte[] buffer = Convert.FromBase64String(message);
            try
            {
                ICryptoTransform cryptoTransform = tdes.CreateDecryptor();
                // A wrong password usually fails the PKCS7 padding check with
                // CryptographicException, but it can also produce garbled text.
                decrypted = cryptoTransform.TransformFinalBlock(buffer, 0, buffer.Length);
            }
            finally
            {
                tdes.Clear();
                md5.Clear();
            }

            // Must be the same encoding Encrypt used for the message.
            return encoding.GetString(decrypted);
        }

        /// <summary>
        /// Encrypts a string <paramref name="message"/> to <c>Base64</c> using an RSA public key certificate.
        /// </summary>
        /// <param name="message">
        /// The message to encrypt.
        /// </param>
        /// <param name="certificate">
        /// The certificate to encrypt with.
        /// </param>
        /// <param name="encoding">
        /// The encoding to use, which defaults to <see cref="Encoding.UTF8"/> when left <c>null</c>.
        /// </param>
        /// <returns>
        /// A <c>Base64</c> which is the encrypted version of <paramref name="message"/>.
        /// </returns>
        public static string Encrypt(string message, X509Certificate2 certificate, Encoding encoding = null)
        {
            encoding = encoding ?? DefaultEncoding;

            string encyrptedMessage;
            using (MemoryStream inStream = new MemoryStream(encoding.GetBytes(message)))
            {
                using (MemoryStream cryptoStream = new MemoryStream())
                {
                    // Writes the header (key length, IV length, RSA-encrypted key, IV) followed by
                    // the ciphertext, and the whole buffer is Base64-encoded.
                    EncryptRijndael(inStream, cryptoStream, certificate);
                    encyrptedMessage = Convert.ToBase64String(cryptoStream.ToArray());
                }
            }

            return encyrptedMessage;
        }

        /// <summary>
        /// Decrypts <paramref name="message"/> that has been encrypted using an RSA public key certificate.
        /// </summary>
        /// <param name="message">
        /// The <c>Base64</c> encrpyted message.
        /// </param>
        /// <param name="certificate">
        /// The certificate to decrypt with.
        /// </param>
        /// <returns>
        /// The decrypted form of <paramref name="message"/>.
        /// </returns>
        public static string Decrypt(string message, X509Certificate2 certificate)
        {
            string decryptedMessage;
            using (MemoryStream cryptoStream = new MemoryStream(Convert.FromBase64String(message)))
            {
                using (MemoryStream outStreamDecrypted = new MemoryStream())
                {
                    // Needs the certificate's private key. Encrypt only needed the public key.
                    DecryptRijndael(cryptoStream, outStreamDecrypted, certificate);
                    // DecryptRijndael leaves the position at the end of what it wrote.
                    outStreamDecrypted.Position = 0; // Set for reading of the string
                    // StreamReader decodes as UTF-8 unless a byte-order mark says otherwise, so
                    // this matches Encrypt only when it used its default encoding.
                    using (StreamReader reader = new StreamReader(outStreamDecrypted))
                    {
                        decryptedMessage = reader.ReadToEnd();
                    }
                }
            }

            return decryptedMessage;
        }


        /// <summary>
        /// Creates a 'hash' of the password, its result can be stored in a text file.
        /// </summary>
        /// <param name="password">
        /// The password string to 'hash'.
        /// </param>
        /// <returns>
        /// A string to store or pass to <see cref="Encryption.ValidatePassword"/>.
        /// </returns>
        public static string CreateHash(string password)
        {
            // A fresh random salt per call means the same password gives a different stored string
            // each time.
            RNGCryptoServiceProvider csprng = new RNGCryptoServiceProvider();
            byte[] salt = new byte[PBKDF2_SALT_BYTES];
            csprng.GetBytes(salt);

            byte[] hash = PBKDF2(password, salt, PBKDF2_ITERATIONS, PBKDF2_HASH_BYTES);
            // Format is "iterations:salt:hash". With 32-byte values, e.g. "1000:" + 44 Base64
            // chars + ":" + 44 Base64 chars. Base64 never contains ':', so the split in
            // ValidatePassword is unambiguous.
            return PBKDF2_ITERATIONS + Convert.ToString(HASH_SALT_DELIMITER) + Convert.ToBase64String(salt) + Convert.ToString(HASH_SALT_DELIMITER) + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Validates a password based on its created hash obtained by <see cref="Encryption.CreateHash"/>.
        /// </summary>
        /// <param name="password">
        /// The password to validate with <paramref name="goodHash"/>.
        /// </param>
        /// <param name="goodHash">
        /// The hash that was outputted by <see cref="Encryption.CreateHash"/>.
        /// </param>
        /// <returns>
        /// If the hash created from <paramref name="password"/> is the same as
        /// <paramref name="goodHash"/>, this password is proper and thus decryption may
        /// be carried out.
        /// </returns>
        public static bool ValidatePassword(string password, string goodHash)
        {
            // goodHash needs at least three fields, otherwise indexing throws
            // IndexOutOfRangeException. A non-numeric first field makes int.Parse throw
            // FormatException.
            String[] split = goodHash.Split(HASH_SALT_DELIMITER);
            int iterations = int.Parse(split[HASH_ITERATIONS_INDEX]);
            byte[] salt = Convert.FromBase64String(split[SALT_INDEX]);
            byte[] hash = Convert.FromBase64String(split[RFC2898_KEY_INDEX]);

            // Uses the stored iteration count and hash length, not the constants, so those can
            // change without invalidating stored hashes.
            byte[] testHash = PBKDF2(password, salt, iterations, hash.Length);
            return SlowEquals(hash, testHash);
        }



        /// <summary>
        /// Reads data from a stream and writes it to another with a cryptographic transformation.
        /// </summary>
        /// <param name="input">
        /// The input to read from.
        /// </param>
        /// <param name="output">
        /// The output to write to.
        /// </param>
        /// <param name="blockSize">
        /// The crypographic block size.
        /// </param>
        /// <param name="cryptoTransform">
        /// The crytographic transform to use.
        /// </param>
        public static void Transform(Stream input, Stream output, int blockSize, ICryptoTransform cryptoTransform)
        {
            // Read mode pulls from input and applies the transform. Disposing the CryptoStream
            // also closes input, so callers cannot use input afterwards.
            using (CryptoStream cryptoStream = new CryptoStream(input, cryptoTransform, CryptoStreamMode.Read))
            {
                int bytesRead;
                // blockSize is in bits. A 128-bit block gives a 16-byte buffer. Reads may return
                // fewer bytes than that.
                byte[] data = new byte[blockSize / 8];

                while (true)
                {
                    bytesRead = 0;
                    bytesRead = cryptoStream.Read(data, 0, data.Length);

                    // Zero only at end of input. The final padded block is handled by CryptoStream
                    // on the last reads.
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    output.Write(data, 0, bytesRead);
                }
            }
        }


        /// <summary>
        /// Encrypts <paramref name="input"/> using Rijndael/ AES symmetric encryption.
        /// </summary>
        /// <param name="input">
        /// The input stream to encrypt.
        /// </param>
        /// <param name="output">
        /// The output stream to write the encrypted data to.
        /// </param>
        /// <param name="certificate">
        /// The certificate used to encrypt.
        /// </param>
        public static void EncryptRijndael(Stream input, Stream output, X509Certificate2 certificate)
        {
            // Create generates a random key and IV for every call, so each output carries its own
            // key.
            Rijndael symmetricCipher = Rijndael.Create();

            ICryptoTransform cryptoTransform = null;

            try
            {
                // The header must be written before any ciphertext, because DecryptRijndael reads
                // it first from the same stream.
                EncodeSymmKey(output, certificate, ref symmetricCipher);
                cryptoTransform = symmetricCipher.CreateEncryptor();
                Transform(input, output, symmetricCipher.BlockSize, cryptoTransform);
            }
            finally
            {
                // The cipher holds the symmetric key, so it is disposed even when encoding or
                // transforming throws.
                symmetricCipher.Dispose();
                if (cryptoTransform != null)
                {
                    cryptoTransform.Dispose();
                }
            }
        }

        /// <summary>
        /// Decrypts <paramref name="input"/> using Rijndael/ AES symmetric encryption.
        /// </summary>
        /// <param name="input">
        /// The input stream to decrypt.
        /// </param>
        /// <param name="output">
        /// The output stream to write the decrypted data to.
        /// </param>
        /// <param name="certificate">
        /// The certificate used to decrypt.
        /// </param>
        public static void DecryptRijndael(Stream input, Stream output, X509Certificate2 certificate)
        {
            Rijndael symmetricCipher = Rijndael.Create();

            ICryptoTransform cryptoTransform = null;

            try
            {
                // Must consume exactly the header so input is positioned at the first ciphertext
                // byte when Transform starts.
                DecodeSymmKey(input, certificate, ref symmetricCipher);
                cryptoTransform = symmetricCipher.CreateDecryptor();
                Transform(input, output, symmetricCipher.BlockSize, cryptoTransform);
            }
            finally
            {
                symmetricCipher.Dispose();

                if (cryptoTransform != null)
                {
                    cryptoTransform.Dispose();
                }
            }
        }


        /// <summary>
        /// Generates the password+salt string with given parameters.
        /// </summary>
        /// <param name="password">
        /// The string of the password.
        /// </param>
        /// <param name="salt">
        /// The bytes of the salt.
        /// </param>
        /// <param name="iterations">
        /// The number of iterations to use.
        /// </param>
        /// <param name="hashByteSize">
        /// The size of the hash byte array.
        /// </param>
        /// <returns>
        /// The hashed string of the <paramref name="password"/> and <paramref name="salt"/> using the given properties.
        /// </returns>
        private static byte[] PBKDF2(string password, byte[] salt, int iterations, int hashByteSize)
        {
            // Salt must be at least 8 bytes, or Rfc2898DeriveBytes throws ArgumentException.
            Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt);
            // Set before GetBytes so the derivation uses the requested count.
            pbkdf2.IterationCount = iterations;

            return pbkdf2.GetBytes(hashByteSize);
        }

        /// <summary>
        /// Compares two byte arrays in length-constant time. This comparison
        /// method is used so that password hashes cannot be extracted from
        /// on-line systems using a timing attack and then attacked off-line.
        /// </summary>
        /// <param name="first">The first byte array.</param>
        /// <param name="second">The second byte array.</param>
        /// <returns>True if both byte arrays are equal. False otherwise.</returns>
        private static bool SlowEquals(byte[] first, byte[] second)
        {
            // Unequal lengths make diff non-zero, so such arrays never compare equal.
            UInt32 diff = (UInt32)(first.Length ^ second.Length);
            // The loop has no early exit, so run time depends on length rather than on where the
            // bytes differ.
            for (int i = 0; i < first.Length && i < second.Length; i++)
            {
                diff |= (UInt32)(first[i] ^ second[i]);
            }

            return diff == 0;
        }



        /// <summary>
        /// Encodes the symmetric key with the public certificate.
        /// </summary>
        /// <param name="output">
        /// The destinatation stream.
        /// </param>
        /// <param name="certificate">
        /// The certificate with which to encode.
        /// </param>
        /// <param name="symmetricCipher">
        /// The symmetric cipher with its keysize set.
        /// </param>
        private static void EncodeSymmKey(Stream output, X509Certificate2 certificate, ref Rijndael symmetricCipher)
        {
            RSACryptoServiceProvider rsaPublicKey = (RSACryptoServiceProvider)certificate.PublicKey.Key;

            // RSA ciphertext is as long as the modulus, e.g. a 2048-bit key gives 256 bytes.
            // DecodeSymmKey reads exactly this many bytes.
            int outputEncryptedSymmKeyBytes = rsaPublicKey.KeySize / 8;
            byte[] rsaEncryptedSymmetricKey = new byte[outputEncryptedSymmKeyBytes];
            Buffer.BlockCopy(symmetricCipher.Key, 0, rsaEncryptedSymmetricKey, 0, symmetricCipher.Key.Length);

            // BitConverter writes 4 bytes in machine byte order. DecodeSymmKey reads them back the
            // same way, so writer and reader must share byte order.
            byte[] LenK = BitConverter.GetBytes(symmetricCipher.Key.Length);

            byte[] LenIV = BitConverter.GetBytes(symmetricCipher.IV.Length);
            output.Write(LenK, 0, LenK.Length);
            output.Write(LenIV, 0, LenIV.Length);
            // false selects PKCS#1 v1.5 padding, and DecodeSymmKey must pass the same flag. A
            // 32-byte key fits well within a 2048-bit modulus.
            byte[] KeyEncrypted = rsaPublicKey.Encrypt(symmetricCipher.Key, false);

            /* Write the following to the FileStream:
             * - length of the key
             * - length of the IV
             * - ecrypted key
             * - the IV
             */
            output.Write(KeyEncrypted, 0, KeyEncrypted.Length);
            // The IV is written unencrypted after the key. For a 2048-bit RSA key, 256-bit key and
            // 128-bit IV the header is 4 + 4 + 256 + 16 = 280 bytes.
            output.Write(symmetricCipher.IV, 0, symmetricCipher.IV.Length);
        }

        /// <summary>
        /// Decodes the symmetric key with the private certificate.
        /// </summary>
        /// <param name="input">
        /// The input stream to decode the encrypted symmetric key from.
        /// </param>
        /// <param name="cert">
        /// The certificate to decode with.
        /// </param>
        /// <param name="symmetricCipher">
        /// The sytmetric cipher with encrypted symmetric key.
        /// </param>
        private static void DecodeSymmKey(Stream input, X509Certificate2 cert, ref Rijndael symmetricCipher)
        {
            // The certificate must carry an RSA private key of this provider type, or the cast
            // throws. A certificate without a private key yields null here.
            RSACryptoServiceProvider rsaPrivateKey = (RSACryptoServiceProvider)cert.PrivateKey;

            byte[] LenBuffer = new byte[4];
            input.Read(LenBuffer, 0, LenBuffer.Length);
            // Must be read in the order EncodeSymmKey wrote: key length, IV length, encrypted key,
            // IV.
            int LenK = BitConverter.ToInt32(LenBuffer, 0);
            // Rijndael accepts 128, 192 or 256 bits. Other lengths in the header throw
            // CryptographicException.
            symmetricCipher.KeySize = LenK * 8;

            input.Read(LenBuffer, 0, LenBuffer.Length);
            int LenIV = BitConverter.ToInt32(LenBuffer, 0);

            // Only matches the writer's length when this is the key pair whose public half
            // encrypted the stream.
            int inputEncryptedSymmKeyBytes = rsaPrivateKey.KeySize / 8;
            byte[] rsaEncryptedSymmKey = new byte[inputEncryptedSymmKeyBytes];
            input.Read(rsaEncryptedSymmKey, 0, rsaEncryptedSymmKey.Length);

            byte[] rsaDecryptedSymmKey = rsaPrivateKey.Decrypt(rsaEncryptedSymmKey, false);

            /* Read the following from the stream
             * - ecrypted key
             * - the IV
             * - and decrypt the key with the cert.PrivateKey
             */
            symmetricCipher.Key = new byte[LenK];
            byte[] key = new byte[LenK];
            // Takes the first LenK bytes of the decrypted key, e.g. 32 bytes for a 256-bit key.
            Buffer.BlockCopy(rsaDecryptedSymmKey, 0, key, 0, key.Length);
            symmetricCipher.Key = key;
            byte[] IV = new byte[LenIV];
            input.Read(IV, 0, IV.Length);
            symmetricCipher.IV = IV;
        }
    }
}
