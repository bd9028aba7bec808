namespace Jalvaro.Security
{
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;




    /// <summary>
    /// Provides i/o methods wrapping the <see cref="Encryption"/> methods that encrypt/decrypt in files.
    /// Additionally, this class also provides signing/verifying methods ensuring data integrity.
    /// </summary>
    public class SecureFile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecureFile"/> class.
        /// </summary>
        public SecureFile()
            : base()
        {
        }


        /// <summary>
        /// Signs the message with the private key of <paramref name="certificate"/>.
        /// </summary>
        /// <param name="message">
        /// The message to sign.
        /// </param>
        /// <param name="certificate">
        /// The certificate to sign with.
        /// </param>
        /// <returns>
        /// The computed signature of the <paramref name="message"/>
        /// </returns>
        public static byte[] Sign(byte[] message, X509Certificate2 certificate)
        {
            // Exports private parameters, so the certificate's key must be exportable, or
            // ExportParameters throws.
            byte[] signature;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(((RSACryptoServiceProvider)certificate.PrivateKey).ExportParameters(true));
                // The second argument selects the hash algorithm by name. Verify must pass exactly
                // the same value, or every signature fails to verify.
                signature = rsa.SignData(message, Encryption.DefaultEncoding.GetString(new byte[] { 24, 116, 106, 117, 115, 116, 111, 114, 77, 116, 101, 109, 101, 101, 116, 116, 115 }));
            }

            return signature;
        }

        /// <summary>
        /// Verifies whether the <paramref name="message"/> with <paramref name="signature"/> matches the one made by
        /// the private key of <paramref name="certificate"/>.
        /// </summary>
        /// <param name="message">
        /// The message to check the signature for.
        /// </param>
        /// <param name="signature">
        /// The signature of <paramref name="message"/>
        /// </param>
        /// <param name="certificate">
        /// The certificate to check with.
        /// </param>
        /// <returns>
        /// <c>true</c> if <paramref name="message"/> has been signed with the private key of <paramref name="certificate"/> and thus matches <paramref name="signature"/>.
        /// <c>false</c> otherwise.
        /// </returns>
        public static bool Verify(byte[] message, byte[] signature, X509Certificate2 certificate)
        {
            bool isTrusted;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Only public parameters are needed, so any certificate holding the signer's
                // public key can verify.
                rsa.ImportParameters(((RSACryptoServiceProvider)certificate.PublicKey.Key).ExportParameters(false));
                // Must use the same hash argument as Sign.
                isTrusted = rsa.VerifyData(message, Encryption.DefaultEncoding.GetString(new byte[] { 24, 116, 106, 117, 115, 116, 111, 114, 77, 116, 101, 109, 101, 101, 116, 116, 115 }), signature);
            }

            return isTrusted;
        }


        /// <summary>
        /// Signs an XML file <paramref name="filename"/> with the private key of <paramref name="certificate"/>.
        /// </summary>
        /// <param name="filename">
        /// The file of the XML file to sign which will be used to read the XML from and also to write to.
        /// </param>
        /// <param name="certificate">
        /// The certificate with which the signature will be streamed in the XML tree.
        /// </param>
        public static void SignXmlFile(string filename, X509Certificate2 certificate)
        {
            XmlDocument document = new XmlDocument();

            // Overwrites the file in place. Any earlier first Signature element is replaced by
            // Sign.
            document.Load(filename);
            Sign(ref document, certificate);
            document.Save(filename);
        }

        /// <summary>
        /// Verifies whether the signed XML file <paramref name="filename"/> was signed with the private key
        /// of <paramref name="certificate"/>.
        /// </summary>
        /// <param name="filename">
        /// The file of the signed XML file.
        /// </param>
        /// <param name="certificate">
        /// The certificate with which this XML may have been signed.
        /// </param>
        /// <returns>
        /// <c>true</c> if this XML was signed by <paramref name="certificate"/>.
        /// <c>false</c> otherwise.
        /// </returns>
        public static bool VerifyXmlFile(string filename, X509Certificate2 certificate)
        {
            XmlDocument document = new XmlDocument();

            document.Load(filename);

            // The signature stays in the loaded document and nothing is saved back to the file.
            return Verify(ref document, false, certificate);
        }


        /// <summary>
        /// Signs a XML object with the private key of the <paramref name="certificate"/> and includes
        /// this signature in its own signature tag.
        /// </summary>
        /// <param name="document">
        /// The document to sign.
        /// </param>
        /// <param name="certificate">
        /// The certificate with which the <paramref name="document"/> should be signed by.
        /// </param>
        public static void Sign(ref XmlDocument document, X509Certificate2 certificate)
        {
            // Only the first element named Signature anywhere in the document is taken.
            // RemoveChild throws ArgumentException unless it is a direct child of the root.
            XmlElement element = document.GetElementsByTagName("Signature")[0] as XmlElement;

            // Remove already existing signatures
            if (element != null)
            {
                document.DocumentElement.RemoveChild(element);
            }

            SignedXml signedXml = new SignedXml(document);
            signedXml.SigningKey = certificate.PrivateKey;

            // An empty URI references the whole document.
            Reference reference = new Reference("");
            // The enveloped transform leaves the Signature element out of the digest, so appending
            // it after ComputeSignature keeps the digest valid.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            // Appended as the last child of the root element, where Verify finds it by tag name.
            document.DocumentElement.AppendChild(signedXml.GetXml());
        }

        /// <summary>
        /// Verifies the signature of a document.
        /// </summary>
        /// <param name="document">
        /// The document to verify the signature of.
        /// </param>
        /// <param name="removeSignature">
        /// Whether the signature should be removed when verifying has been completed.
        /// </param>
        /// <param name="certificate">
        /// The certificate to verify with.
        /// </param>
        /// <returns>
        /// <c>true</c> if the document has been signed by the given <paramref name="certificate"/>.
        /// <c>false</c> otherwise.
        /// </returns>
        public static bool Verify(ref XmlDocument document, bool removeSignature, X509Certificate2 certificate)
        {
            SignedXml signature = new SignedXml(document);
            XmlElement element = document.GetElementsByTagName("Signature")[0] as XmlElement;
            // A document without a Signature element verifies as false.
            bool result = false;

            if (element != null)
            {
                if (removeSignature)
                {
                    // The enveloped transform already excludes the Signature element from the
                    // digest, so removing it before checking does not change the result.
                    document.DocumentElement.RemoveChild(element);
                }

                signature.LoadXml(element);
                // Checks against the given certificate's public key, not against any key carried
                // in the signature's KeyInfo.
                result = signature.CheckSignature(certificate.PublicKey.Key);
            }

            return result;
        }


        /// <summary>
        /// Encrypts a file.
        /// </summary>
        /// <param name="inFile"> 
        /// The file to encrypt. 
        /// </param>
        /// <param name="outFile">
        /// The file to write the encrypted file to. 
        /// </param>
        /// <param name="certificate">
        /// The certificate to encrypt with.
        /// </param>
        public static void Encrypt(string inFile, string outFile, X509Certificate2 certificate)
        {
            // CreateNew throws IOException if outFile already exists.
            using (FileStream outStream = new FileStream(outFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                using (FileStream inStream = File.OpenRead(inFile))
                {
                    Encryption.EncryptRijndael(inStream, outStream, certificate);
                }
            }
        }

        /// <summary>
        /// Decrypts a file.
        /// </summary>
        /// <param name="inFile"> 
        /// The file to decrypt. 
        /// </param>
        /// <param name="outFile">
        /// The file to write the decrypted file to. 
        /// </param>
        /// <param name="certificate">
        /// The certificate to decrypt with.
        /// </param>
        public static void Decrypt(string inFile, string outFile, X509Certificate2 certificate)
        {
            using (FileStream inStream = new FileStream(inFile, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // File.Create overwrites an existing outFile.
                using (FileStream outStream = File.Create(outFile))
                {
                    Encryption.DecryptRijndael(inStream, outStream, certificate);
                }
            }
        }


        /// <summary>
        /// Encrypts an input stream and writes it to a file.
        /// </summary>
        /// <param name="inData">
        /// The input stream to read from.
        /// </param>
        /// <param name="outFile">
        /// The file to write the encrypted data to.
        /// </param>
        /// <param name="certificate">
        /// The certificate to encrpyt with.
        /// </param>
        public static void Encrypt(Stream inData, string outFile, X509Certificate2 certificate)
        {
            // FileMode.Create overwrites outFile. inData is closed when the CryptoStream in
            // Transform is disposed.
            using (FileStream outStream = new FileStream(outFile, FileMode.Create, FileAccess.Write))
            {
                Encryption.EncryptRijndael(inData, outStream, certificate);
            }
        }


        /// <summary>
        /// Decrypts an input file.
        /// </summary>
        /// <param name="inFile">
        /// The file that contains encrypted data.
        /// </param>
        /// <param name="certificate">
        /// The certificate to decrypt with.
        /// </param>
        /// <returns>
        /// The decrypted input stream.
        /// </returns>
        public static Stream Decrypt(string inFile, X509Certificate2 certificate)
        {
            // The caller owns and must dispose the returned stream.
            MemoryStream outStreamDecrypted = new MemoryStream();

            using (FileStream inStream = new FileStream(inFile, FileMode.Open, FileAccess.Read))
            {
                Encryption.DecryptRijndael(inStream, outStreamDecrypted, certificate);
                // Rewound so the caller reads from the first decrypted byte.
                outStreamDecrypted.Position = 0;
            }

            return outStreamDecrypted;
        }
    }
}
