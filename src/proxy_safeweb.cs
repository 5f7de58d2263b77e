/*
 * SOAP 1.1 client for NfseWebService. Each method passes its two strings to Invoke, which posts
 * them as a wrapped, literal document in the tempuri namespace. Invoke returns the reply XML as
 * one string. Because the parameters are strings, the ABRASF message travels as escaped text, not
 * nested XML. A SOAP fault surfaces as a thrown SoapException.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

// proxy SOAP 1.1 do webservice safeweb (NfseWebService.asmx)
namespace proxy_safeweb
{
    [WebServiceBinding(Name = "NfseWebServiceSoap", Namespace = "http://tempuri.org/")]
    public class NfseWebService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The parameter names cabecalho and enviarLoteRpsEnvio become the request's element names,
        /// so renaming them changes the message sent.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/RecepcionarLoteRps", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string RecepcionarLoteRps(string cabecalho, string enviarLoteRpsEnvio)
        {
            // Invoke looks this method up by the name given, so the name must stay equal to the
            // method's own name.
            return (string)Invoke("RecepcionarLoteRps", new object[] { cabecalho, enviarLoteRpsEnvio })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/ConsultarLoteRps", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ConsultarLoteRps(string cabecalho, string consultarLoteRpsEnvio)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { cabecalho, consultarLoteRpsEnvio })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/CancelarNfse", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string CancelarNfse(string cabecalho, string cancelarNfseEnvio)
        {
            return (string)Invoke("CancelarNfse", new object[] { cabecalho, cancelarNfseEnvio })[0];
        }
    }
}
