/*
 * Runs UtilidadesPLatino end to end from the command line. It picks a certificate and signs the
 * given file. The resulting signature element then feeds validation, a signatures file, a merged
 * signed copy and the signature queries. Last, it opens ServidorSGRDE on the proxy's own Url so
 * that both procesar calls reach a local listener. It returns 1 when the file argument is missing
 * or no certificate is found, and 0 otherwise.
 */
using System;
using System.IO;
using System.Xml;
using ConexionPlatino;
using Stubs;

namespace Ejemplo
{
    // Firma un fichero con el certificado elegido del almacen My del usuario, lee la firma y llama dos
    // veces al servicio SGRDE (el sustituto local, en la direccion que pone App.config)
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Uso: mono Ejemplo.exe FICHERO [FILTRO_EMISOR]");
                return 1;
            }
            string fichero = Path.GetFullPath(args[0]);
            // The optional issuer filter is upper-cased and wrapped in a one-element array. With
            // no second argument, null is passed, so SeleccionarCertificado and
            // FirmarFicheroEnveloped get no filter.
            string[] filtro = args.Length > 1 ? new string[] { args[1].ToUpper() } : null;
            UtilidadesPLatino util = new UtilidadesPLatino();

            CAPICOM.Certificate cert = util.SeleccionarCertificado(filtro);
            if (cert == null)
            {
                Console.WriteLine("No hay ningun certificado valido en el almacen My del usuario");
                return 1;
            }
            Console.WriteLine("Certificado: " + cert.IssuerName + " (" + cert.SerialNumber + ")");

            XmlElement firma = util.FirmarFicheroEnveloped(fichero, null, filtro);
            Console.WriteLine("Firma valida: " + util.ValidarFirmaFicheroEnveloped(firma.OuterXml, fichero, null));
            Console.WriteLine("Fichero de firmas " + fichero + ".firmas: " + util.CreateFicheroSignature(fichero + ".firmas", firma, true, false));
            // informacionFirma reads the path returned here, the signed copy, rather than the
            // original file.
            string firmado = util.CreateFicheroSignatureUnifica(fichero, firma);
            Console.WriteLine("Copia firmada: " + firmado);
            InformacionFirmaPLatino inf = new InformacionFirmaPLatino();
            Console.WriteLine("Informacion de la firma: " + util.informacionFirma(firmado, inf, 0) + ", " +
                              util.informacionFirmaTexto(inf) + ", valida: " + inf.bvalida);
            // Only the first 32 characters of the certificate text, and of the PKCS#7 text two
            // lines below, are printed.
            Console.WriteLine("Certificado de la firma: " + util.certificadoFirma(firma.OuterXml).Substring(0, 32) + "...");
            Console.WriteLine("Cargo: '" + util.dameCargoFirma(firma.OuterXml) + "'");
            Console.WriteLine("PKCS#7: " + util.SignMsg("Mensaje de prueba", cert, false).Substring(0, 32) + "...");
            // CalculateHashFromFile is static and hashes the original file, not the signed copy.
            Console.WriteLine("MD5 del fichero: " + UtilidadesPLatino.CalculateHashFromFile(fichero));

            PlatinoSGRDEServiceProxyWse proxy = new PlatinoSGRDEServiceProxyWse(cert.SerialNumber, "usuario", "clave",
                                                                                new string[] { "organismo" }, new string[] { "ORG1" });
            // The server listens on the same Url the proxy posts to, and Dispose closes it when
            // the block ends. RequireMtom is printed before, between and after the two calls so
            // any change made by a call shows up.
            using (new ServidorSGRDE(proxy.Url))
            {
                Console.WriteLine("SGRDE en " + proxy.Url + ", RequireMtom: " + proxy.RequireMtom);
                Console.WriteLine("Respuesta: " + proxy.procesar("primera"));
                Console.WriteLine("RequireMtom: " + proxy.RequireMtom);
                Console.WriteLine("Respuesta: " + proxy.procesar("segunda"));
            }
            return 0;
        }
    }
}
