// Stand-in for the stamping provider (PAC): an HttpListener server on loopback that stamps, cancels,
// answers acknowledgment queries (SOAP, namespace http://tempuri.org/) and CFDI status queries
// (REST, JSON), keeping in memory what it stamped and cancelled. As with a real provider, its test
// environment (paths under /pruebas/) and its production one know only what each stamped.
// Start: mono PacServer.exe [prefix], by default http://localhost:8731/
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

class PacServer
{
    class Timbrado { public string Emisor, Receptor, Total; public bool Cancelado, Pruebas; public DateTime FechaCancelacion; }

    static readonly XNamespace Tempuri = "http://tempuri.org/", Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly ConcurrentDictionary<string, Timbrado> Timbrados = new ConcurrentDictionary<string, Timbrado>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A new key is made at every start, so SelloSAT cannot be checked against the SAT certificate
    /// named by NoCertificadoSAT, as a real stamp can.
    /// </summary>
    static readonly RSA LlaveSat = RSA.Create();
    const string NoCertificadoSat = "00001000000509846663";

    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8731/");
        listener.Start();
        Console.WriteLine("PacServer escuchando en " + listener.Prefixes.First());
        while (true)
        {
            HttpListenerContext contexto = listener.GetContext();
            string peticion = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string respuesta, tipo = "text/xml; charset=utf-8";
            try
            {
                if (contexto.Request.Url.AbsolutePath.EndsWith("/ConsultaCFDI"))
                {
                    respuesta = Consulta(JObject.Parse(peticion));
                    tipo = "application/json; charset=utf-8";
                }
                else
                    respuesta = Operacion(XElement.Parse(peticion).Element(Soap + "Body").Elements().First(), contexto.Request.Url.AbsolutePath.StartsWith("/pruebas/"));
            }
            catch (Exception ex)
            {
                contexto.Response.StatusCode = 500;
                respuesta = ex.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(respuesta);
            contexto.Response.ContentType = tipo;
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }
    }

    static string Operacion(XElement operacion, bool pruebas)
    {
        string[] argumentos = operacion.Elements().Select(e => e.Value).ToArray();
        string nombre = operacion.Name.LocalName, resultado;
        switch (nombre)
        {
            case "TimbradoCFDStrXML": resultado = Timbra(argumentos[0], pruebas); break;
            case "EnviarXmlCancelacionCFDIUsr": resultado = Cancela(Encoding.UTF8.GetString(Convert.FromBase64String(argumentos[0])), pruebas); break;
            case "ConsultaCancelacionCFDIUsr": resultado = Acuse(operacion.Elements().First().Elements().Select(e => e.Value), pruebas); break;
            default: throw new InvalidOperationException("Operacion desconocida: " + nombre);
        }
        return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XElement(Soap + "Body", new XElement(Tempuri + (nombre + "Response"), new XElement(Tempuri + (nombre + "Result"), resultado)))).ToString();
    }

    static string Rechazo(string mensaje)
    {
        return new XElement("MasTimbrado", new XElement("Mensaje", mensaje)).ToString(SaveOptions.DisableFormatting);
    }

    static string Atributo(XElement elemento, string nombre)
    {
        return elemento == null ? "" : (string)(elemento.Attribute(nombre) ?? elemento.Attribute(nombre.ToLower())) ?? "";
    }

    static string Timbra(string xml, bool pruebas)
    {
        XElement comprobante;
        try { comprobante = XElement.Parse(xml); }
        catch (XmlException ex) { return Rechazo("XML mal formado: " + ex.Message); }
        string sello = Atributo(comprobante, "Sello");
        // Only checks that a Sello is present. A real PAC also verifies the seal against the
        // issuer's certificate and the schema.
        if (sello == "")
            return Rechazo("El comprobante no esta sellado");

        string uuid = Guid.NewGuid().ToString().ToUpper(), fecha = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        Func<string, XElement> hijo = nombre => comprobante.Descendants().FirstOrDefault(e => e.Name.LocalName == nombre);
        // Timbrados lives only in this process's memory, so a restart forgets every stamped and
        // cancelled UUID.
        Timbrados[uuid] = new Timbrado { Emisor = Atributo(hijo("Emisor"), "Rfc"), Receptor = Atributo(hijo("Receptor"), "Rfc"), Total = Atributo(comprobante, "Total"), Pruebas = pruebas };
        byte[] cadena = Encoding.UTF8.GetBytes("||1.1|" + uuid + "|" + fecha + "|" + sello + "|" + NoCertificadoSat + "||");
        XNamespace tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
        var timbre = new XElement(tfd + "TimbreFiscalDigital", new XAttribute(XNamespace.Xmlns + "tfd", tfd),
            new XAttribute("Version", "1.1"), new XAttribute("UUID", uuid), new XAttribute("FechaTimbrado", fecha),
            new XAttribute("SelloCFD", sello), new XAttribute("NoCertificadoSAT", NoCertificadoSat),
            new XAttribute("SelloSAT", Convert.ToBase64String(LlaveSat.SignData(cadena, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))));
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + timbre.ToString(SaveOptions.DisableFormatting);
    }

    // 201: cancelled now; 202: cancelled before; 205: not stamped in this environment for that issuer.
    static string Cancela(string solicitud, bool pruebas)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(solicitud);
        var firma = new SignedXml(doc);
        XmlNodeList nodos = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        if (nodos.Count == 0)
            return Rechazo("La solicitud no esta firmada");
        firma.LoadXml((XmlElement)nodos[0]);
        if (!firma.CheckSignature())
            return Rechazo("La firma de la solicitud no es valida");

        string rfcEmisor = doc.DocumentElement.GetAttribute("RfcEmisor");
        var respuesta = new XElement("MasTimbrado");
        foreach (XmlElement folio in doc.GetElementsByTagName("Folio", doc.DocumentElement.NamespaceURI))
        {
            string uuid = folio.GetAttribute("UUID"), estatus = "205";
            if (Timbrados.TryGetValue(uuid, out Timbrado timbrado) && timbrado.Pruebas == pruebas && timbrado.Emisor == rfcEmisor)
            {
                estatus = timbrado.Cancelado ? "202" : "201";
                if (!timbrado.Cancelado)
                {
                    timbrado.Cancelado = true;
                    timbrado.FechaCancelacion = DateTime.Now;
                }
            }
            respuesta.Add(new XElement("Folios", new XElement("UUID", uuid), new XElement("EstatusUUID", estatus)));
        }
        return respuesta.ToString(SaveOptions.DisableFormatting);
    }

    static string Acuse(System.Collections.Generic.IEnumerable<string> uuids, bool pruebas)
    {
        var cancelados = uuids.Where(u => Timbrados.TryGetValue(u, out Timbrado t) && t.Pruebas == pruebas && t.Cancelado).ToList();
        if (cancelados.Count == 0)
            return "<MasTimbrado />";
        Timbrado primero = Timbrados[cancelados[0]];
        return new XElement("Acuse", new XAttribute("Fecha", primero.FechaCancelacion.ToString("yyyy-MM-ddTHH:mm:ss")), new XAttribute("RfcEmisor", primero.Emisor),
            cancelados.Select(u => new XElement("Folios", new XElement("UUID", u), new XElement("EstatusUUID", "201")))).ToString(SaveOptions.DisableFormatting);
    }

    static string Consulta(JObject peticion)
    {
        Timbrado timbrado;
        bool encontrado = Timbrados.TryGetValue((string)peticion["uuid"] ?? "", out timbrado) && timbrado.Emisor == (string)peticion["rfcemisor"]
            && timbrado.Receptor == (string)peticion["rfcreceptor"] && timbrado.Total == (string)peticion["total"];
        var respuesta = new JObject
        {
            ["Estado"] = !encontrado ? "No Encontrado" : timbrado.Cancelado ? "Cancelado" : "Vigente",
            ["CodigoEstatus"] = encontrado ? "S - Comprobante obtenido satisfactoriamente." : "N - 602: Comprobante no encontrado.",
            ["EsCancelable"] = encontrado ? "Cancelable sin aceptación" : "",
            ["EstatusCancelacion"] = encontrado && timbrado.Cancelado ? "Cancelado sin aceptación" : "",
            ["ValidacionEFOS"] = "200"
        };
        return respuesta.ToString();
    }
}
