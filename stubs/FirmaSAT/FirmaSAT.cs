// Stand-in for the commercial FirmaSAT library (not served by any registry): seals a CFDI 3.3/4.0,
// builds its cadena original and reads attributes, with only the members CalveLin calls.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace FirmaSAT
{
    public enum SignOptions { None }

    public static class Sat
    {
        const int ErrorArchivo = 1, ErrorLlave = 2, ErrorXml = 3;

        /// <summary>Seals inFile with NoCertificado, Certificado and Sello (RSA SHA-256) and writes outFile. Returns 0 or an error code.</summary>
        public static int SignXml(string outFile, string inFile, string keyFile, string password, string certFile, SignOptions options)
        {
            string text;
            byte[] key, cer;
            try
            {
                text = File.ReadAllText(inFile);
                key = File.ReadAllBytes(keyFile);
                cer = File.ReadAllBytes(certFile);
            }
            catch (Exception) { return ErrorArchivo; }

            var doc = new XmlDocument();
            try { doc.LoadXml(text); }
            catch (XmlException) { return ErrorXml; }

            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            try { signer.Init(true, PrivateKeyFactory.DecryptKey(password.ToCharArray(), key)); }
            catch (Exception) { return ErrorLlave; }

            var certificado = new X509CertificateParser().ReadCertificate(cer);
            XmlElement root = doc.DocumentElement;
            root.SetAttribute("NoCertificado", Encoding.ASCII.GetString(certificado.SerialNumber.ToByteArrayUnsigned()));
            root.SetAttribute("Certificado", Convert.ToBase64String(cer));
            byte[] cadena = Encoding.UTF8.GetBytes(CadenaOriginal(doc));
            signer.BlockUpdate(cadena, 0, cadena.Length);
            root.SetAttribute("Sello", Convert.ToBase64String(signer.GenerateSignature()));
            File.WriteAllText(outFile, doc.OuterXml, new UTF8Encoding(false));
            return 0;
        }

        public static string MakePipeStringFromXml(string xmlFile)
        {
            var doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(xmlFile));
            return CadenaOriginal(doc);
        }

        /// <summary>The attribute of the first element with that qualified name, "" when there is none.</summary>
        public static string GetXmlAttribute(string xmlFile, string attributeName, string elementName)
        {
            var doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(xmlFile));
            var element = doc.GetElementsByTagName(elementName).OfType<XmlElement>().FirstOrDefault();
            return element == null ? "" : element.GetAttribute(attributeName);
        }

        // Every attribute value in document order, outside Complemento and Addenda, but the seal,
        // the certificate and schemaLocation (XPath gives no namespace declarations).
        static string CadenaOriginal(XmlDocument doc)
        {
            var valores = doc.SelectNodes("//@*[not(ancestor::*[local-name()='Complemento' or local-name()='Addenda'])]").Cast<XmlAttribute>()
                .Where(a => a.LocalName != "schemaLocation"
                    && !a.Name.Equals("Sello", StringComparison.OrdinalIgnoreCase) && !a.Name.Equals("Certificado", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Value);
            return "||" + string.Join("|", valores) + "||";
        }
    }

    public static class General
    {
        public static string ErrorLookup(int code)
        {
            switch (code)
            {
                case 1: return "No se pudo leer un archivo";
                case 2: return "La llave privada no abre con esa contrasena";
                case 3: return "El XML no es valido";
                default: return "Error desconocido";
            }
        }
    }
}
