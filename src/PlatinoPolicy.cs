using System;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Security.Tokens;
using System.Web.Services.Protocols;
using System.Xml;
namespace ConexionPlatino
{

    /// <summary>
    /// Reorders the wsse:Security children so they end as BinarySecurityToken, Signature,
    /// UsernameToken, and moves platino:platinoHeaders to the end of the SOAP header.
    /// </summary>
    public class PlatinoPolicy : SoapFilter
    {
        public override SoapFilterResult ProcessMessage(SoapEnvelope envelope)
        {

            // Assumes a wsse:Security header is present; without one, the lookups below throw.
            XmlNode soapheaderSecurity = envelope.Header["wsse:Security"];

            //Quitar nodo Timestamp
            XmlNode ts = soapheaderSecurity["wsu:Timestamp"];

            if (ts != null)
                soapheaderSecurity.RemoveChild(ts);

            //Mover el nodo BinarySecurityToken para SIEMPRE colocarlo antes del nodo Signature
            //mover BinarySecurityToken hasta asegurarnos de que esta antes de signature
            XmlNode bst = soapheaderSecurity["wsse:BinarySecurityToken"];

            if (bst != null)
            {
                XmlNode bstClone = bst.Clone();
                // Removing and appending each node in turn works because each append goes to the
                // end, so the final order matches the order of the steps below.
                soapheaderSecurity.RemoveChild(bst);
                soapheaderSecurity.AppendChild(bstClone);
            }

            //Quitar la referencia al Timestamp de la firma
            XmlNode sig = soapheaderSecurity["Signature"];

            if (sig != null)
            {
                XmlNode signedInfo = sig["SignedInfo"];

                if (signedInfo != null)
                {
                    for (int i = 0; i < signedInfo.ChildNodes.Count; i++)
                    {
                        XmlElement child = signedInfo.ChildNodes[i] as XmlElement;

                        if (child != null && child.Name == "Reference")
                        {
                            string strURI = child.GetAttribute("URI");

                            // Ordinal comparison keeps matching independent of culture.
                            if (!string.IsNullOrEmpty(strURI) && strURI.StartsWith("#Timestamp", StringComparison.Ordinal))
                            {
                                // Removing shifts the later siblings down by one, so continuing
                                // the loop would skip a node; break stops after the first
                                // Timestamp reference.
                                signedInfo.RemoveChild(child);
                                break;
                            }
                        }
                    }
                }

                //Mover el nodo Signature para SIEMPRE colocarlo depues del nodo BinarySecurityToken.
                XmlNode sigClone = sig.Clone();
                // The clone is taken after the Timestamp reference is removed, so the moved
                // Signature no longer carries it.
                soapheaderSecurity.RemoveChild(sig);
                soapheaderSecurity.AppendChild(sigClone);
            }

            XmlNode ut = soapheaderSecurity["wsse:UsernameToken"];

            if (ut != null)
            {
                //Mover el nodo UserNameToken para SIEMPRE colocarlo depues del nodo Signature.
                XmlNode cloneUt = ut.Clone();
                soapheaderSecurity.RemoveChild(ut);
                soapheaderSecurity.AppendChild(cloneUt);
            }

            //Mover el nodo platinoHeaders para SIEMPRE colocarlo depues del nodo wsse:Security.

            XmlNode platinoHeaders = envelope.Header["platino:platinoHeaders"];
            if (platinoHeaders != null)
            {

                XmlNode cloneplatinoHeaders = platinoHeaders.Clone();
                envelope.Header.RemoveChild(platinoHeaders);
                envelope.Header.AppendChild(cloneplatinoHeaders);
            }

            // Continue lets the rest of the pipeline process the modified envelope.
            return SoapFilterResult.Continue;
        }
    }
}
