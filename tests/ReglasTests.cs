// The rules the jobs rest on: how the cadena is read, and the cadena original that the XSLT makes.
using System.IO;
using Xunit;

public class ReglasTests
{
    [Fact]
    public void La_cadena_se_lee_por_nombre_sin_importar_mayusculas()
    {
        // Each flag and the wait start opposite to the value expected, so the asserts prove that
        // inicializaVariables wrote every one. For example, cfdsdk starts true and must end false,
        // and tiempoEspera goes from -1 to 250.
        bool cfdsdk = true, modoPruebas = false, guardaArchivo = true, usarFirmaSat = false, guardarLog = false;
        string idSesion = null, accion = null, user = null, pwd = null, rutaCer = null, rutaKey = null, pwdKey = null, pwdPfx = null, rfc = null, fecha = null,
            uuid = null, rutaArchivo = null, ack = null, codigoError = null, descripcionError = null, token = null, cuenta = null, rutaArchivoOut = null,
            rutaArchivoAddenda = null, rutaXmlCfdi = null, rfcReceptor = null, total = null, motivo = null, uuidSustitucion = null;
        string[] uuids = null;
        int tiempoEspera = -1;

        // Tracing the cadena: "accion" matches Accion regardless of case. "PWD=a=b" splits at its
        // first "=". "UsarFirmaSat=si" is not a true value. "sinIgual" has no "=" and is skipped.
        // "Desconocido" matches no field.
        new Modulo.Modulo().inicializaVariables("accion=Cancelar|PWD=a=b|ModoPruebas=1|guardarlog=TRUE|UsarFirmaSat=si|sinIgual|Desconocido=x|Uuid=u1,u2|TiempoEspera=250",
            ref cfdsdk, ref idSesion, ref accion, ref user, ref pwd, ref rutaCer, ref rutaKey, ref pwdKey, ref pwdPfx, ref rfc, ref fecha, ref uuid,
            ref rutaArchivo, ref modoPruebas, ref ack, ref codigoError, ref descripcionError, ref uuids, ref token, ref cuenta, ref rutaArchivoOut,
            ref guardaArchivo, ref usarFirmaSat, ref guardarLog, ref rutaArchivoAddenda, ref rutaXmlCfdi, ref rfcReceptor, ref total, ref tiempoEspera,
            ref motivo, ref uuidSustitucion);

        Assert.Equal("Cancelar", accion);
        Assert.Equal("a=b", pwd);
        Assert.True(modoPruebas && guardarLog);
        Assert.False(cfdsdk || guardaArchivo || usarFirmaSat);
        Assert.Equal(new[] { "u1", "u2" }, uuids);
        Assert.Equal(250, tiempoEspera);
        // Absent fields and the cleared outputs become "", not the null they started as.
        Assert.All(new[] { user, rutaArchivo, rfcReceptor, ack, codigoError, descripcionError }, valor => Assert.Equal("", valor));
    }

    [Fact]
    public void La_cadena_original_deja_fuera_sello_certificado_y_complemento()
    {
        string xml = Path.GetTempFileName();
        // A 3.2-style document with lowercase attribute names. sello and certificado are on the
        // root, and a UUID sits inside Complemento, so none of those three values may appear in
        // the cadena.
        File.WriteAllText(xml, "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/3\" version=\"3.2\" sello=\"S\" certificado=\"C\" total=\"116.00\">"
            + "<cfdi:Emisor rfc=\"EKU9003173C9\" /><cfdi:Complemento><tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" UUID=\"X\" /></cfdi:Complemento></cfdi:Comprobante>");

        string cadena = new SelloCFDI.SelloCFDI().ObtenerCadenaOriginal(xml, Path.Combine(TrabajosTests.Bin, "XSLT", "cadenaoriginal_3_2.xslt"));

        // Only version, total and the issuer's rfc remain, in document order, between the "||"
        // markers.
        Assert.Equal("||3.2|116.00|EKU9003173C9||", cadena);
    }
}
