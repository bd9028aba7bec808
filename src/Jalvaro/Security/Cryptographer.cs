using System.Security.Cryptography;
using System.Text;

namespace Jalvaro.Security
{
    /// <summary>
    /// Encrypts and decrypts the values of items marked Encrypt. The item's path is passed as the
    /// salt, so a value decrypts only under the path it was encrypted for.
    /// </summary>
    public abstract class Cryptographer
    {
        // Id of the container that holds key material; stores never write it.
        public const string Key = "Cryptographer";

        public abstract string Encrypt(object value, string salt);

        public abstract string Decrypt(string text, string salt, Encoding encoding);
    }

    /// <summary>
    /// A cryptographer on the data protection API, in the given scope, with optional entropy.
    /// </summary>
    public class ProtectedDataCryptographer : Cryptographer
    {
        private readonly DataProtectionScope scope;
        private readonly string entropy;

        public ProtectedDataCryptographer(DataProtectionScope scope, string entropy)
        {
            this.scope = scope;
            this.entropy = entropy;
        }

        public override string Encrypt(object value, string salt)
        {
            return Encryption.Encrypt(value.ToString(), scope, entropy + salt);
        }

        public override string Decrypt(string text, string salt, Encoding encoding)
        {
            return Encryption.Decrypt(text, scope, entropy + salt, encoding);
        }
    }
}
