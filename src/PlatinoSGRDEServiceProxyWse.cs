/*
 * Web service proxy that puts a custom WSE policy onto the SGRDE client. The constructor builds a
 * policy from a PlatinoSecurityAssertion, which receives the caller's credentials and the
 * name/value arrays, then adds a PlatinoAssertion, and selects SOAP 1.1 with MTOM. GetWebResponse
 * watches each reply and turns MTOM off once the service answers with plain XML.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using System.Security.Cryptography.Xml;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security.Tokens;
using Microsoft.Web.Services3.Security;

using CAPICOM;

namespace ConexionPlatino
{
    public class PlatinoSGRDEServiceProxyWse : SGRDEServicio.SGRDEServiceProxyWse
    {
        public PlatinoSGRDEServiceProxyWse(string sUserSerialNumber, string sUsernameToken, string sPasswordUsernameToken, String[] nombre, String[] valores)
        {
            PlatinoSecurityAssertion ass = new PlatinoSecurityAssertion(sUserSerialNumber,
                                                                        sUsernameToken,
                                                                        sPasswordUsernameToken,
                                                                        SignatureOptions.IncludeNone,
                                                                        nombre,
                                                                        valores);
            Policy policy = new Policy();
            policy.Assertions.Add(ass);
            policy.Assertions.Add(new PlatinoAssertion());
            SoapVersion = System.Web.Services.Protocols.SoapProtocolVersion.Soap11;
            this.RequireMtom = true;
            this.SetPolicy(policy);
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);
            // When a reply arrives as text/xml instead of an MTOM package, RequireMtom is set to
            // false and stays false for every later call made through this instance.
            if (response.Headers[HttpResponseHeader.ContentType].ToLower().StartsWith("text/xml"))
            {
                RequireMtom = false;
            }
            return response;
        }
    }
}
