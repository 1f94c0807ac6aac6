// SelloCFDI: seals without FirmaSAT (cadena original by XSLT, RSA signature) and builds the
// signed cancellation request.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SelloCFDI
{
    /// <summary>
    /// ObtenerCadenaOriginal produces the text that SellaCadena signs. CertificadoBase64 gives the
    /// certificate file as text for the document.
    /// </summary>
    public class SelloCFDI
    {
        /// <summary>The text that the stylesheet makes of the document.</summary>
        public string ObtenerCadenaOriginal(string rutaXml, string rutaXslt)
        {
            var xslt = new XslCompiledTransform();
            // Load with default XsltSettings leaves document() and embedded script disabled.
            using (var archivo = File.OpenRead(rutaXslt))
                xslt.Load(XmlReader.Create(archivo));
            var cadena = new StringWriter();
            xslt.Transform(rutaXml, null, cadena);
            return cadena.ToString();
        }

        /// <summary>The RSA signature with SHA-1 (CFDI 3.2) of the cadena's UTF-8 bytes, in base64.</summary>
        public string SellaCadena(string rutaKey, string pwdKey, string cadena)
        {
            // This is PKCS#1 v1.5 with a SHA-1 digest. The verifier must hash the same bytes with
            // the same algorithm.
            ISigner firma = SignerUtilities.GetSigner("SHA1withRSA");
            firma.Init(true, LlavePrivada.Abrir(rutaKey, pwdKey));
            // UTF-8 without a BOM. An accented letter adds two bytes, and any difference from the
            // verifier's bytes breaks the seal.
            byte[] datos = Encoding.UTF8.GetBytes(cadena);
            firma.BlockUpdate(datos, 0, datos.Length);
            return Convert.ToBase64String(firma.GenerateSignature());
        }

        public void CertificadoBase64(string rutaCer, ref string certificado)
        {
            // The whole file is encoded as it is. The tests expect exactly Base64 of the .cer
            // bytes in the certificado attribute.
            certificado = Convert.ToBase64String(File.ReadAllBytes(rutaCer));
        }
    }

    public class Cancelacion
    {
        /// <summary>
        /// Set only on failure. If the instance is reused, it keeps an earlier message until the
        /// next failure.
        /// </summary>
        public string DescripcionError { get; set; }

        /// <summary>
        /// The cancellation request for one UUID, signed with an enveloped XML signature that
        /// carries the certificate. On failure it returns "" and the reason is in DescripcionError.
        /// </summary>
        public string CreaSelloCancelacion(ref string rutaCer, ref string rutaKey, ref string pwdKey, ref string rfc, ref string fecha,
                                           ref string uuid, ref string tipo, ref string motivo, ref string uuidSustitucion)
        {
            try
            {
                // The comparison is exact and case-sensitive. Any other tipo, including "", gets
                // the CFDI cancellation namespace.
                string ns = tipo == "Retencion" ? "http://cancelaretencion.sat.gob.mx" : "http://cancelacfd.sat.gob.mx";
                // PreserveWhitespace keeps the tree as it was built, so OuterXml carries the same
                // content that the digest covered.
                var doc = new XmlDocument { PreserveWhitespace = true };
                XmlElement cancelacion = (XmlElement)doc.AppendChild(doc.CreateElement("Cancelacion", ns));
                cancelacion.SetAttribute("Fecha", fecha);
                cancelacion.SetAttribute("RfcEmisor", rfc);
                XmlElement folio = (XmlElement)cancelacion.AppendChild(doc.CreateElement("Folios", ns)).AppendChild(doc.CreateElement("Folio", ns));
                folio.SetAttribute("UUID", uuid);
                folio.SetAttribute("Motivo", motivo);
                // An empty uuidSustitucion leaves the attribute out entirely rather than writing
                // it empty.
                if (uuidSustitucion != "")
                    folio.SetAttribute("FolioSustitucion", uuidSustitucion);

                // The cast needs an RSA key with CRT parameters. A key of another type, or a wrong
                // password in Abrir, throws, and the catch below handles it.
                var firmado = new SignedXml(doc) { SigningKey = DotNetUtilities.ToRSA((RsaPrivateCrtKeyParameters)LlavePrivada.Abrir(rutaKey, pwdKey)) };
                var referencia = new Reference("");
                // Reference("") covers the whole document. The enveloped transform drops the
                // Signature element from the digest, so it can be appended inside Cancelacion
                // afterwards.
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                firmado.AddReference(referencia);
                firmado.KeyInfo = new KeyInfo();
                // The certificate travels in KeyInfo, so a receiver can check the signature
                // without a separately supplied key; PacServer calls CheckSignature() with no key.
                firmado.KeyInfo.AddClause(new KeyInfoX509Data(new X509Certificate2(File.ReadAllBytes(rutaCer))));
                firmado.ComputeSignature();
                // GetXml builds the element in another document, so it must be imported before
                // being appended.
                cancelacion.AppendChild(doc.ImportNode(firmado.GetXml(), true));
                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                // An empty return is the failure signal, and the reason is in DescripcionError.
                DescripcionError = ex.Message;
                return "";
            }
        }
    }

    static class LlavePrivada
    {
        /// <summary>Opens a PKCS#8 encrypted .key file with its password.</summary>
        public static AsymmetricKeyParameter Abrir(string rutaKey, string pwdKey)
        {
            // Reads an encrypted PKCS#8 structure from the raw file bytes. A wrong password makes
            // DecryptKey throw.
            return PrivateKeyFactory.DecryptKey(pwdKey.ToCharArray(), File.ReadAllBytes(rutaKey));
        }
    }
}
