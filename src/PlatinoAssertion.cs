/*
 * WSE policy assertion that adds a PlatinoPolicy filter to outgoing client messages and no filter
 * at any other stage; PlatinoSGRDEServiceProxyWse puts it into its policy after the security
 * assertion.
 */
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security;

namespace ConexionPlatino
{
    public class PlatinoAssertion : PolicyAssertion
    {
        public override SoapFilter CreateClientInputFilter(FilterCreationContext context)
        {
            // Null means no filter for replies the client receives; the service-side methods below
            // return null for the same reason.
            return null;
        }

        public override SoapFilter CreateClientOutputFilter(FilterCreationContext context)
        {
            return new PlatinoPolicy();
        }

        public override SoapFilter CreateServiceInputFilter(FilterCreationContext context)
        {
            return null;
        }

        public override SoapFilter CreateServiceOutputFilter(FilterCreationContext context)
        {
            return null;
        }
    }
}
