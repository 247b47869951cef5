/*
 * Exercises the signing helpers of UtilidadesPLatino against the certificates held by the shared
 * Almacen fixture. It covers enveloped XML signatures over a file and their validation after the
 * content, the signature value or the key is tampered with, and the signature files that gather
 * several signatures. It also covers the details read back from a signature, PKCS#7 message
 * signing, MD5 hashes in Base64 and certificate selection by issuer. The constructor gives each
 * test its own temporary directory holding one small document, and Dispose deletes that directory
 * with everything the test wrote beside the document.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace ConexionPlatino.Tests
{
    [Collection("Almacen")]
    public class FirmaTests : IDisposable
    {
        /// <summary>
        /// Issuer filter that matches the fixture's Certificado, whose serial is Almacen.Serie as
        /// the selection test shows.
        /// </summary>
        private const string Filtro = "AC PRUEBAS PLATINO";
        private readonly Almacen almacen;
        private readonly UtilidadesPLatino util = new UtilidadesPLatino();
        private readonly string fichero;

        public FirmaTests(Almacen almacen)
        {
            this.almacen = almacen;
            // A GUID-named directory keeps the document and its derived ".firmas", "_firmado" and
            // "_sign" files apart from other tests.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            fichero = Path.Combine(dir, "doc.txt");
            File.WriteAllText(fichero, "Documento de prueba");
        }

        public void Dispose()
        {
            Directory.Delete(Path.GetDirectoryName(fichero), true);
        }

        private static string Serie(XmlElement firma)
        {
            // The XmlElement indexer returns null for a missing child, so a signature without this
            // KeyInfo path makes this throw NullReferenceException instead of returning a value.
            return firma["KeyInfo"]["X509Data"]["X509IssuerSerial"]["X509SerialNumber"].InnerText;
        }

        private static int Firmas(string fichero)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fichero);
            // GetElementsByTagName matches the qualified name, so only unprefixed Signature
            // elements anywhere in the file are counted.
            return doc.GetElementsByTagName("Signature").Count;
        }

        [Fact]
        public void FirmaConElCertificadoDadoOElegidoDelAlmacen()
        {
            // Three ways to pick the signer: a certificate passed directly with no filter, no
            // certificate plus an issuer filter, and a filter that matches nothing, which must
            // return null rather than throw.
            XmlElement dada = util.FirmarFicheroEnveloped(fichero, almacen.Otro, null);
            Assert.True(util.ValidarFirmaFicheroEnveloped(dada.OuterXml, fichero, almacen.Otro));

            XmlElement elegida = util.FirmarFicheroEnveloped(fichero, null, new string[] { Filtro });
            // The serial recorded in the signature shows which certificate the filter picked, and
            // validating against almacen.Certificado confirms it.
            Assert.Equal("1662464807271717056878", Serie(elegida));
            Assert.True(util.ValidarFirmaFicheroEnveloped(elegida.OuterXml, fichero, almacen.Certificado));

            Assert.Null(util.FirmarFicheroEnveloped(fichero, null, new string[] { "NINGUNA AC" }));
        }

        [Fact]
        public void ValidaSoloLosBytesFirmadosConSuFirma()
        {
            string firma = util.FirmarFicheroEnveloped(fichero, almacen.Certificado, null).OuterXml;
            byte[] bytes = File.ReadAllBytes(fichero);
            // A null certificate makes validation use the certificate carried inside the
            // signature.
            Assert.True(util.ValidarFirmaEnveloped(firma, bytes, null));

            // Flipping the low bit of the first byte alters the content; the second XOR restores
            // it so the following checks run on the original bytes.
            bytes[0] ^= 1;
            Assert.False(util.ValidarFirmaEnveloped(firma, bytes, almacen.Certificado));
            bytes[0] ^= 1;

            XmlDocument rota = new XmlDocument();
            rota.LoadXml(firma);
            XmlNode valor = rota.GetElementsByTagName("SignatureValue")[0];
            // Overwriting the first Base64 character of SignatureValue corrupts the value while
            // keeping the XML well formed.
            valor.InnerText = "A" + valor.InnerText.Substring(1);
            Assert.False(util.ValidarFirmaEnveloped(rota.OuterXml, bytes, almacen.Certificado));
            Assert.False(util.ValidarFirmaEnveloped("<no-es-firma/>", bytes, null));

            // Sin certificado dado se comprueba con el certificado de la firma, no con otra clave que lleve
            XmlDocument otra = new XmlDocument();
            otra.LoadXml(util.FirmarFicheroEnveloped(fichero, almacen.Otro, null).OuterXml);
            // The signature was made with Otro, so after this swap the embedded certificate is
            // Certificado while the KeyValue written next holds Otro's public key, which still
            // matches the signature value.
            otra.GetElementsByTagName("X509Certificate")[0].InnerText = Convert.ToBase64String(almacen.Certificado.RawData);
            XmlNode clave = otra.GetElementsByTagName("KeyValue")[0];
            clave.ParentNode.ReplaceChild(otra.ImportNode(new RSAKeyValue((RSA)almacen.Otro.PublicKey.Key).GetXml(), true), clave);
            // A true result here would mean KeyValue was used; false shows the embedded
            // certificate decides.
            Assert.False(util.ValidarFirmaEnveloped(otra.OuterXml, bytes, null));
        }

        [Fact]
        public void FicheroDeFirmasCreaAnadeYSustituyeAlMismoFirmante()
        {
            string firmas = fichero + ".firmas";
            XmlElement primera = util.FirmarFicheroEnveloped(fichero, almacen.Certificado, null);
            XmlElement otra = util.FirmarFicheroEnveloped(fichero, almacen.Otro, null);

            // Trace of the two flags: true,false starts a file with 1 signature; false,true adds
            // Otro's for 2; a fresh Certificado signature with false,true keeps 2 because it
            // replaces that signer's entry; false,false appends even a duplicate for 3; true,false
            // again leaves only 1.
            Assert.True(util.CreateFicheroSignature(firmas, primera, true, false));
            Assert.Equal(1, Firmas(firmas));
            util.CreateFicheroSignature(firmas, otra, false, true);
            Assert.Equal(2, Firmas(firmas));
            util.CreateFicheroSignature(firmas, util.FirmarFicheroEnveloped(fichero, almacen.Certificado, null), false, true);
            Assert.Equal(2, Firmas(firmas));
            util.CreateFicheroSignature(firmas, primera, false, false);
            Assert.Equal(3, Firmas(firmas));
            util.CreateFicheroSignature(firmas, primera, true, false);
            Assert.Equal(1, Firmas(firmas));
        }

        [Fact]
        public void FicheroDeFirmasUnicoPorDocumento()
        {
            XmlElement primera = util.FirmarFicheroEnveloped(fichero, almacen.Certificado, null);
            // The signed copy gets "_firmado" before the extension and its signatures go to that
            // path plus "_sign".
            string firmado = util.CreateFicheroSignatureUnifica(fichero, primera);
            Assert.EndsWith("doc_firmado.txt", firmado);
            Assert.Equal(1, Firmas(firmado + "_sign"));

            // Signing the signed copy with another certificate adds a second "_firmado", and the
            // new "_sign" file holds both signatures.
            string dos = util.CreateFicheroSignatureUnifica(firmado, util.FirmarFicheroEnveloped(firmado, almacen.Otro, null));
            Assert.EndsWith("doc_firmado_firmado.txt", dos);
            Assert.Equal(2, Firmas(dos + "_sign"));

            // A second signature by the same certificate on the same document returns the same
            // path and still leaves 1 signature.
            Assert.Equal(firmado, util.CreateFicheroSignatureUnifica(firmado, util.FirmarFicheroEnveloped(firmado, almacen.Certificado, null)));
            Assert.Equal(1, Firmas(firmado + "_sign"));

            string conPunto = Path.Combine(Path.GetDirectoryName(fichero), "informe.v2.txt");
            File.Copy(fichero, conPunto);
            // Only the last dot counts as the extension, so "informe.v2" keeps its inner dot.
            Assert.EndsWith("informe.v2_firmado.txt", util.CreateFicheroSignatureUnifica(conPunto, util.FirmarFicheroEnveloped(conPunto, almacen.Certificado, null)));
        }

        [Fact]
        public void InformacionDeLaFirma()
        {
            XmlElement firma = util.FirmarFicheroEnveloped(fichero, almacen.Certificado, null);
            // The Cargo element is added after signing, inside a new Object in the signature
            // namespace, and the signature is still reported valid below.
            firma.AppendChild(firma.OwnerDocument.CreateElement("Object", firma.NamespaceURI))
                 .AppendChild(firma.OwnerDocument.CreateElement("Cargo", firma.NamespaceURI)).InnerText = "Jefe de servicio";
            string firmado = util.CreateFicheroSignatureUnifica(fichero, firma);

            InformacionFirmaPLatino inf = new InformacionFirmaPLatino();
            Assert.True(util.informacionFirma(firmado, inf, 0));
            Assert.Equal("Jefe de servicio, NIF: 12345678Z, Nombre: PRUEBA PLATINO", util.informacionFirmaTexto(inf));
            Assert.True(inf.bvalida);

            // Index 1 has no signature, and the original unsigned document has no "_sign" file, so
            // both calls return false.
            Assert.False(util.informacionFirma(firmado, new InformacionFirmaPLatino(), 1));
            Assert.False(util.informacionFirma(fichero, new InformacionFirmaPLatino(), 0));

            Assert.Equal(Convert.ToBase64String(almacen.Certificado.RawData), util.certificadoFirma(firma.OuterXml));
            Assert.Equal("Jefe de servicio", util.dameCargoFirma(firma.OuterXml));
            // A signature without a Cargo element gives an empty string, not null.
            Assert.Equal("", util.dameCargoFirma(util.FirmarFicheroEnveloped(fichero, almacen.Otro, null).OuterXml));

            // Si la firma pedida no lleva NIF no se devuelven los datos de la siguiente
            XmlElement sinNif = util.FirmarFicheroEnveloped(fichero, almacen.Certificado, null);
            // Renaming the issuer strips the NIF; the second signature by Otro is then added so
            // index 0 must fail even though a later signature exists.
            sinNif["KeyInfo"]["X509Data"]["X509IssuerSerial"]["X509IssuerName"].InnerText = "CN=SIN NIF";
            firmado = util.CreateFicheroSignatureUnifica(fichero, sinNif);
            string dos = util.CreateFicheroSignatureUnifica(firmado, util.FirmarFicheroEnveloped(firmado, almacen.Otro, null));
            Assert.False(util.informacionFirma(dos, new InformacionFirmaPLatino(), 0));
        }

        private static void ComprobarPkcs7(string firma, byte[] contenido, bool detached)
        {
            // A detached signature does not carry the content, so the expected bytes are supplied
            // before Decode; an attached one yields its content from the decoded blob.
            SignedCms cms = detached ? new SignedCms(new ContentInfo(contenido), true) : new SignedCms();
            cms.Decode(Convert.FromBase64String(firma));
            // CheckSignature(true) verifies the signature alone, without building or checking the
            // certificate chain.
            cms.CheckSignature(true);
            Assert.Equal(Almacen.Serie, cms.SignerInfos[0].Certificate.SerialNumber);
            Assert.Equal(contenido, cms.ContentInfo.Content);
        }

        [Fact]
        public void FirmaMensajesPkcs7()
        {
            // The string overload is checked against UTF-8 bytes, where "ñ" takes two bytes.
            byte[] mensaje = Encoding.UTF8.GetBytes("Mensaje firmado ñ");
            ComprobarPkcs7(util.SignMsg("Mensaje firmado ñ", almacen.Certificado, false), mensaje, false);
            ComprobarPkcs7(util.SignMsg("Mensaje firmado ñ", almacen.Certificado, true), mensaje, true);

            // The byte-array overload takes the CAPICOM certificate returned by the store
            // selection.
            CAPICOM.Certificate cert = util.SeleccionarCertificado(new string[] { Filtro });
            byte[] binario = { 0, 1, 127, 128, 255 };
            ComprobarPkcs7(util.SignMsg(binario, cert, false), binario, false);

            // Signing with Otro returns null rather than throwing.
            Assert.Null(util.SignMsg("Mensaje", almacen.Otro, false));
        }

        [Fact]
        public void HashesMd5EnBase64()
        {
            // The string, byte and file helpers must agree on the same Base64 MD5 of "abc".
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", UtilidadesPLatino.MD5HashString("abc"));
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", UtilidadesPLatino.CalculateHash(Encoding.ASCII.GetBytes("abc")));
            // File.WriteAllText writes UTF-8 without a BOM, so the file bytes equal the ASCII
            // bytes above.
            File.WriteAllText(fichero, "abc");
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", UtilidadesPLatino.CalculateHashFromFile(fichero));
        }

        [Fact]
        public void SeleccionaCertificadoValidoPorEmisor()
        {
            // Any entry in the filter list can match; the non-matching "OTRA AC" does not stop
            // Filtro from selecting the certificate.
            Assert.Equal(Almacen.Serie, util.SeleccionarCertificado(new string[] { "OTRA AC", Filtro }).SerialNumber);
            Assert.Null(util.SeleccionarCertificado(new string[] { "NINGUNA AC" }));
            // With no filter at all some certificate is still returned.
            Assert.NotNull(util.SeleccionarCertificado(null));
        }
    }
}
