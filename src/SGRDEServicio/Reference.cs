using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace ConexionPlatino.SGRDEServicio
{
    // Proxy WSE del servicio SGRDE. La descripcion del servicio no esta en el repositorio: tiene una sola
    // operacion document/literal, con una cadena de entrada y otra de salida.
    [WebServiceBinding(Name = "SGRDEServiceProxySoapBinding", Namespace = "urn:sgrde")]
    public class SGRDEServiceProxyWse : Microsoft.Web.Services3.WebServicesClientProtocol
    {
        public SGRDEServiceProxyWse()
        {
            this.Url = global::ConexionPlatino.Properties.Settings.Default.ConexionPlatino_SGRDEServicio_SGRDEServiceProxy;
        }

        [SoapDocumentMethod("urn:sgrde/procesar", RequestNamespace = "urn:sgrde", ResponseNamespace = "urn:sgrde", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string procesar(string peticion)
        {
            object[] results = this.Invoke("procesar", new object[] { peticion });
            return ((string)(results[0]));
        }
    }
}
