// Sustituto de Microsoft.Web.Services3 (WSE 3.0), que ningun registro sirve. Solo tiene los miembros que
// llama el proyecto, con sus firmas reales: aplica a cada peticion SOAP los filtros de salida de la
// politica, escribe la cabecera wsse:Security (Timestamp, tokens y firmas XML) y envia el mensaje como
// MTOM mientras RequireMtom sea true.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3
{
    public enum SoapFilterResult { Continue, Terminate }

    public abstract class SoapFilter
    {
        public abstract SoapFilterResult ProcessMessage(SoapEnvelope envelope);
    }

    public class SoapEnvelope : XmlDocument
    {
        public XmlElement Body { get { return Hijo("Body"); } }

        // La cabecera se crea si el mensaje no la tiene
        public XmlElement Header
        {
            get
            {
                XmlElement header = Hijo("Header");
                if (header == null)
                {
                    header = CreateElement(DocumentElement.Prefix, "Header", DocumentElement.NamespaceURI);
                    DocumentElement.PrependChild(header);
                }
                return header;
            }
        }

        private XmlElement Hijo(string nombre)
        {
            foreach (XmlNode nodo in DocumentElement.ChildNodes)
                if (nodo.LocalName == nombre && nodo.NamespaceURI == DocumentElement.NamespaceURI)
                    return (XmlElement)nodo;
            return null;
        }
    }

    public class WebServicesClientProtocol : SoapHttpClientProtocol
    {
        private Policy policy;

        public bool RequireMtom { get; set; }

        public void SetPolicy(Policy policy)
        {
            this.policy = policy;
        }

        // Mono escribe el mensaje y cierra el flujo antes de pedir la respuesta, y con el flujo abierto ya no
        // se puede cambiar el Content-Type: el mensaje se guarda y se envia en GetWebResponse.
        protected override WebRequest GetWebRequest(Uri uri)
        {
            return new PeticionDiferida(base.GetWebRequest(uri));
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            PeticionDiferida peticion = (PeticionDiferida)request;
            SoapEnvelope envelope = new SoapEnvelope();
            envelope.Load(new MemoryStream(peticion.Mensaje.ToArray()));
            if (policy != null)
                foreach (PolicyAssertion assertion in policy.Assertions)
                {
                    SoapFilter filter = assertion.CreateClientOutputFilter(new FilterCreationContext());
                    // Only client output filters are created here, and their result is discarded.
                    // The response comes back without passing through any client input filter,
                    // whereas WSE also runs the policy's input filters on responses.
                    if (filter != null) filter.ProcessMessage(envelope);
                }
            string xml = envelope.DocumentElement.OuterXml;
            if (RequireMtom)
            {
                string limite = "uuid:" + Guid.NewGuid();
                peticion.Real.ContentType = "multipart/related; type=\"application/xop+xml\"; boundary=\"" + limite +
                    "\"; start=\"<raiz>\"; start-info=\"text/xml\"";
                xml = "--" + limite + "\r\nContent-ID: <raiz>\r\nContent-Transfer-Encoding: 8bit\r\n" +
                      "Content-Type: application/xop+xml; charset=utf-8; type=\"text/xml\"\r\n\r\n" +
                      xml + "\r\n--" + limite + "--\r\n";
            }
            else
                peticion.Real.ContentType = "text/xml; charset=utf-8";
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            using (Stream s = peticion.Real.GetRequestStream())
                s.Write(bytes, 0, bytes.Length);
            return base.GetWebResponse(peticion.Real);
        }

        private class PeticionDiferida : WebRequest
        {
            public readonly WebRequest Real;
            public readonly MemoryStream Mensaje = new MemoryStream();

            public PeticionDiferida(WebRequest real)
            {
                Real = real;
            }

            public override string Method { get { return Real.Method; } set { Real.Method = value; } }
            public override WebHeaderCollection Headers { get { return Real.Headers; } set { Real.Headers = value; } }
            public override string ContentType { get { return Real.ContentType; } set { Real.ContentType = value; } }

            public override Stream GetRequestStream()
            {
                return Mensaje;
            }
        }
    }
}

namespace Microsoft.Web.Services3.Design
{
    public class FilterCreationContext { }

    public abstract class PolicyAssertion
    {
        public abstract SoapFilter CreateClientInputFilter(FilterCreationContext context);
        public abstract SoapFilter CreateClientOutputFilter(FilterCreationContext context);
        public abstract SoapFilter CreateServiceInputFilter(FilterCreationContext context);
        public abstract SoapFilter CreateServiceOutputFilter(FilterCreationContext context);
    }

    public class Policy
    {
        public Collection<PolicyAssertion> Assertions { get; } = new Collection<PolicyAssertion>();
    }
}

namespace Microsoft.Web.Services3.Security
{
    [Flags]
    public enum SignatureOptions { IncludeNone = 0 }

    public class SecurityElementCollection : Collection<MessageSignature> { }

    public class Security
    {
        public SecurityTokenCollection Tokens { get; } = new SecurityTokenCollection();
        public SecurityElementCollection Elements { get; } = new SecurityElementCollection();
    }

    public abstract class SendSecurityFilter : SoapFilter
    {
        internal const string WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        internal const string WSU = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        /// <summary>
        /// serviceActor and isClient are ignored in this stub. In WSE the actor sets the actor of
        /// the Security header it writes.
        /// </summary>
        protected SendSecurityFilter(string serviceActor, bool isClient) { }

        public abstract void SecureMessage(SoapEnvelope envelope, Security security);

        public override SoapFilterResult ProcessMessage(SoapEnvelope envelope)
        {
            Security security = new Security();
            SecureMessage(envelope, security);
            XmlElement cabecera = envelope.CreateElement("wsse", "Security", WSSE);
            envelope.Header.AppendChild(cabecera);
            XmlElement timestamp = Elemento(envelope, "wsu", "Timestamp", WSU, "Timestamp-" + Guid.NewGuid());
            // Only Created is written. WSE's Timestamp also carries Expires, derived from its
            // time-to-live.
            timestamp.AppendChild(Elemento(envelope, "wsu", "Created", WSU, null)).InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            cabecera.AppendChild(timestamp);
            foreach (SecurityToken token in security.Tokens)
                cabecera.AppendChild(token.GetXml(envelope));
            foreach (MessageSignature signature in security.Elements)
                cabecera.AppendChild(signature.Firmar(envelope));
            return SoapFilterResult.Continue;
        }

        internal static XmlElement Elemento(XmlDocument doc, string prefijo, string nombre, string ns, string id)
        {
            XmlElement e = doc.CreateElement(prefijo, nombre, ns);
            if (id != null) e.Attributes.Append(doc.CreateAttribute("wsu", "Id", WSU)).Value = id;
            return e;
        }
    }

    public class SignatureReference
    {
        internal readonly string Uri;

        public SignatureReference(string uri)
        {
            Uri = uri;
        }
    }

    public class MessageSignature
    {
        private readonly List<SignatureReference> referencias = new List<SignatureReference>();

        public MessageSignature(SecurityToken token)
        {
            SigningToken = token;
        }

        public SecurityToken SigningToken { get; set; }
        /// <summary>
        /// The stub stores SignatureOptions, but Firmar never reads it, so only references added
        /// with AddReference are signed. In WSE, options such as IncludeSoapBody or
        /// IncludeTimestamp add those parts to the signature by themselves.
        /// </summary>
        public SignatureOptions SignatureOptions { get; set; }

        public void AddReference(SignatureReference reference)
        {
            referencias.Add(reference);
        }

        // Firma XML (C14N exclusiva) de las referencias con la clave del certificado del token
        internal XmlElement Firmar(SoapEnvelope envelope)
        {
            X509SecurityToken token = (X509SecurityToken)SigningToken;
            SignedXml firma = new SignedXmlWsu(envelope);
            firma.SigningKey = token.Certificate.PrivateKey;
            firma.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            foreach (SignatureReference r in referencias)
            {
                Reference reference = new Reference(r.Uri);
                reference.AddTransform(new XmlDsigExcC14NTransform());
                firma.AddReference(reference);
            }
            XmlElement str = envelope.CreateElement("wsse", "SecurityTokenReference", SendSecurityFilter.WSSE);
            XmlElement referencia = envelope.CreateElement("wsse", "Reference", SendSecurityFilter.WSSE);
            referencia.SetAttribute("URI", "#" + token.Id);
            referencia.SetAttribute("ValueType", X509SecurityToken.X509v3);
            str.AppendChild(referencia);
            firma.KeyInfo.AddClause(new KeyInfoNode(str));
            firma.ComputeSignature();
            return (XmlElement)envelope.ImportNode(firma.GetXml(), true);
        }
    }

    // SignedXml que encuentra los elementos por su wsu:Id
    internal class SignedXmlWsu : SignedXml
    {
        public SignedXmlWsu(XmlDocument document) : base(document) { }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement e = base.GetIdElement(document, idValue);
            if (e != null) return e;
            foreach (XmlElement candidato in document.GetElementsByTagName("*"))
                if (candidato.GetAttribute("Id", SendSecurityFilter.WSU) == idValue) return candidato;
            return null;
        }
    }
}

namespace Microsoft.Web.Services3.Security.Tokens
{
    public enum PasswordOption { SendPlainText = 2 }

    public class SecurityTokenCollection : Collection<SecurityToken> { }

    public abstract class SecurityToken
    {
        public string Id { get; } = "SecurityToken-" + Guid.NewGuid();

        public abstract XmlElement GetXml(XmlDocument document);
    }

    public class X509SecurityToken : SecurityToken
    {
        internal const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

        public X509SecurityToken(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public X509Certificate2 Certificate { get; }

        public override XmlElement GetXml(XmlDocument document)
        {
            XmlElement bst = SendSecurityFilter.Elemento(document, "wsse", "BinarySecurityToken", SendSecurityFilter.WSSE, Id);
            bst.SetAttribute("ValueType", X509v3);
            bst.InnerText = Convert.ToBase64String(Certificate.RawData);
            return bst;
        }
    }

    public class UsernameToken : SecurityToken
    {
        private readonly string username, password;

        /// <summary>
        /// passwordOption is ignored, and the password always goes as PasswordText. WSE sends a
        /// digest for SendHashed, omits the password for SendNone, and adds a Nonce and Created to
        /// the token.
        /// </summary>
        public UsernameToken(string username, string password, PasswordOption passwordOption)
        {
            this.username = username;
            this.password = password;
        }

        public override XmlElement GetXml(XmlDocument document)
        {
            XmlElement ut = SendSecurityFilter.Elemento(document, "wsse", "UsernameToken", SendSecurityFilter.WSSE, Id);
            ut.AppendChild(SendSecurityFilter.Elemento(document, "wsse", "Username", SendSecurityFilter.WSSE, null)).InnerText = username;
            XmlElement pw = SendSecurityFilter.Elemento(document, "wsse", "Password", SendSecurityFilter.WSSE, null);
            pw.SetAttribute("Type", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText");
            pw.InnerText = password;
            ut.AppendChild(pw);
            return ut;
        }
    }
}
