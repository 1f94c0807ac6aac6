// TimbradoCFD: the provider's SOAP client aimed at one stamping address.
namespace CalveLin
{
    public class TimbradoCFD : WSMasterEdi.TimbradoCFDServiceExternal
    {
        public TimbradoCFD(string url)
        {
            this.Url = url;
        }
    }
}
