// Modulo: parses the input string (cadena) and writes and checks the files CalveLin works on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using FirmaSAT;

namespace Modulo
{
    /// <summary>
    /// Holds no state of its own. Each method works only on its arguments and hands results back
    /// mostly through ref parameters, so callers see failures as text in DescripcionError rather
    /// than as exceptions, except where a step below runs outside a try.
    /// </summary>
    public class Modulo
    {
        /// <summary>
        /// Fills every field from "Name=Value" pairs joined by "|". A name is the field's name
        /// without its leading "m", matched ignoring case. An absent name leaves a string "", a
        /// flag false and the wait 0; flags are true for "true" or "1".
        /// </summary>
        public void inicializaVariables(string cadena, ref bool CFDSDK, ref string IDsesion, ref string Accion, ref string User, ref string Pwd,
                                        ref string RutaCer, ref string RutaKey, ref string PwdKey, ref string PwdPfx,
                                        ref string Rfc, ref string Fecha, ref string Uuid, ref string RutaArchivo,
                                        ref bool ModoPruebas, ref string ack, ref string CodigoError, ref string DescripcionError,
                                        ref string[] UuidArray, ref string Token, ref string Cuenta, ref string RutaArchivoOut,
                                        ref bool GuardaArchivo, ref bool UsarFirmaSat, ref bool GuardarLog, ref string RutaArchivoAddenda, ref string RutaXMLCFDI,
                                        ref string RfcReceptor, ref string Total, ref int TiempoEspera, ref string MotivoCancelacion, ref string UUIDsustitucion)
        {
            // With ordinal ignore-case keys, "accion", "Accion" and "ACCION" are one name. If a
            // name is repeated, the indexer overwrites it, so the last value wins.
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string parte in cadena.Split('|'))
            {
                // The test igual > 0 skips a part with no "=" (-1) and a part that starts with "="
                // (0, an empty name). Only the first "=" splits the part, so "PWD=a=b" gives Pwd
                // the value "a=b".
                int igual = parte.IndexOf('=');
                if (igual > 0)
                    valores[parte.Substring(0, igual)] = parte.Substring(igual + 1);
            }
            Func<string, string> texto = nombre => valores.TryGetValue(nombre, out string valor) ? valor : "";
            // Only "true" in any case, or exactly "1", is true. So "si", "yes" or an absent name
            // all give false.
            Func<string, bool> bandera = nombre => texto(nombre).Equals("true", StringComparison.OrdinalIgnoreCase) || texto(nombre) == "1";

            CFDSDK = bandera("CFDSDK");
            IDsesion = texto("IDsesion");
            Accion = texto("Accion");
            User = texto("User");
            Pwd = texto("Pwd");
            RutaCer = texto("RutaCer");
            RutaKey = texto("RutaKey");
            PwdKey = texto("PwdKey");
            PwdPfx = texto("PwdPfx");
            Rfc = texto("Rfc");
            Fecha = texto("Fecha");
            Uuid = texto("Uuid");
            RutaArchivo = texto("RutaArchivo");
            ModoPruebas = bandera("ModoPruebas");
            // These output fields are cleared whatever the cadena holds, so values left from an
            // earlier call on the same variables do not carry over.
            ack = "";
            CodigoError = "";
            DescripcionError = "";
            // Split always gives at least one element. An absent Uuid yields { "" }, "u1,u2"
            // yields two entries, and spaces around commas are kept.
            UuidArray = Uuid.Split(',');
            Token = texto("Token");
            Cuenta = texto("Cuenta");
            RutaArchivoOut = texto("RutaArchivoOut");
            GuardaArchivo = bandera("GuardaArchivo");
            UsarFirmaSat = bandera("UsarFirmaSat");
            GuardarLog = bandera("GuardarLog");
            RutaArchivoAddenda = texto("RutaArchivoAddenda");
            RutaXMLCFDI = texto("RutaXMLCFDI");
            RfcReceptor = texto("RfcReceptor");
            Total = texto("Total");
            // TryParse writes 0 when it fails, so a missing or non-numeric TiempoEspera leaves 0,
            // while "250" gives 250.
            int.TryParse(texto("TiempoEspera"), out TiempoEspera);
            MotivoCancelacion = texto("MotivoCancelacion");
            UUIDsustitucion = texto("UUIDsustitucion");
        }

        /// <summary>Writes the text to the file in UTF-8, replacing it; a failure's message goes to DescripcionError.</summary>
        public void ConstruirArchivoTexto(string ruta, string texto, ref string DescripcionError)
        {
            try
            {
                // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
                // the XML text.
                File.WriteAllText(ruta, texto, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // The exception stops here. On success DescripcionError is not touched, so callers
                // must clear it beforehand to tell the two cases apart.
                DescripcionError = ex.Message;
            }
        }

        /// <summary>Writes the stamped document with the addenda file's element, when there is one, just before the root's closing tag.</summary>
        public void GuardarCFDIConAddenda(string ruta, string rutaAddenda, string cfdi, ref string DescripcionError)
        {
            // The match is on the literal "</cfdi:Comprobante>", so a root with another prefix,
            // such as a Retenciones document, is written without the addenda. A missing addenda
            // file is skipped, but ReadAllText here sits outside any try.
            if (rutaAddenda != "" && File.Exists(rutaAddenda))
                cfdi = cfdi.Replace("</cfdi:Comprobante>", File.ReadAllText(rutaAddenda).Trim() + "</cfdi:Comprobante>");
            ConstruirArchivoTexto(ruta, cfdi, ref DescripcionError);
        }

        /// <summary>
        /// Checks only that the file loads as well-formed XML; no schema is applied. Success is set
        /// only on failure, so on success the caller's value stands.
        /// </summary>
        public bool validateXml(string ruta, ref bool Success, ref string DescripcionError)
        {
            try
            {
                new XmlDocument().Load(ruta);
                return true;
            }
            catch (Exception ex)
            {
                Success = false;
                DescripcionError = ex.Message;
                return false;
            }
        }

        public void MuestraErrorSellado(int codigo, ref string DescripcionError)
        {
            // The text is the code in brackets followed by ErrorLookup's text for it. For example,
            // codigo 2 gives "Error al sellar el CFDI (2): " followed by the text for 2.
            DescripcionError = "Error al sellar el CFDI (" + codigo + "): " + General.ErrorLookup(codigo);
        }
    }
}
