// The four jobs, each run as the caller runs them: Ejemplo.exe in its own process, against the PAC stand-in.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FirmaSAT;
using Xunit;

/// <summary>
/// xUnit makes one instance per test class, so every test in TrabajosTests shares one server
/// process and its in-memory record of stamps. Fresh GUID UUIDs keep tests from seeing each other's
/// stamps.
/// </summary>
public class PacFixture : IDisposable
{
    readonly Process servidor;

    public PacFixture()
    {
        servidor = Process.Start(new ProcessStartInfo("mono", Path.Combine(TrabajosTests.Bin, "PacServer.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
        // ReadLine blocks until PacServer prints its line after listener.Start(), so no test sends
        // a request before the listener accepts.
        servidor.StandardOutput.ReadLine(); // the server writes a line once it listens
    }

    public void Dispose()
    {
        servidor.Kill();
    }
}

public class TrabajosTests : IClassFixture<PacFixture>, IDisposable
{
    /// <summary>
    /// The tests expect data, XSLT, Ejemplo.exe and PacServer.exe next to the test assembly.
    /// </summary>
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    const string PwdKey = "12345678a", Timbre = "<tfd:TimbreFiscalDigital";
    /// <summary>
    /// xUnit builds a new instance per test, so each test works on its own copies of the data files
    /// and may overwrite them freely.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "calvelin-" + Guid.NewGuid());

    public TrabajosTests()
    {
        Directory.CreateDirectory(dir);
        foreach (string archivo in Directory.GetFiles(Path.Combine(Bin, "data")))
            File.Copy(archivo, Path.Combine(dir, Path.GetFileName(archivo)));
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    string Ruta(string nombre) => Path.Combine(dir, nombre);

    /// <summary>
    /// The string starts with "|" so it can be appended to any cadena. Passing a different pwdKey
    /// tests the wrong-password path.
    /// </summary>
    string Llaves(string pwdKey = PwdKey) => "|RutaCer=" + Ruta("prueba.cer") + "|RutaKey=" + Ruta("prueba.key") + "|PwdKey=" + pwdKey;

    static string Ejecuta(string cadena, string metodo = "")
    {
        var inicio = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Ejemplo.exe") + "\" \"" + cadena + "\" " + metodo) { UseShellExecute = false, RedirectStandardOutput = true };
        // MONO_IOMAP=all makes Mono resolve paths case-insensitively and accept backslash
        // separators.
        inicio.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process proceso = Process.Start(inicio))
        {
            // Stdout is read to the end before WaitForExit, so a full pipe buffer cannot stall the
            // child.
            string salida = proceso.StandardOutput.ReadToEnd();
            proceso.WaitForExit();
            return salida;
        }
    }

    string Firmado(string nombre = "cfdi40.xml")
    {
        // The file is signed in place, with the same input and output path, and a nonzero FirmaSAT
        // code fails the test at once.
        Assert.Equal(0, Sat.SignXml(Ruta(nombre), Ruta(nombre), Ruta("prueba.key"), PwdKey, Ruta("prueba.cer"), SignOptions.None));
        return Ruta(nombre);
    }

    /// <summary>
    /// The multiline anchors take the rest of the "Name: " line without a trailing carriage return.
    /// A missing field gives "", because a failed match's group value is empty.
    /// </summary>
    static string Campo(string salida, string nombre) => Regex.Match(salida, "^" + nombre + ": (.*?)\r?$", RegexOptions.Multiline).Groups[1].Value;

    // RfcReceptor is left empty, so Total and the receiver's Rfc are read from the stamped file.
    string Cancelar(string uuid, string pwdKey = PwdKey) => Ejecuta("Accion=CANCELAR|User=demo|Pwd=demo|ModoPruebas=true|Rfc=EKU9003173C9|Fecha=2026-12-13T10:00:00|MotivoCancelacion=02|RfcReceptor="
        + "|Uuid=" + uuid + "|RutaXMLCFDI=" + Ruta("cfdi40.xml") + "|RutaArchivo=" + Ruta("acuse.xml") + Llaves(pwdKey));

    /// <summary>
    /// No key paths are passed, so the file must already carry a seal; otherwise the PAC rejects
    /// it.
    /// </summary>
    string SoloTimbrar(string archivo, string extra = "") => Ejecuta("Accion=SOLOTIMBRAR|User=demo|Pwd=demo|ModoPruebas=true|RutaArchivo=" + archivo + extra);

    [Fact]
    public void SoloTimbrar_integra_el_timbre_y_la_addenda()
    {
        string archivo = Firmado();
        string salida = SoloTimbrar(archivo, "|RutaArchivoAddenda=" + Ruta("addenda.xml"));

        Assert.Equal("", Campo(salida, "DescripcionError"));
        XElement cfdi = XElement.Load(archivo);
        XNamespace ns = "http://www.sat.gob.mx/cfd/4";
        Assert.NotNull(cfdi.Element(ns + "Complemento").Element((XNamespace)"http://www.sat.gob.mx/TimbreFiscalDigital" + "TimbreFiscalDigital"));
        // The Addenda must be the root's last child, after the Complemento that holds the stamp.
        Assert.Equal(ns + "Addenda", ((XElement)cfdi.LastNode).Name);
    }

    [Fact]
    public void SoloTimbrar_reporta_el_rechazo_del_pac_y_el_archivo_que_falta()
    {
        string antes = File.ReadAllText(Ruta("cfdi40.xml"));
        string salida = SoloTimbrar(Ruta("cfdi40.xml"));

        Assert.Equal("El comprobante no esta sellado", Campo(salida, "DescripcionError"));
        // A rejected stamp must leave the file byte for byte as before.
        Assert.Equal(antes, File.ReadAllText(Ruta("cfdi40.xml")));
        // For a missing input file, the error text must name that file.
        Assert.Contains("noexiste.xml", Campo(SoloTimbrar(Ruta("noexiste.xml")), "DescripcionError"));
    }

    [Fact]
    public void SoloTimbrar_agrega_el_timbre_al_final_del_complemento_existente()
    {
        // A Complemento is added before signing, so the stamp must be appended into it rather than
        // into a second Complemento.
        File.WriteAllText(Ruta("cfdi40.xml"), File.ReadAllText(Ruta("cfdi40.xml")).Replace("</cfdi:Comprobante>",
            "<cfdi:Complemento><implocal:ImpuestosLocales xmlns:implocal=\"http://www.sat.gob.mx/implocal\" version=\"1.0\" /></cfdi:Complemento></cfdi:Comprobante>"));
        SoloTimbrar(Firmado());

        string cfdi = File.ReadAllText(Ruta("cfdi40.xml"));
        Assert.Single(Regex.Matches(cfdi, "<cfdi:Complemento>"));
        Assert.Matches("<cfdi:Complemento><implocal:ImpuestosLocales[^>]*/>" + Timbre + "[^>]*/></cfdi:Complemento></cfdi:Comprobante>", cfdi);
    }

    [Fact]
    public void Las_retenciones_llevan_el_timbre_en_su_complemento()
    {
        // Timbrar with a Complemento already there, SoloTimbrar with none.
        File.Copy(Ruta("retenciones20.xml"), Ruta("sin_complemento.xml"));
        File.WriteAllText(Ruta("retenciones20.xml"), File.ReadAllText(Ruta("retenciones20.xml")).Replace("</retenciones:Retenciones>",
            "<retenciones:Complemento></retenciones:Complemento></retenciones:Retenciones>"));
        Ejecuta("User=demo|Pwd=demo|ModoPruebas=true|RutaArchivo=" + Ruta("retenciones20.xml") + Llaves(), "Timbrar");
        // Covers the other case: a Retenciones document with no Complemento must get one holding
        // the stamp.
        SoloTimbrar(Firmado("sin_complemento.xml"));

        foreach (string archivo in new[] { "retenciones20.xml", "sin_complemento.xml" })
            Assert.Matches("<retenciones:Complemento>" + Timbre + "[^>]*/></retenciones:Complemento></retenciones:Retenciones>", File.ReadAllText(Ruta(archivo)));
    }

    [Fact]
    public void Timbrar_sella_con_FirmaSAT_y_timbra()
    {
        string salida = Ejecuta("User=demo|Pwd=demo|ModoPruebas=true|RutaArchivo=" + Ruta("cfdi40.xml") + Llaves(), "Timbrar");

        Assert.Equal("", Campo(salida, "DescripcionError"));
        XElement cfdi = XElement.Load(Ruta("cfdi40.xml"));
        // The expected value is derived from the serial number of prueba.cer in data, so it
        // changes if that certificate is replaced.
        Assert.Equal("30001000000500003416", (string)cfdi.Attribute("NoCertificado"));
        Assert.NotEmpty((string)cfdi.Attribute("Sello"));
        Assert.Contains(Timbre, File.ReadAllText(Ruta("cfdi40.xml")));
    }

    [Fact]
    public void TimbrarSinFirmaSat_sella_por_xslt_y_timbra()
    {
        Ejecuta("User=demo|Pwd=demo|ModoPruebas=true|RutaArchivo=" + Ruta("cfdi32.xml") + Llaves(), "TimbrarSinFirmaSat");

        XElement cfdi = XElement.Load(Ruta("cfdi32.xml"));
        Assert.NotEmpty((string)cfdi.Attribute("sello"));
        // Must equal Base64 of the whole .cer file, as CertificadoBase64 produces it.
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Ruta("prueba.cer"))), (string)cfdi.Attribute("certificado"));
        Assert.Contains(Timbre, File.ReadAllText(Ruta("cfdi32.xml")));
    }

    [Fact]
    public void Cancelar_un_cfdi_timbrado_escribe_el_acuse()
    {
        // Stamped and cancelled in test mode: only the PAC's test environment knows the UUID.
        SoloTimbrar(Firmado());
        // The UUID is taken from the stamp written into the file, so only the test environment
        // that stamped it knows it.
        string uuid = (string)XElement.Load(Ruta("cfdi40.xml")).Descendants().Single(e => e.Name.LocalName == "TimbreFiscalDigital").Attribute("UUID");

        string salida = Cancelar(uuid);

        Assert.Contains("<Estado>Cancelado</Estado>", salida);
        Assert.Contains("<Acuse ", Campo(salida, "Ack"));
        Assert.Contains("<UUID>" + uuid + "</UUID>", File.ReadAllText(Ruta("acuse.xml")));
    }

    [Fact]
    public void Cancelar_un_uuid_que_el_pac_no_timbro_no_escribe_acuse()
    {
        string salida = Cancelar("11111111-2222-3333-4444-555555555555");

        Assert.Contains("<Estado>No Encontrado</Estado>", salida);
        // PacServer's Cancela answers 205 for a UUID it has no record of in that environment for
        // that issuer.
        Assert.Contains("<EstatusUUID>205</EstatusUUID>", salida);
        // With nothing cancelled, the acknowledgment query returns an empty MasTimbrado, and no
        // acuse file may appear.
        Assert.False(File.Exists(Ruta("acuse.xml")));
    }

    [Fact]
    public void Una_contrasena_de_llave_erronea_se_reporta_sin_sellar_ni_llamar_al_pac()
    {
        string cfdi40 = File.ReadAllText(Ruta("cfdi40.xml")), cfdi32 = File.ReadAllText(Ruta("cfdi32.xml"));
        // RutaArchivo= is left last, so each call below appends just the file path.
        string cadena = "User=demo|Pwd=demo|ModoPruebas=true" + Llaves("otra") + "|RutaArchivo=";

        // FirmaSAT's key error, code 2, must reach the output through MuestraErrorSellado's
        // wording.
        Assert.Equal("Error al sellar el CFDI (2): La llave privada no abre con esa contrasena", Campo(Ejecuta(cadena + Ruta("cfdi40.xml"), "Timbrar"), "DescripcionError"));
        Assert.NotEqual("", Campo(Ejecuta(cadena + Ruta("cfdi32.xml"), "TimbrarSinFirmaSat"), "DescripcionError"));
        string cancelacion = Cancelar("11111111-2222-3333-4444-555555555555", "otra");
        Assert.NotEqual("", Campo(cancelacion, "DescripcionError"));
        Assert.Equal("", Campo(cancelacion, "Ack"));
        // Unchanged files prove that neither sealing path wrote anything once the key failed to
        // open.
        Assert.Equal(cfdi40, File.ReadAllText(Ruta("cfdi40.xml")));
        Assert.Equal(cfdi32, File.ReadAllText(Ruta("cfdi32.xml")));
    }
}
