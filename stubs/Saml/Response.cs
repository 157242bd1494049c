// Stand-in for ComponentPro.Saml2's Response, Assertion, EncryptedAssertion, Subject, NameId, AttributeStatement
// and Attribute (a commercial SAML library that no registry serves): reads a SAML 2.0 response posted with the
// HTTP-POST binding, decrypts encrypted assertions (XML encryption) and checks assertion signatures.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web;
using System.Xml;
using ComponentPro.Saml;

namespace ComponentPro.Saml2
{
    public class Response : SamlObject
    {
        private readonly XmlElement element;

        public Response(XmlElement element)
        {
            this.element = element;
        }

        public string RelayState { get; private set; }

        public static Response Create(HttpRequest request)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(request.Form["SAMLResponse"])));
            return new Response(doc.DocumentElement) { RelayState = request.Form["RelayState"] };
        }

        public override XmlElement GetXml()
        {
            return this.element;
        }

        public bool IsSuccess()
        {
            XmlElement code = Children(this.element, "Status", ProtocolNamespace).SelectMany(s => Children(s, "StatusCode", ProtocolNamespace)).FirstOrDefault();
            return code != null && code.GetAttribute("Value") == "urn:oasis:names:tc:SAML:2.0:status:Success";
        }

        public List<Assertion> GetAssertions()
        {
            return Children(this.element, "Assertion").Select(e => new Assertion(e)).ToList();
        }

        public List<EncryptedAssertion> GetEncryptedAssertions()
        {
            return Children(this.element, "EncryptedAssertion").Select(e => new EncryptedAssertion(e)).ToList();
        }

        public EncryptedAssertion GetEncryptedAssertion()
        {
            return this.GetEncryptedAssertions().FirstOrDefault();
        }
    }

    public class EncryptedAssertion : SamlObject
    {
        private readonly XmlElement element;

        public EncryptedAssertion(XmlElement element)
        {
            this.element = element;
        }

        public override XmlElement GetXml()
        {
            return this.element;
        }

        /// <summary>
        /// Decrypts the assertion: the symmetric (AES) key is wrapped with the RSA key of the certificate.
        /// </summary>
        public Assertion Decrypt(X509Certificate2 certificate)
        {
            EncryptedData data = new EncryptedData();
            data.LoadXml(Children(this.element, "EncryptedData", EncryptedXml.XmlEncNamespaceUrl).First());
            EncryptedKey key = new EncryptedKey();
            key.LoadXml((XmlElement)this.element.GetElementsByTagName("EncryptedKey", EncryptedXml.XmlEncNamespaceUrl)[0]);
            bool useOaep = key.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl;
            using (Aes aes = Aes.Create())
            {
                aes.Key = EncryptedXml.DecryptKey(key.CipherData.CipherValue, (RSA)certificate.PrivateKey, useOaep);
                XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(Encoding.UTF8.GetString(new EncryptedXml().DecryptData(data, aes)));
                return new Assertion(doc.DocumentElement);
            }
        }
    }

    public class Assertion : SamlObject
    {
        private readonly XmlElement element;

        public Assertion(XmlElement element)
        {
            this.element = element;
            this.Subject = Children(element, "Subject").Select(e => new Subject(e)).FirstOrDefault();
            this.AttributeStatements = Children(element, "AttributeStatement").Select(e => new AttributeStatement(e)).ToList();
        }

        public Subject Subject { get; private set; }
        public List<AttributeStatement> AttributeStatements { get; private set; }

        public override XmlElement GetXml()
        {
            return this.element;
        }

        public bool IsSigned()
        {
            return this.Signature() != null;
        }

        /// <summary>
        /// Checks the assertion's XML signature with the key that the signature carries.
        /// </summary>
        public bool Validate()
        {
            SignedXml signedXml = new SignedXml(this.element);
            signedXml.LoadXml(this.Signature());
            return signedXml.CheckSignature();
        }

        private XmlElement Signature()
        {
            return Children(this.element, "Signature", SignedXml.XmlDsigNamespaceUrl).FirstOrDefault();
        }
    }

    public class Subject
    {
        public Subject(XmlElement element)
        {
            this.NameId = SamlObject.Children(element, "NameID").Select(e => new NameId { NameIdentifier = e.InnerText.Trim() }).FirstOrDefault();
        }

        public NameId NameId { get; private set; }
    }

    public class NameId
    {
        public string NameIdentifier { get; set; }
    }

    public class AttributeStatement
    {
        public AttributeStatement(XmlElement element)
        {
            this.Attributes = SamlObject.Children(element, "Attribute").Select(e => new Attribute
            {
                Name = e.GetAttribute("Name"),
                Values = SamlObject.Children(e, "AttributeValue").Select(v => v.InnerText).ToList()
            }).ToList();
        }

        public List<Attribute> Attributes { get; private set; }
    }

    public class Attribute
    {
        public string Name { get; set; }
        public List<string> Values { get; set; }
    }
}
