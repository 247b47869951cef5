using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using CAPICOM;


namespace ConexionPlatino
{
    //Clase que devuelve infroamcion sobre la firma Platino
    public class InformacionFirmaPLatino
    {
        public string fichero;
        public string signature;
        public string nif;
        public string nombre;
        public string cargo;
        public string signaturevalue;
        public bool bvalida;

        public InformacionFirmaPLatino()
        {
            // Fields start empty and false, and informacionFirma fills them only when it finds the
            // requested signature with a NIF in it.
            fichero = signature = nif = nombre = cargo = signaturevalue = "";
            bvalida = false;
        }
    }

    public class UtilidadesPLatino
    {
        /// <summary>
        /// Returns null when no certificate is passed and the selection dialog yields none;
        /// otherwise the certificate's private key signs the hash.
        /// </summary>
        public XmlElement FirmarFicheroEnveloped(string URIString, X509Certificate2 certificate, String []filtroIssuer)
        {
            // buscamos certificado en local si no se proporciona
            X509Certificate2 X509cert;
            if (certificate == null)
            {
                Certificate selectedCert = SeleccionarCertificado(filtroIssuer);
                if (selectedCert == null) return null;
                // The CAPICOM choice is mapped back to an X509Certificate2 by serial number so
                // SignedXml can use its private key; collection[0] needs that certificate to be in
                // the current user's personal store.
                X509Store storec = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                storec.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection collection =
                   storec.Certificates.Find(X509FindType.FindBySerialNumber, selectedCert.SerialNumber.ToLower(), false);
                storec.Close();
                X509cert = collection[0];
            }
            else
                X509cert = certificate;

            // creo un documento que contendrá el Hash incrustado en un nodo XML
            XmlDocument xmlHash = new XmlDocument();
            // The file's MD5 digest in Base64 (24 characters for the 16-byte digest) is the only
            // data signed; ValidarFirmaEnveloped later compares this element's text with a fresh
            // hash of the file.
            XmlNode nodeHash = xmlHash.CreateNode(XmlNodeType.Element, "", "HashDocumento", null);
            nodeHash.InnerText = CalculateHashFromFile(URIString);
            xmlHash.AppendChild(nodeHash);

            // Create a SignedXml object.
            SignedXml signedXml = new SignedXml();

            // Añadimos la clave privada. Coge la de por defecto.
            signedXml.SigningKey = X509cert.PrivateKey;
            DataObject data = new DataObject();
            data.Data = xmlHash.ChildNodes;
            // A fresh GUID gives each signature its own Object Id, 'Documento' followed by the
            // 36-character GUID text, and the reference below points at it as '#' plus that Id.
            string s = Guid.NewGuid().ToString();
            string id = "Documento" + s;
            data.Id = id;
            signedXml.AddObject(data);

            // Create a reference to be signed.
            Reference reference = new Reference();
            reference.Uri = "#" + id;
            // The canonicalization transform is added only when the path ends in 'xml', a
            // case-sensitive check on the whole string, so a name ending in '.XML' gets none.
            if (URIString.EndsWith("xml"))
            {
                XmlDsigC14NTransform t = new XmlDsigC14NTransform();
                reference.AddTransform(t);
            }

            // Add it to the Signed XML object.
            signedXml.AddReference(reference);

            // Create a KeyInfo clause that contains the certificate in a
            // KeyInfoX509Data object and add the clause to the Signed XML object.
            KeyInfo keyInfo = new KeyInfo();
            // The X509Data clause carries the certificate itself, which certificadoFirma extracts
            // when validation gets no certificate. The subject, not the issuer, goes into
            // X509IssuerName; informacionFirma reads that element for the signer's NIF and name,
            // and the store methods match signers on the X509SerialNumber written here.
            KeyInfoX509Data clause = new KeyInfoX509Data(X509cert);
            clause.AddIssuerSerial(X509cert.Subject, X509cert.GetSerialNumberString());
            keyInfo.AddClause(clause);

            RSA Key = RSA.Create();
            keyInfo.AddClause(new RSAKeyValue(Key));

            signedXml.KeyInfo = keyInfo;

            // Compute and add the signature.
            signedXml.ComputeSignature();
            XmlElement xmlelement = signedXml.GetXml();


            return xmlelement;
        }

        /// <summary>
        /// The whole file is read into memory before delegating, and a missing file throws here,
        /// outside the try in ValidarFirmaEnveloped.
        /// </summary>
        public bool ValidarFirmaFicheroEnveloped(string firma, string fileName, X509Certificate2 certificate)
        {
            byte[] bytes = File.ReadAllBytes(fileName);

            return ValidarFirmaEnveloped(firma, bytes, certificate);
        }

        /// <summary>
        /// True only when the embedded hash equals the hash of the given bytes and the signature
        /// value checks out; any parse, cast or key error is caught and yields false.
        /// </summary>
        public bool ValidarFirmaEnveloped(string firma, byte[] bytesFichero, X509Certificate2 certificate)
        {
            bool estado = false;
            XmlDocument sigDocument = new XmlDocument();
            sigDocument.XmlResolver = null;
            try
            {
                sigDocument.LoadXml(firma);


                string hash = CalculateHash(bytesFichero);

                // Only the first Signature element is used, both for the hash lookup and for the
                // signature check.
                XmlNodeList nodeSigned = sigDocument.GetElementsByTagName("Signature");
                if (nodeSigned == null) return false;

                XmlElement xe1 = null;
                // HashDocumento sits inside the Object child made by FirmarFicheroEnveloped, so
                // the loop stops at the first child element that contains it.
                foreach (XmlElement element in nodeSigned[0].ChildNodes)
                {
                    try
                    {
                        xe1 = element["HashDocumento"];
                        if (xe1 != null) break;
                    }
                    catch { }
                }
                // Comprobamos que el Hash del documento firmado sea igual al hash que lleva incluido.
                if (xe1 == null || !hash.Equals(xe1.InnerXml)) return false;
                SignedXml signedXml = new SignedXml();
                signedXml.LoadXml((XmlElement)nodeSigned[0]);

                // Check the signature and return the result. Sin certificado se usa el que lleva incluido la firma.
                if (certificate == null) certificate = new X509Certificate2(Convert.FromBase64String(certificadoFirma(nodeSigned[0].OuterXml)));
                // With verifySignatureOnly set to true, only the signature value is checked
                // against the certificate's key; the certificate's validity period and chain are
                // not examined.
                estado = signedXml.CheckSignature(certificate, true);
         
            }
            catch { }

            return estado;
        }


        /// <summary>
        /// Finds the CAPICOM counterpart of a .NET certificate by an exact, case-sensitive
        /// comparison of serial number strings, and returns null when the personal store has no
        /// match.
        /// </summary>
        public string SignMsg(string msg, X509Certificate2 ClientCert, bool bDetached)
        {
            Store store = new Store();

            store.Open(CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, "My", CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY);
            Certificate capCert = null;
            foreach (Certificate cert in store.Certificates)
            {
                if (cert.SerialNumber.Equals(ClientCert.SerialNumber))
                {
                    capCert = cert;
                    break;
                }
            }
            if (capCert == null) return null;
            return SignMsg(msg, capCert, bDetached);
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of the text with MD5 and returns Base64, so every result is 24
        /// characters ending in '=='.
        /// </summary>
        public static string MD5HashString(string sTextToHash)
        {
            //Geração do MD5
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();

            byte[] dados = Encoding.UTF8.GetBytes(sTextToHash);

            //Hashing dos dadosi
            byte[] dadosHashed = md5Hasher.ComputeHash(dados);

            md5Hasher.Clear();

            return Convert.ToBase64String(dadosHashed);
        }


        public static string CalculateHashFromFile(string filename)
        {
            byte[] bytes = File.ReadAllBytes(filename);

            return CalculateHash(bytes);
        }
        /// <summary>
        /// Same Base64 MD5 form as MD5HashString but over raw bytes; this is the value
        /// FirmarFicheroEnveloped embeds and ValidarFirmaEnveloped recomputes.
        /// </summary>
        public static string CalculateHash(byte[] bytes)
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            byte[] dados = md5Hasher.ComputeHash(bytes);
            string hash = Convert.ToBase64String(dados);

            return hash;

        }

        public string SignMsg(string msg, Certificate ClientCert, bool bDetached)
        {
            return SignMsg(Encoding.UTF8.GetBytes(msg), ClientCert, bDetached);
        }

        /// <summary>
        /// Produces a Base64 CAPICOM SignedData message; with bDetached true the content is left
        /// out, so a verifier must supply the same bytes again.
        /// </summary>
        public string SignMsg(byte[] b, Certificate ClientCert, bool bDetached)
        {
            CAPICOM.Attribute attr = new CAPICOM.Attribute();
            SignedData sd = new SignedData();
            Utilities util = new Utilities();
            sd.Content = util.ByteArrayToBinaryString(b);


            Signer s = new Signer();
            s.Certificate = ClientCert;

            attr.Name = CAPICOM.CAPICOM_ATTRIBUTE.CAPICOM_AUTHENTICATED_ATTRIBUTE_SIGNING_TIME;
            // DateTime.Now.Date is midnight of the current local day, so the signing-time
            // attribute records the date but no time of day.
            attr.Value = DateTime.Now.Date;
            s.AuthenticatedAttributes.Add(attr);

            String Signature = sd.Sign(s, bDetached, CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);
            return (Signature);
        }
        // Selection of certificate implemented with CAPICOM.
        public CAPICOM.Certificate SeleccionarCertificado(string []FilterIssuer)
        {
            CAPICOM.Store store = new CAPICOM.Store();

            store.Open(CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, "My", CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY);
            // Only certificates whose validity period covers today are offered in the dialog.
            CAPICOM.Certificates certDisponibles = ((CAPICOM.Certificates)store.Certificates).Find(CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_TIME_VALID, DateTime.Today, true);
            CAPICOM.Certificates certFinal = new CAPICOM.Certificates();

            if (FilterIssuer != null && FilterIssuer.Length > 0)
            {
                foreach (Certificate cert in certDisponibles)
                {
                    string s = cert.IssuerName;
                    s = s.ToUpper();
                    for (short j = 0; j < FilterIssuer.Length; j++)
                    {
                        // The issuer name is upper-cased but each filter entry is used as given,
                        // so only upper-case entries can match; e.g. filter 'ACME' matches an
                        // issuer containing 'acme' or 'ACME'. The break adds a certificate once
                        // even when several filters match it.
                        if (s.ToUpper().Contains(FilterIssuer[j]))
                        {
                            certFinal.Add(cert);
                            break;
                        }
                    }
                }

            }
            else
            {
                foreach (Certificate cert in certDisponibles)
                {                      
                    certFinal.Add(cert);
                }
            }
            
            Certificates certSeleccionado;
            try
            {
                // A cancelled or failing dialog ends in null, as does an empty selection below.
                certSeleccionado = (Certificates)certFinal.Select("Lista de Certificados Disponibles",
                                                                    "Seleccione el certificado a utilizar para la firma",
                                                                    false);
            }
            catch
            {
                return null;
            }
            if (certSeleccionado.Count <= 0) return null;
                // CAPICOM collections are indexed from 1, so this is the first chosen certificate.
                return (Certificate)certSeleccionado[1];
        }

        // Function to create a digital signature file and store the digital signature in it.
        public bool CreateFicheroSignature(string firma, XmlElement signature, bool bCreate, bool bReplace)
        {
            XmlDocument file = new XmlDocument();
            file.XmlResolver = null;

            // bCreate starts a fresh file by deleting any existing one; deleting a file that does
            // not exist raises no error.
            if (bCreate) File.Delete(firma);
            if (!File.Exists(firma))
            {
                XmlDeclaration xdec = file.CreateXmlDeclaration("1.0", "utf-8", null);
                file.AppendChild(xdec);
                XmlNode rootNode = file.CreateNode(XmlNodeType.Element, "Signatures", null);
                // ImportNode copies the element into this document, because a node owned by
                // another document cannot be appended directly.
                rootNode.AppendChild(file.ImportNode(signature, true));
                file.AppendChild(rootNode);
                file.Save(firma);
                return true;
            }
            file.Load(firma);
            XmlNode root = file["Signatures"];
            // With bReplace, the first stored signature whose X509SerialNumber equals the new
            // one's is removed, so one signer keeps one entry; children lacking that path are
            // skipped by the inner catch, and a new signature lacking it skips replacement.
            if (bReplace)
            {
                try
                {
                    XmlElement x1 = signature["KeyInfo"]["X509Data"]["X509IssuerSerial"]["X509SerialNumber"];
                    foreach (XmlElement child in root.ChildNodes)
                    {
                        try
                        {
                            XmlElement x2 = child["KeyInfo"]["X509Data"]["X509IssuerSerial"]["X509SerialNumber"];
                            if (x2.InnerText.Equals(x1.InnerText))
                            {
                                root.RemoveChild(child);
                                break;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            // The new signature always goes last, so its position is its order of addition, which
            // is what informacionFirma's nFirma counts.
            root.AppendChild(file.ImportNode(signature, true));
            file.Save(firma);
            return true;

        }

        // Funcion que inserta la firma en un unico fichero de firmas añadiendo un _sign al nombre del fichero que ha de ser unico
        public string CreateFicheroSignatureUnifica(string fichero, XmlElement signature)
        {
            XmlDocument file = new XmlDocument();
            file.XmlResolver = null;
            FileInfo finfo = new FileInfo(fichero);

            string[] a = {"_firmado"};
            string[] s = Path.GetFileNameWithoutExtension(finfo.Name).Split(a, StringSplitOptions.None);
            // The count of '_firmado' markers in the base name tells how many signatures the file
            // already carries; e.g. 'acta.pdf' splits into ['acta'] giving 0, 'acta_firmado.pdf'
            // into ['acta',''] giving 1.
            int npartes = s.Length - 1;
            int nfirmas;

            if (npartes == 0)
            {
                XmlDeclaration xdec = file.CreateXmlDeclaration("1.0", "utf-8", null);
                file.AppendChild(xdec);
                XmlNode rootNode = file.CreateNode(XmlNodeType.Element, "Signatures", null);
                rootNode.AppendChild(file.ImportNode(signature, true));
                file.AppendChild(rootNode);
                nfirmas = 1;
            }
            else
            {
                // An already signed file needs its '<name>_sign' companion next to it; a signature
                // with the same certificate serial replaces the old one, so the count below can
                // stay unchanged.
                file.Load(fichero + "_sign");
                XmlElement root = file["Signatures"];
                // Realmente se actualiza la firma pero con el mismo algoritmo y bucle
                try
                {
                    XmlElement x1 = signature["KeyInfo"]["X509Data"]["X509IssuerSerial"]["X509SerialNumber"];
                    foreach (XmlElement child in root.ChildNodes)
                    {
                        try
                        {
                            XmlElement x2 = child["KeyInfo"]["X509Data"]["X509IssuerSerial"]["X509SerialNumber"];
                            if (x2.InnerText.Equals(x1.InnerText))
                            {
                                root.RemoveChild(child);
                                break;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                root.AppendChild(file.ImportNode(signature, true));
                XmlNodeList nsign = root.GetElementsByTagName("Signature");
                nfirmas = nsign.Count;

            }
            string filename;
            // Equal counts mean the same signer signed again and the name is kept; otherwise a
            // copy is made with one '_firmado' per signature rebuilt from s[0]. E.g. 'acta.pdf'
            // gives 'acta_firmado.pdf', and a second signer on that gives
            // 'acta_firmado_firmado.pdf' with its own '_sign', while the older pair stays on disk.
            if (nfirmas == npartes)
                filename = fichero;
            else
            {
                filename = finfo.DirectoryName + "\\" + s[0];
                for (short i = 0; i < nfirmas; i++)
                    filename += "_firmado";
                filename += finfo.Extension;
                File.Copy(fichero, filename, true);
            }
            // The companion is rewritten whole, and the returned name is the data file to use from
            // now on.
            File.Delete(filename + "_sign");
            file.Save(filename + "_sign");
            return filename;
        }

        // Devuelve informacion asociada a una firma Platino: cargo, nombre y nif
        public bool informacionFirma(string fichero, InformacionFirmaPLatino infFirma, int nFirma)
        {
            XmlDocument file = new XmlDocument();
            file.XmlResolver = null;
            int i = 0;
            string nif = "";
            string nombre = "";
            XmlElement root;
            // Both the data file and its '_sign' companion must exist; nFirma is a zero-based
            // position among the root's children, and false is returned when it lies beyond the
            // last one.
            if (!File.Exists(fichero) || !File.Exists(fichero + "_sign") || nFirma < 0) return false;
            try
            {
                file.Load(fichero + "_sign");
                root = file["Signatures"];
                if (root == null || root.ChildNodes.Count <= nFirma) return false;
            }
            catch
            {
                return false;
            }

            try
            {
                
                // No siempre pone NIF=, ni los espacios 
                string nif1 = "(((s|S)(e|E)(r|R)(i|I)(a|A)(l|L)(n|N)(u|U)(m|M)(b|B)(e|E)(r|R))|(OID.2.5.4.5)|((n|N)(i|I)(f|F)))\\s*=?\\s*(?<nif>[a-zA-Z0-9]{9})";

                // The name is tried in three forms: a quoted CN value, then the text after
                // 'NOMBRE' up to a '-', then an unquoted CN up to the next comma; e.g. 'CN=Org
                // Admin, O=Org' yields 'Org Admin'.
                string nom = "CN=\"(?<cn>(.*?)\\s*)(\"|$)";

                System.Text.RegularExpressions.Match regMatch;
                foreach (XmlElement child in root.ChildNodes)
                {
                    // Solo me quedo con la firma nFirma;
                    if (i < nFirma) {
                        i++;
                        continue;
                    }
                    try
                    {

                        XmlElement x = child["KeyInfo"]["X509Data"]["X509IssuerSerial"]["X509IssuerName"];
                        regMatch = System.Text.RegularExpressions.Regex.Match(x.InnerText, nif1);

                        // Nothing is filled in and false is returned when no NIF is found, even if
                        // a name would match.
                        if (regMatch.Success)
                        {
                            nif = regMatch.Groups["nif"].Value;
                            regMatch = System.Text.RegularExpressions.Regex.Match(x.InnerText, nom);
                            nombre = "";
                            if (regMatch.Success) nombre = regMatch.Groups["cn"].Value;
                            else {  // probamos con NOMBRE=
                                nom = "NOMBRE\\s*(?<cn>(.*?)\\s*)(-|$)";
                                regMatch = System.Text.RegularExpressions.Regex.Match(x.InnerText, nom);
                                if (regMatch.Success) nombre = regMatch.Groups["cn"].Value;
                                else
                                {
                                    nom = "CN=(?<cn>(.*?)\\s*)(,|$)";
                                    regMatch = System.Text.RegularExpressions.Regex.Match(x.InnerText, nom);
                                    if (regMatch.Success) nombre = regMatch.Groups["cn"].Value;

                                }
                            }


                            infFirma.fichero = fichero;
                            infFirma.signature = child.OuterXml;
                            infFirma.nif = nif;
                            infFirma.nombre = nombre;
                            // Validity is checked against the data file's current contents, using
                            // the certificate embedded in the signature.
                            infFirma.bvalida = ValidarFirmaFicheroEnveloped(child.OuterXml, fichero, null);

                            infFirma.cargo = "";
                            // Cargo comes from the first Object element that has one and stays
                            // empty otherwise.
                            foreach (XmlElement y in child.GetElementsByTagName("Object"))
                            {
                                XmlElement z = y["Cargo"];
                                if (z != null)
                                {
                                    infFirma.cargo = z.InnerText;
                                    break;
                                }

                            }
                            XmlElement y1 = child["SignatureValue"];
                            infFirma.signaturevalue = y1.InnerText;
                            return true;
                        }
                    }
                    catch { }

                    // Solo se mira la firma nFirma
                    break;
                }

            }
            catch { }

            return false;
        }

        // Funcion que devuelve información de una firma Platino como texto: Cargo, nombre y NIF
        public string informacionFirmaTexto(InformacionFirmaPLatino infFirma)
        {
            // E.g. cargo 'Director', NIF 'A1B2C3D4E' and nombre 'Org Admin' give 'Director, NIF:
            // A1B2C3D4E, Nombre: Org Admin'.
            return infFirma.cargo + ", NIF: " + infFirma.nif + ", Nombre: " + infFirma.nombre;
        }

        // Funcion que extrae el certificado utilizado para la firma Platino
        public string certificadoFirma(string firma)
        {
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            try
            {
                xml.LoadXml(firma);
                // The Signature must be the document's first node, so text that starts with an XML
                // declaration finds nothing and a missing element along the path throws into the
                // catch; the Base64 text returned is decoded by ValidarFirmaEnveloped.
                XmlElement x = xml.FirstChild["KeyInfo"]["X509Data"]["X509Certificate"];
                if (x == null) return null;
                return x.InnerText;
            }
            catch { return null; }
        }

        // Funcion que obtiene el cargo de una firma Platino
        public string dameCargoFirma(string signature)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(signature);
                // Only a Signature element at the document root is searched; a parse error or
                // missing root gives an empty string, the same as a signature without Cargo.
                XmlElement root = doc["Signature"];
                foreach (XmlElement child in root.GetElementsByTagName("Object"))
                {
                    XmlElement x = child["Cargo"];
                    if (x != null) return x.InnerText;
                }
                return "";
            }
            catch { return "";}
        }


    }
}
