/*
 * Plugs into the WSE policy pipeline as an assertion whose only filter is for the client's
 * outgoing messages. CreateClientOutputFilter gives a nested filter a reference back to the
 * assertion. When SecureMessage runs for each request, that filter reads the stored serial number,
 * credentials, signature options and header name/value arrays. SecureMessage adds an X509 token
 * and a UsernameToken, marks the Body with a fresh wsu:Id and queues its signature, then appends
 * the Platino headers element to the SOAP Header. The other three factories return null, so
 * responses and the service side get no filter.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

namespace ConexionPlatino
{
    /// <summary>
    /// Firma la peticion con el certificado del usuario, añade su UsernameToken y las cabeceras platino:platinoHeaders.
    /// </summary>
    public class PlatinoSecurityAssertion : PolicyAssertion
    {
        private const string WSU = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string PLATINO = "urn:platino:headers";

        private string sUserSerialNumber;
        private string sUsernameToken;
        private string sPasswordUsernameToken;
        private SignatureOptions opciones;
        private String[] nombre;
        private String[] valores;

        /// <summary>
        /// nombre and valores are paired by index. SecureMessage loops over nombre's length, so
        /// nombre must not be null and valores needs at least as many entries.
        /// </summary>
        public PlatinoSecurityAssertion(string sUserSerialNumber, string sUsernameToken, string sPasswordUsernameToken, SignatureOptions opciones, String[] nombre, String[] valores)
        {
            this.sUserSerialNumber = sUserSerialNumber;
            this.sUsernameToken = sUsernameToken;
            this.sPasswordUsernameToken = sPasswordUsernameToken;
            this.opciones = opciones;
            this.nombre = nombre;
            this.valores = valores;
        }

        public override SoapFilter CreateClientInputFilter(FilterCreationContext context)
        {
            return null;
        }

        public override SoapFilter CreateClientOutputFilter(FilterCreationContext context)
        {
            return new PlatinoSecurityFilter(this);
        }

        public override SoapFilter CreateServiceInputFilter(FilterCreationContext context)
        {
            return null;
        }

        public override SoapFilter CreateServiceOutputFilter(FilterCreationContext context)
        {
            return null;
        }

        private class PlatinoSecurityFilter : SendSecurityFilter
        {
            private PlatinoSecurityAssertion ass;

            public PlatinoSecurityFilter(PlatinoSecurityAssertion ass) : base("", true)
            {
                this.ass = ass;
            }

            public override void SecureMessage(SoapEnvelope envelope, Security security)
            {
                // buscamos el certificado del usuario en local por su numero de serie
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // The search by serial number passes validOnly false, so a certificate is found
                // even if it is expired or not trusted. When several match, the first one signs.
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection collection =
                   store.Certificates.Find(X509FindType.FindBySerialNumber, ass.sUserSerialNumber, false);
                if (collection.Count == 0)
                    throw new Exception("No se encuentra el certificado con numero de serie " + ass.sUserSerialNumber);
                X509SecurityToken token = new X509SecurityToken(collection[0]);
                security.Tokens.Add(token);
                security.Tokens.Add(new UsernameToken(ass.sUsernameToken, ass.sPasswordUsernameToken, PasswordOption.SendPlainText));

                // Se firma el Body, identificado por su wsu:Id
                string id = "Id-" + Guid.NewGuid();
                // The attribute must be on the Body before the signature is built, because the
                // "#Id-..." reference resolves to it. A new GUID per message keeps the Id unique
                // within the envelope.
                XmlAttribute attrId = envelope.CreateAttribute("wsu", "Id", WSU);
                attrId.Value = id;
                envelope.Body.Attributes.Append(attrId);
                MessageSignature sig = new MessageSignature(token);
                sig.SignatureOptions = ass.opciones;
                sig.AddReference(new SignatureReference("#" + id));
                security.Elements.Add(sig);

                // Cabeceras Platino: un nodo por nombre con su valor
                XmlElement platinoHeaders = envelope.CreateElement("platino", "platinoHeaders", PLATINO);
                // Each name becomes an element in the urn:platino:headers namespace, with the
                // matching value as its text. For example, nombre {"organismo"} and valores
                // {"ORG1"} give <platino:organismo>ORG1</platino:organismo> inside platinoHeaders.
                for (int i = 0; i < ass.nombre.Length; i++)
                    platinoHeaders.AppendChild(envelope.CreateElement("platino", ass.nombre[i], PLATINO)).InnerText = ass.valores[i];
                // The signature holds only the Body reference, so these headers are sent but not
                // covered by it.
                envelope.Header.AppendChild(platinoHeaders);
            }
        }
    }
}
