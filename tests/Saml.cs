/*
 * Builds base64 SAML 2.0 responses of the kind an identity provider posts, so the site tests can
 * sign in. Response builds an Assertion with the email as NameID and an optional memberOf
 * attribute. It signs the assertion with the test certificate through Sign, and can wrap it in an
 * EncryptedAssertion through Encrypt for a given certificate. The assertion goes into a Response
 * whose status is Success or Requester. Signing comes before encryption, so the signature ends up
 * inside the encrypted content, and the switches give unsigned, failed or encrypted variants.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace SelraNia.Tests
{
    /// <summary>
    /// Builds the base64 SAML responses that an identity provider posts to ConsumerService.aspx.
    /// </summary>
    public static class Saml
    {
        /// <summary>
        /// A certificate with a private key, kept in Data/saml.pfx in the output folder; the site
        /// tests point the site's settings at the same path.
        /// </summary>
        public static readonly string CertificatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "saml.pfx");
        public static readonly X509Certificate2 Certificate = new X509Certificate2(CertificatePath, "test");

        /// <summary>
        /// email and memberOf are placed into the XML unescaped, so they must not contain markup
        /// characters; a null memberOf leaves out the whole attribute statement. The assertion ID
        /// is fixed as _a, which the reference in Sign points to.
        /// </summary>
        public static string Response(string email, string memberOf, bool success = true, X509Certificate2 encryptFor = null, bool signed = true)
        {
            string assertion = "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_a\" Version=\"2.0\">"
                + "<saml:Subject><saml:NameID>" + email + "</saml:NameID></saml:Subject>"
                + (memberOf == null ? "" : "<saml:AttributeStatement><saml:Attribute Name=\"http://schemas.xmlsoap.org/claims/memberOf\">"
                    + "<saml:AttributeValue>" + memberOf + "</saml:AttributeValue></saml:Attribute></saml:AttributeStatement>")
                + "</saml:Assertion>";
            if (signed)
            {
                assertion = Sign(assertion);
            }
            if (encryptFor != null)
            {
                assertion = "<saml:EncryptedAssertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\">" + Encrypt(assertion, encryptFor) + "</saml:EncryptedAssertion>";
            }
            string response = "<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_r\" Version=\"2.0\">"
                + "<samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:" + (success ? "Success" : "Requester") + "\"/></samlp:Status>"
                + assertion + "</samlp:Response>";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(response));
        }

        private static string Sign(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The private key signs. KeyInfo carries the certificate, so the signature includes
            // the public key needed to check it.
            SignedXml signedXml = new SignedXml(doc) { SigningKey = Certificate.PrivateKey, KeyInfo = new KeyInfo() };
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            // "#_a" selects the assertion root. The enveloped transform keeps the Signature
            // element out of the hash, which is needed because the signature is appended inside
            // that same element.
            Reference reference = new Reference("#_a");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(Certificate));
            signedXml.ComputeSignature();
            // The signature becomes the assertion's last child; ImportNode is needed because the
            // element from GetXml belongs to another document.
            doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc.OuterXml;
        }

        private static string Encrypt(string xml, X509Certificate2 certificate)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // A fresh AES key encrypts the whole assertion element, not only its content, as the
            // false argument gives. Aes.Create defaults to a 256-bit key, which matches the
            // AES-256 method named.
            using (Aes aes = Aes.Create())
            {
                EncryptedData data = new EncryptedData
                {
                    Type = EncryptedXml.XmlEncElementUrl,
                    EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url),
                    CipherData = new CipherData(new EncryptedXml().EncryptData(doc.DocumentElement, aes, false))
                };
                // The AES key is itself encrypted with the certificate's RSA public key using
                // OAEP. It travels in the KeyInfo of the encrypted data, so only the holder of the
                // private key can recover it.
                EncryptedKey key = new EncryptedKey
                {
                    EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSAOAEPUrl),
                    CipherData = new CipherData(EncryptedXml.EncryptKey(aes.Key, (RSA)certificate.PublicKey.Key, true))
                };
                data.KeyInfo.AddClause(new KeyInfoEncryptedKey(key));
                // Only the EncryptedData XML is returned; Response wraps it in an
                // EncryptedAssertion element.
                return data.GetXml().OuterXml;
            }
        }
    }
}
