/*
 * Checks the signed SOAP calls of PlatinoSGRDEServiceProxyWse and the header rewriting done by
 * PlatinoPolicy. The first test sends two calls to a local ServidorSGRDE stub and inspects the
 * content type and envelope it recorded. The second runs the policy on a hand-built envelope, and
 * the last uses a serial that is not in the store.
 */
using System;
using System.Linq;
using System.Xml;
using Microsoft.Web.Services3;
using Stubs;
using Xunit;

namespace ConexionPlatino.Tests
{
    [Collection("Almacen")]
    public class SGRDETests
    {
        private const string WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private static string[] Hijos(XmlNode nodo)
        {
            // Returns qualified names in document order; text nodes would appear as "#text".
            return nodo.ChildNodes.Cast<XmlNode>().Select(n => n.Name).ToArray();
        }

        [Fact]
        public void LlamadaFirmadaAlServicioSGRDE()
        {
            // Arguments are the certificate serial, user, password and two parallel arrays of
            // header names and values, which the stub echoes as name=value pairs.
            PlatinoSGRDEServiceProxyWse proxy = new PlatinoSGRDEServiceProxyWse(Almacen.Serie, "usuario", "clave",
                new string[] { "organismo", "aplicacion" }, new string[] { "ORG1", "APP1" });
            // La direccion viene de Properties.Settings; aqui no hay fichero de configuracion que la cambie
            Assert.Equal("http://servicios.example:8076/sgrde/", proxy.Url);
            // The default address is replaced before the stub starts so the call reaches the local
            // server, which the using block shuts down.
            proxy.Url = "http://127.0.0.1:18077/sgrde/";
            using (ServidorSGRDE servidor = new ServidorSGRDE(proxy.Url))
            {
                Assert.Equal("hola;usuario=usuario;organismo=ORG1;aplicacion=APP1", proxy.procesar("hola"));
                Assert.StartsWith("multipart/related", servidor.UltimoContentType);
                XmlNode header = servidor.UltimoSobre.DocumentElement.FirstChild;
                XmlNode security = header["wsse:Security"];
                // Inside Security the expected order is token, signature, username token, with no
                // Timestamp.
                Assert.Equal(new[] { "wsse:BinarySecurityToken", "Signature", "wsse:UsernameToken" }, Hijos(security));
                Assert.Equal("platino:platinoHeaders", header.LastChild.Name);
                Assert.Equal("ORG1", header.LastChild["platino:organismo"].InnerText);

                // After the first multipart call RequireMtom reads false, and the second call is
                // sent as plain text/xml.
                Assert.False(proxy.RequireMtom);
                Assert.Equal("adios;usuario=usuario;organismo=ORG1;aplicacion=APP1", proxy.procesar("adios"));
                Assert.StartsWith("text/xml", servidor.UltimoContentType);
            }
        }

        [Fact]
        public void PlatinoPolicyQuitaElTimestampYOrdenaLaCabecera()
        {
            SoapEnvelope envelope = new SoapEnvelope();
            envelope.LoadXml(
                "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Header>" +
                "<platino:platinoHeaders xmlns:platino='urn:p'/>" +
                "<wsse:Security xmlns:wsse='" + WSSE + "' xmlns:wsu='urn:u'><wsu:Timestamp/><wsse:BinarySecurityToken/>" +
                "<wsse:UsernameToken/><Signature xmlns='http://www.w3.org/2000/09/xmldsig#'><SignedInfo>" +
                "<CanonicalizationMethod/><Reference URI='#Timestamp-1'/><Reference URI='#Id-1'/></SignedInfo>" +
                "<SignatureValue/></Signature></wsse:Security><Otra/></soap:Header><soap:Body/></soap:Envelope>");

            // The policy returns Continue after removing the Timestamp and its SignedInfo
            // Reference, reordering the Security children, and moving platinoHeaders after the
            // other header elements.
            Assert.Equal(SoapFilterResult.Continue, new PlatinoPolicy().ProcessMessage(envelope));

            XmlNode security = envelope.Header["wsse:Security"];
            Assert.Equal(new[] { "wsse:BinarySecurityToken", "Signature", "wsse:UsernameToken" }, Hijos(security));
            Assert.Equal(new[] { "CanonicalizationMethod", "Reference" }, Hijos(security["Signature"]["SignedInfo"]));
            Assert.Equal("#Id-1", security["Signature"]["SignedInfo"]["Reference"].GetAttribute("URI"));
            Assert.Equal(new[] { "wsse:Security", "Otra", "platino:platinoHeaders" }, Hijos(envelope.Header));
        }

        [Fact]
        public void CertificadoQueNoEstaEnElAlmacen()
        {
            // The constructor accepts an unknown serial; the failure comes at call time with the
            // serial in the exception message.
            PlatinoSGRDEServiceProxyWse proxy = new PlatinoSGRDEServiceProxyWse("0BADC0DE", "usuario", "clave", new string[0], new string[0]);
            Exception e = Assert.ThrowsAny<Exception>(() => proxy.procesar("hola"));
            Assert.Contains("0BADC0DE", e.Message);
        }
    }
}
