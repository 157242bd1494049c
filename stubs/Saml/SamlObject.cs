// Stand-in for the commercial ComponentPro SAML library (ComponentPro.Saml, the part that both SAML
// namespaces share), which no registry serves: the XML namespaces and the base of every SAML object.
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ComponentPro.Saml
{
    public abstract class SamlObject
    {
        public const string AssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";
        public const string ProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";

        public abstract XmlElement GetXml();

        internal static IEnumerable<XmlElement> Children(XmlElement parent, string localName, string ns = AssertionNamespace)
        {
            return parent.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == localName && e.NamespaceURI == ns);
        }
    }
}
