/*
 * Accepts a presented X.509 certificate only when its public key parameters and key value match
 * byte for byte those of the certificate held since construction; otherwise it throws
 * SecurityTokenValidationException.
 */
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;

namespace Jalvaro.Security {
  public sealed class JalvaroX509CertificateValidator : X509CertificateValidator {
    private readonly X509Certificate2 certificate;

    public JalvaroX509CertificateValidator(X509Certificate2 certificate, string id) {
      this.certificate = certificate;
    }

    public override void Validate(X509Certificate2 validate) {
      JalvaroX509CertificateValidator.CompareArrays(this.certificate.PublicKey.EncodedParameters.RawData,
        validate.PublicKey.EncodedParameters.RawData);
      JalvaroX509CertificateValidator.CompareArrays(this.certificate.PublicKey.EncodedKeyValue.RawData,
        validate.PublicKey.EncodedKeyValue.RawData);
    }

    /// <summary>
    /// Checks lengths first so the loop, running from the last byte down, never indexes past either
    /// array; lengths 3 and 4 throw before any byte is read.
    /// </summary>
    public static void CompareArrays(byte[] expected, byte[] actual) {
      if(expected.Length != actual.Length) {
        throw new SecurityTokenValidationException("Certificate mustn't have changed.");
      }

      for(int i = expected.Length - 1;i >= 0;i--) {
        if(actual[i] != expected[i]) {
          throw new SecurityTokenValidationException("Certificate mustn't have changed.");
        }
      }
    }
  }
}
