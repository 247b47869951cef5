// Sustituto de CAPICOM, la biblioteca COM de Microsoft para certificados y firmas, que no existe fuera de
// Windows. Solo tiene los miembros que usa UtilidadesPLatino, y hace el trabajo con el almacen X509Store
// del usuario y con SignedCms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CAPICOM
{
    public enum CAPICOM_STORE_LOCATION { CAPICOM_CURRENT_USER_STORE = 2 }
    public enum CAPICOM_STORE_OPEN_MODE { CAPICOM_STORE_OPEN_READ_ONLY = 0 }
    public enum CAPICOM_CERTIFICATE_FIND_TYPE { CAPICOM_CERTIFICATE_FIND_TIME_VALID = 9 }
    public enum CAPICOM_ATTRIBUTE { CAPICOM_AUTHENTICATED_ATTRIBUTE_SIGNING_TIME = 0 }
    public enum CAPICOM_ENCODING_TYPE { CAPICOM_ENCODE_BASE64 = 0 }

    public class Store
    {
        private X509Store almacen;

        // Solo hay almacenes del usuario actual, como el que abre FirmarFicheroEnveloped
        public void Open(CAPICOM_STORE_LOCATION StoreLocation, string StoreName, CAPICOM_STORE_OPEN_MODE OpenMode)
        {
            almacen = new X509Store(StoreName, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            almacen.Open(OpenFlags.ReadOnly);
        }

        public Certificates Certificates
        {
            get
            {
                Certificates lista = new Certificates();
                foreach (X509Certificate2 cert in almacen.Certificates)
                    lista.Add(new Certificate(cert));
                return lista;
            }
        }
    }

    public class Certificate
    {
        internal readonly X509Certificate2 X509;

        internal Certificate(X509Certificate2 cert)
        {
            X509 = cert;
        }

        public string SerialNumber { get { return X509.SerialNumber; } }
        public string IssuerName { get { return X509.Issuer; } }
    }

    public class Certificates : IEnumerable
    {
        private readonly ArrayList lista = new ArrayList();

        public int Count { get { return lista.Count; } }

        // Como en CAPICOM, el primer certificado es el 1
        public object this[int Index] { get { return lista[Index - 1]; } }

        public void Add(Certificate pVal)
        {
            lista.Add(pVal);
        }

        public IEnumerator GetEnumerator()
        {
            return lista.GetEnumerator();
        }

        // Certificados validos en la fecha dada
        public Certificates Find(CAPICOM_CERTIFICATE_FIND_TYPE FindType, object varCriteria, bool bFindValidOnly)
        {
            DateTime fecha = (DateTime)varCriteria;
            Certificates validos = new Certificates();
            foreach (Certificate cert in lista)
                if (cert.X509.NotBefore <= fecha && fecha <= cert.X509.NotAfter)
                    validos.Add(cert);
            return validos;
        }

        // Aqui no se puede mostrar el dialogo de CAPICOM: se elige el primero de la lista, y una lista
        // vacia falla como el dialogo cancelado
        public Certificates Select(string Title, string DisplayString, bool bMultiSelect)
        {
            if (Count == 0) throw new COMException("No hay certificados que seleccionar");
            Certificates elegido = new Certificates();
            elegido.Add((Certificate)this[1]);
            return elegido;
        }
    }

    public class Attribute
    {
        public CAPICOM_ATTRIBUTE Name { get; set; }
        public object Value { get; set; }
    }

    public class Attributes : List<Attribute> { }

    public class Signer
    {
        public Certificate Certificate { get; set; }
        public Attributes AuthenticatedAttributes { get; } = new Attributes();
    }

    public class Utilities
    {
        // Una cadena binaria guarda un byte por caracter
        internal static readonly Encoding Binario = Encoding.GetEncoding(28591);

        public string ByteArrayToBinaryString(object varByteArray)
        {
            return Binario.GetString((byte[])varByteArray);
        }
    }

    public class SignedData
    {
        public string Content { get; set; }

        // Firma PKCS#7 del contenido; sin el contenido si es detached
        public string Sign(Signer pSigner, bool bDetached, CAPICOM_ENCODING_TYPE EncodingType)
        {
            SignedCms cms = new SignedCms(new ContentInfo(Utilities.Binario.GetBytes(Content)), bDetached);
            CmsSigner firmante = new CmsSigner(pSigner.Certificate.X509);
            firmante.IncludeOption = X509IncludeOption.EndCertOnly;
            foreach (Attribute attr in pSigner.AuthenticatedAttributes)
                firmante.SignedAttributes.Add(new Pkcs9SigningTime((DateTime)attr.Value));
            cms.ComputeSignature(firmante);
            return Convert.ToBase64String(cms.Encode());
        }
    }
}
