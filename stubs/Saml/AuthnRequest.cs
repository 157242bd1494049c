// Stand-in for ComponentPro.Saml2's AuthnRequest, Issuer and NameIdPolicy (a commercial SAML library that no
// registry serves): builds a SAML 2.0 AuthnRequest and sends it with the HTTP-POST binding.
using System;
using System.Text;
using System.Web;
using System.Xml;
using ComponentPro.Saml;

namespace ComponentPro.Saml2
{
    public class Issuer
    {
        public Issuer(string value)
        {
            this.Value = value;
        }

        public string Value { get; private set; }
    }

    public class NameIdPolicy
    {
        public NameIdPolicy(string format, string spNameQualifier, bool allowCreate)
        {
            this.Format = format;
            this.SpNameQualifier = spNameQualifier;
            this.AllowCreate = allowCreate;
        }

        public string Format { get; private set; }
        public string SpNameQualifier { get; private set; }
        public bool AllowCreate { get; private set; }
    }

    public class AuthnRequest : SamlObject
    {
        public string Destination { get; set; }
        public Issuer Issuer { get; set; }
        public bool ForceAuthn { get; set; }
        public NameIdPolicy NameIdPolicy { get; set; }

        public override XmlElement GetXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement request = doc.CreateElement("samlp", "AuthnRequest", ProtocolNamespace);
            request.SetAttribute("ID", "_" + Guid.NewGuid().ToString("N"));
            request.SetAttribute("Version", "2.0");
            request.SetAttribute("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            request.SetAttribute("Destination", this.Destination);
            request.SetAttribute("ForceAuthn", this.ForceAuthn ? "true" : "false");
            doc.AppendChild(request);
            if (this.Issuer != null)
            {
                request.AppendChild(doc.CreateElement("saml", "Issuer", AssertionNamespace)).InnerText = this.Issuer.Value;
            }
            if (this.NameIdPolicy != null)
            {
                XmlElement policy = doc.CreateElement("samlp", "NameIDPolicy", ProtocolNamespace);
                if (this.NameIdPolicy.Format != null)
                {
                    policy.SetAttribute("Format", this.NameIdPolicy.Format);
                }
                if (this.NameIdPolicy.SpNameQualifier != null)
                {
                    policy.SetAttribute("SPNameQualifier", this.NameIdPolicy.SpNameQualifier);
                }
                policy.SetAttribute("AllowCreate", this.NameIdPolicy.AllowCreate ? "true" : "false");
                request.AppendChild(policy);
            }
            return request;
        }

        /// <summary>
        /// Writes an HTML form that posts the request (SAMLRequest) and the relay state to url as soon as it
        /// loads. The request is not ended: the rest of the page's output is suppressed instead.
        /// </summary>
        public void SendHttpPost(HttpResponse response, string url, string relayState)
        {
            string samlRequest = Convert.ToBase64String(Encoding.UTF8.GetBytes(this.GetXml().OuterXml));
            response.Clear();
            response.ContentType = "text/html";
            response.Write("<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">"
                + "<input type=\"hidden\" name=\"SAMLRequest\" value=\"" + samlRequest + "\"/>"
                + "<input type=\"hidden\" name=\"RelayState\" value=\"" + HttpUtility.HtmlAttributeEncode(relayState) + "\"/>"
                + "<noscript><input type=\"submit\" value=\"Continue\"/></noscript></form></body></html>");
            response.Flush();
            response.SuppressContent = true;
        }
    }
}
