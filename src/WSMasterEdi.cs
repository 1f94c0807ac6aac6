// WSMasterEdi: the stamping provider's SOAP client (document/literal, namespace http://tempuri.org/).
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace CalveLin.WSMasterEdi
{
    [WebServiceBinding(Name = "TimbradoCFDServiceExternalSoap", Namespace = Ns)]
    public class TimbradoCFDServiceExternal : SoapHttpClientProtocol
    {
        /// <summary>
        /// The SOAPAction and the request and response wrapper elements all use this namespace.
        /// PacServer dispatches on the body element's local name.
        /// </summary>
        const string Ns = "http://tempuri.org/";

        [SoapDocumentMethod(Ns + "TimbradoCFDStrXML", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string TimbradoCFDStrXML(string strXML, string strUser, string strPass)
        {
            // Invoke returns the response's out values as an array; element 0 is the ...Result
            // text.
            return (string)Invoke("TimbradoCFDStrXML", new object[] { strXML, strUser, strPass })[0];
        }

        [SoapDocumentMethod(Ns + "EnviarXmlCancelacionCFDIUsr", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string EnviarXmlCancelacionCFDIUsr(byte[] xmlCancelacion, string strUser, string strPass)
        {
            // The byte[] travels as Base64 text in the SOAP body, and PacServer decodes it with
            // Convert.FromBase64String.
            return (string)Invoke("EnviarXmlCancelacionCFDIUsr", new object[] { xmlCancelacion, strUser, strPass })[0];
        }

        [SoapDocumentMethod(Ns + "ConsultaCancelacionCFDIUsr", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ConsultaCancelacionCFDIUsr(string[] uuids, string strUser, string strPass)
        {
            // Each UUID is serialized as a child of the uuids element. PacServer reads them as the
            // children of the operation's first element.
            return (string)Invoke("ConsultaCancelacionCFDIUsr", new object[] { uuids, strUser, strPass })[0];
        }
    }
}
