// Sustituto del servidor SGRDE, que aqui no se puede alcanzar: un HttpListener en la direccion dada que
// lee la peticion (texto o MTOM), comprueba su firma con el certificado del BinarySecurityToken y responde
// en text/xml con una cadena hecha de la peticion; sin una firma valida responde un SOAP Fault.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Web.Services3.Security;

namespace Stubs
{
    public class ServidorSGRDE : IDisposable
    {
        private const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpListener listener = new HttpListener();

        // Ultimo sobre recibido y su Content-Type
        public XmlDocument UltimoSobre { get; private set; }
        public string UltimoContentType { get; private set; }

        public ServidorSGRDE(string url)
        {
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        private void Atender()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                string mensaje = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                UltimoContentType = ctx.Request.ContentType;
                if (UltimoContentType.StartsWith("multipart/related"))
                {
                    // El sobre es la parte raiz del paquete MTOM
                    int inicio = mensaje.IndexOf("\r\n\r\n") + 4;
                    mensaje = mensaje.Substring(inicio, mensaje.IndexOf("\r\n--", inicio) - inicio);
                }
                XmlDocument sobre = new XmlDocument();
                sobre.PreserveWhitespace = true;
                sobre.LoadXml(mensaje);
                UltimoSobre = sobre;
                string respuesta;
                try { respuesta = Responder(sobre); }
                catch (Exception e)
                {
                    ctx.Response.StatusCode = 500;
                    respuesta = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" +
                                Escapar(e.Message) + "</faultstring></soap:Fault>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" +
                                                      SOAP + "\"><soap:Body>" + respuesta + "</soap:Body></soap:Envelope>");
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private static string Responder(XmlDocument sobre)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(sobre.NameTable);
            ns.AddNamespace("soap", SOAP);
            ns.AddNamespace("wsse", SendSecurityFilter.WSSE);
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement bst = (XmlElement)sobre.SelectSingleNode("//wsse:Security/wsse:BinarySecurityToken", ns);
            XmlElement firma = (XmlElement)sobre.SelectSingleNode("//wsse:Security/ds:Signature", ns);
            if (bst == null || firma == null) throw new Exception("La peticion no esta firmada");
            SignedXmlWsu signedXml = new SignedXmlWsu(sobre);
            signedXml.LoadXml(firma);
            if (!signedXml.CheckSignature(new X509Certificate2(Convert.FromBase64String(bst.InnerText)), true))
                throw new Exception("La firma de la peticion no es valida");

            // Respuesta de la operacion: su parametro, el usuario y las cabeceras Platino
            XmlElement operacion = (XmlElement)sobre.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);
            StringBuilder texto = new StringBuilder(operacion.InnerText);
            texto.Append(";usuario=").Append(sobre.SelectSingleNode("//wsse:UsernameToken/wsse:Username", ns).InnerText);
            foreach (XmlNode cabecera in sobre.SelectNodes("/soap:Envelope/soap:Header/*[local-name()='platinoHeaders']/*", ns))
                texto.Append(';').Append(cabecera.LocalName).Append('=').Append(cabecera.InnerText);
            string nombre = operacion.LocalName;
            return "<" + nombre + "Response xmlns=\"" + operacion.NamespaceURI + "\"><" + nombre + "Result>" +
                   Escapar(texto.ToString()) + "</" + nombre + "Result></" + nombre + "Response>";
        }

        private static string Escapar(string texto)
        {
            return System.Security.SecurityElement.Escape(texto);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
