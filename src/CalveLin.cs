/*
 * Stamps and cancels CFDI XML documents for one request. The constructor fills every field from a
 * request string through Modulo.inicializaVariables and loads the service URLs from RutasPac.xml,
 * then AsignarAccion routes to a stamping or a cancellation method. The stamping methods sign the
 * XML or take it already signed, send its text to the TimbradoCFD client, treat a Mensaje element
 * in the reply as an error, and splice the returned stamp into a Complemento element before
 * writing the document back to disk. Cancellation builds a cancellation seal, sends it, waits,
 * fetches acknowledgements and checks the status through a REST call. The action methods report
 * results through Ack, CodigoError and DescripcionError, and can write log files under the startup
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Services;
using System.Windows.Forms;
using System.Deployment.Internal;
using CryptoSysPKI;
using FirmaSAT;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;


namespace CalveLin
{
    /// <summary>
    /// One instance serves one request. The constructor must run first because it fills the
    /// credentials, paths, flags and URLs that every action method reads, and each action leaves
    /// its outcome in mack (exposed as Ack) and mDescripcionError.
    /// </summary>
    public class CalveLin
    {

        private string mUser;
        private string mpwd;
        private string mIDsesion;
        private string mAccion;
        /// <summary>
        /// The certificate path, key path and key password feed the signing in Timbrar and
        /// TimbrarSinFirmaSat and the cancellation seal in cancelaCFDi.
        /// </summary>
        private string mRutaCer;
        private string mRutaKey;
        private string mPwdKey;
        private string mPwdPfx;
        private string mUuid;
        private string mRfc;
        private string mFecha;
        /// <summary>
        /// The input XML path for stamping; cancelaCFDi instead writes the cancellation
        /// acknowledgement to this path.
        /// </summary>
        private string mRutaArchivo;
        /// <summary>
        /// Backing field of Ack: it holds the raw stamping reply, then the merged
        /// signed-and-stamped document, or the cancellation result.
        /// </summary>
        private string mack;
        private string mCodigoError;
        /// <summary>
        /// Error text for the caller; the action methods also pass it by ref to Modulo helpers,
        /// which can overwrite it.
        /// </summary>
        private string mDescripcionError;
        private string mtext;
        private string mToken;
        private string mCuenta;
        private string mRutaArchivoOut;
        private string mLog;
        private string mRutaArchivoAddenda;
        /// <summary>
        /// Path of the issued document to cancel; cancelaCFDi reads it to tell retenciones from
        /// CFDI and, when mRfcReceptor is empty, to read Total and the receiver Rfc.
        /// </summary>
        private string mRutaXMLCFDI;
        private string mRfcReceptor;
        private string mTotal;

        /// <summary>
        /// When true, the test URLs loaded by LeerUrl are used instead of the production ones.
        /// </summary>
        public bool mModoPruebas;
        public bool mGuardaArchivo;
        public bool mUsarFirmaSat;
        public bool mCFDSDK;
        /// <summary>
        /// When true, intermediate strings (original chain, XML before stamping, service replies)
        /// are written to Log_*.txt files in the startup folder, each overwriting the same fixed
        /// name on every run.
        /// </summary>
        public bool mGuardarLog;
        public byte[] mPFX;
        private string[] mUuidArray;
        /// <summary>
        /// The cancellation seal XML from SelloCFDI.Cancelacion, sent as ASCII bytes.
        /// </summary>
        private string mSelloCancelacion;
        public byte[] mPfx { get; set; }
        public string Ack { get { return mack; } set { mack = value; } }
        /// <summary>
        /// Returns "" instead of null, so callers can compare the result without a null check.
        /// </summary>
        public string CodigoError { get { if (this.mCodigoError == null) return ""; else return this.mCodigoError; } set { this.mCodigoError = value; } }
        public string DescripcionError { get { if (this.mDescripcionError == null) return ""; else return this.mDescripcionError; } set { this.mDescripcionError = value; } }
        public string Text { get { return mtext; } set { mtext = value; } }
        public string Log { get { return mLog; } set { mLog = value; } }

        /// <summary>
        /// The stamping, cancellation and status-query URLs below are filled only by LeerUrl, which
        /// the constructor calls after the variables are initialised.
        /// </summary>
        string mRutaTimbrarPruebas;
        string mRutaTimbrarProd;

        string mRutaCancelaPruebas;
        string mRutaCancelaProd;

        string mRutaRetTimbrarPruebas;

        string mRutaRetTimbrarProd;
        string mRutaConsultaCFDI;

        /// <summary>
        /// Passed to Thread.Sleep in cancelaCFDi, so it is a wait in milliseconds between sending a
        /// cancellation and asking for its acknowledgements.
        /// </summary>
        int TiempoEspera;

        /// <summary>
        /// The cancellation reason and replacement UUID are passed by ref to CreaSelloCancelacion.
        /// </summary>
        private string mMotivoCancelacion;
        private string mUUIDsustitucion;


        /// <summary>
        /// Parses the request string into the fields. Any exception from inicializaVariables or
        /// LeerUrl is not caught here, so it reaches the caller.
        /// </summary>
        public CalveLin(string CadenaCFDI)
        {
            // Starts as success; validateXml in Timbrar can set it to false by ref.
            this.m_Success = true;
            this.Modulo = new Modulo.Modulo();

            // Metodo para inicializar las variables
            this.Modulo.inicializaVariables(CadenaCFDI, ref this.mCFDSDK,ref this.mIDsesion, ref this.mAccion, ref this.mUser, ref this.mpwd,
                                                ref this.mRutaCer, ref this.mRutaKey, ref this.mPwdKey, ref this.mPwdPfx,
                                                ref this.mRfc, ref this.mFecha, ref this.mUuid, ref this.mRutaArchivo,
                                                ref this.mModoPruebas, ref this.mack, ref this.mCodigoError, ref this.mDescripcionError,
                                                ref mUuidArray, ref this.mToken, ref this.mCuenta, ref this.mRutaArchivoOut,
                                                ref this.mGuardaArchivo, ref this.mUsarFirmaSat, ref this.mGuardarLog, ref this.mRutaArchivoAddenda, ref this.mRutaXMLCFDI,
                                                ref this.mRfcReceptor, ref this.mTotal, ref this.TiempoEspera, ref this.mMotivoCancelacion, ref this.mUUIDsustitucion);
            // inicializaVariables does not receive mLog, so it is cleared here before the action
            // methods append to it.
            mLog = "";
            // Needs RutasPac.xml next to the executable for the service URLs to be set.
            LeerUrl();
        }
        public bool m_Success;

        private Modulo.Modulo Modulo;

        /// <summary>
        /// Compares in upper case, so "timbrar" and "Timbrar" both match. TIMBRAR and SOLOTIMBRAR
        /// both run SoloTimbrar, so this path never signs. Any other value does nothing and leaves
        /// Ack unchanged. A null mAccion throws NullReferenceException here, which nothing in this
        /// method catches.
        /// </summary>
        public void AsignarAccion()
        {
            if (mAccion.ToUpper() == "TIMBRAR")
                SoloTimbrar();
            else if (mAccion.ToUpper() == "CANCELAR")
                cancelaCFDi();
            else if (mAccion.ToUpper() == "SOLOTIMBRAR")
                SoloTimbrar();
        }

        /// <summary>
        /// Signs the XML with FirmaSAT, validates it, sends it for stamping and merges the stamp
        /// into the signed document. Errors are stored in mDescripcionError, and exceptions are
        /// caught at the end.
        /// </summary>
        public void Timbrar()
        {
            string nuevaRuta;
            string archivoFirmado;
            string cadenaOriginal;
            string logPath;

            // This test is case-sensitive, unlike AsignarAccion. With mCFDSDK set, only the file
            // name is kept and the file is looked for one folder above the executable: startup
            // "C:\app\bin" and input "D:\in\a.xml" give "C:\app\bin\..\a.xml".
            if (mCFDSDK && mAccion == "TIMBRAR")
            {
                string rutaArchivoNewName = Path.GetFileName(this.mRutaArchivo);
                string rutaPadre = Application.StartupPath + @"\..\";
                mRutaArchivo = rutaPadre + rutaArchivoNewName;
            }
            string rutaxml = mRutaArchivo;
            // Same folder and base name with the extension forced to .xml: "C:\x\fact.txt" gives
            // "C:\x\fact.xml". An input that already ends in .xml gives the same path, so the
            // signed output replaces the input file.
            archivoFirmado = Path.GetDirectoryName(rutaxml) + "\\" + Path.GetFileNameWithoutExtension(rutaxml) + ".xml";
            try
            {
                int resultado;
                // SignXml writes the signed document to archivoFirmado; only a result of 0
                // continues to validation, and any other code is turned into text by
                // MuestraErrorSellado.
                resultado = Sat.SignXml(archivoFirmado, rutaxml, mRutaKey, mPwdKey, mRutaCer, SignOptions.None);
                // The pipe-delimited original chain is built from the signed file and used here
                // only for the optional log.
                cadenaOriginal = Sat.MakePipeStringFromXml(archivoFirmado);
                if (this.mGuardarLog)
                {
                    logPath = Application.StartupPath + "\\Log_CadenaOriginal.txt";
                    this.Modulo.ConstruirArchivoTexto(logPath, cadenaOriginal, ref this.mDescripcionError);
                }

                if (resultado == 0)
                {
                    // Valida el xml
                    if (this.Modulo.validateXml(archivoFirmado, ref this.m_Success, ref mDescripcionError))
                    {
                        #region Lee el xml
                        FileStream fs = new FileStream(archivoFirmado, FileMode.Open);
                        StreamReader sr = new StreamReader(fs, Encoding.UTF8);
                        string cfdi = sr.ReadToEnd();
                        fs.Close();
                        fs.Dispose();
                        #endregion

                        if (this.mGuardarLog)
                        {
                            logPath = Application.StartupPath + "\\Log_XMLAntes_de_Timbrar.txt";
                            this.Modulo.ConstruirArchivoTexto(logPath, cfdi, ref this.mDescripcionError);
                        }

                        TimbradoCFD ServicioTimbrar;
                        if (mModoPruebas)
                        {
                           ServicioTimbrar = new TimbradoCFD(mRutaTimbrarPruebas);
                        }
                        else
                        {
                            ServicioTimbrar = new TimbradoCFD(mRutaTimbrarProd);
                        }
                        // Disables the HTTP 100-Continue handshake for requests made after this
                        // point; the setting is process-wide in ServicePointManager.
                        System.Net.ServicePointManager.Expect100Continue = false;
                        this.Ack = ServicioTimbrar.TimbradoCFDStrXML(cfdi, mUser, mpwd);

                        if (this.mGuardarLog)
                        {
                            logPath = Application.StartupPath + "\\Log_AckPAC.txt";
                            this.Modulo.ConstruirArchivoTexto(logPath, Ack, ref this.mDescripcionError);
                        }

                        // The reply must be well-formed XML or Parse throws and the catch records
                        // the message. A child Mensaje element is taken as the service's error
                        // text.
                        System.Xml.Linq.XElement xmlAC = System.Xml.Linq.XElement.Parse(Ack);
                        if (xmlAC.Element("Mensaje") != null)
                            mDescripcionError = xmlAC.Element("Mensaje").Value;
                        // The field must be exactly "" (not null) for the stamp to be merged here;
                        // SoloTimbrar accepts null as well.
                        if (mDescripcionError == string.Empty)
                        {
                            // The XML declaration is removed so the reply can be embedded inside
                            // the document.
                            Ack = Ack.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                            // A match at position 0 counts as not found, because the test is
                            // greater than zero.
                            int retencion = cfdi.IndexOf("retenciones:Retenciones");
                            if (retencion > 0)
                            {
                                // Without a Complemento, one is created around the stamp and put
                                // where the closing root tag was, and the root is closed again.
                                // With an existing one, the stamp is inserted right after its
                                // opening tag.
                                if (cfdi.IndexOf("<retenciones:Complemento>") == -1)
                                {
                                    this.Ack = "<retenciones:Complemento>" + this.Ack + "</retenciones:Complemento></retenciones:Retenciones>";
                                    this.Ack = cfdi.Replace("</retenciones:Retenciones>", this.Ack);
                                }
                                else
                                {
                                    this.Ack = "<retenciones:Complemento>" + this.Ack;
                                    this.Ack = cfdi.Replace("<retenciones:Complemento>", this.Ack);
                                }
                            }
                            else
                            {
                                if (cfdi.IndexOf("<cfdi:Complemento>") == -1)
                                {
                                    this.Ack = "<cfdi:Complemento>" + this.Ack + "</cfdi:Complemento></cfdi:Comprobante>";
                                    this.Ack = cfdi.Replace("</cfdi:Comprobante>", this.Ack);
                                }
                                else
                                {
                                    this.Ack = "<cfdi:Complemento>" + this.Ack;
                                    this.Ack = cfdi.Replace("<cfdi:Complemento>", this.Ack);
                                }
                            }

                            // Same path as archivoFirmado, so the stamped document overwrites the
                            // signed one.
                            nuevaRuta = Path.GetDirectoryName(rutaxml) + "\\" + Path.GetFileNameWithoutExtension(rutaxml) + ".xml";
                            this.mLog = this.mLog + "Contruye archivo de salida " + DateTime.Now.ToString();
                            // Ack and mack are the same field, so this writes the merged document.
                            this.Modulo.ConstruirArchivoTexto(nuevaRuta, this.mack, ref this.mDescripcionError);

                            this.mack = this.Ack;
                        }
                    }
                    else
                        return;
                }
                else
                {
                    this.Modulo.MuestraErrorSellado(resultado, ref this.mDescripcionError);
                }
            }
            catch (Exception ex)
            {
                mDescripcionError = ex.Message;
            }
        }

        /// <summary>
        /// Stamps a document that is already signed: no signing or validation is done here. After
        /// sending, it merges the stamp and saves the result together with the addenda file.
        /// </summary>
        public void SoloTimbrar()
        {
            string nuevaRuta;
            string archivoFirmado;
            string logPath;

            try
            {
                // cfdiFirmado comes from the input path as given and is used only to look for a
                // Complemento; the text actually sent comes from the .xml-named path below.
                string cfdiFirmado = File.ReadAllText(mRutaArchivo);
                string rutaxml = mRutaArchivo;
                archivoFirmado = Path.GetDirectoryName(rutaxml) + "\\" + Path.GetFileNameWithoutExtension(rutaxml) + ".xml";

                string cadenaOriginal;
                cadenaOriginal = Sat.MakePipeStringFromXml(archivoFirmado);

                FileStream fs = new FileStream(archivoFirmado, FileMode.Open);
                StreamReader sr = new StreamReader(fs, Encoding.UTF8);
                string cfdi = sr.ReadToEnd();
                fs.Close();
                fs.Dispose();

                // Starts the search at index 1; a result above 1 means some Complemento tag (any
                // prefix) exists in the input. This decides the CFDI branch only.
                var Complemento = cfdiFirmado.IndexOf("Complemento>", 1);

                if (mGuardarLog)
                {
                    logPath = Application.StartupPath + "\\Log_XMLAntesTimbrar.txt";
                    this.Modulo.ConstruirArchivoTexto(logPath, cfdi, ref this.mDescripcionError);
                }

                TimbradoCFD ServicioTimbrar;
                if (mModoPruebas)
                {
                   ServicioTimbrar = new TimbradoCFD(mRutaTimbrarPruebas);
                }
                else
                {
                    ServicioTimbrar = new TimbradoCFD(mRutaTimbrarProd);
                }
                System.Net.ServicePointManager.Expect100Continue = false;
                // Caps the wait on the stamping call; Timbrar and TimbrarSinFirmaSat leave the
                // client's default timeout.
                ServicioTimbrar.Timeout = 5000;
                this.Ack = ServicioTimbrar.TimbradoCFDStrXML(cfdi, mUser, mpwd);

                if (mGuardarLog)
                {
                    logPath = Application.StartupPath + "\\Log_AckPAC.txt";
                    this.Modulo.ConstruirArchivoTexto(logPath, this.Ack, ref this.mDescripcionError);
                }

                System.Xml.Linq.XElement xmlAC = System.Xml.Linq.XElement.Parse(this.Ack);
                if (xmlAC.Element("Mensaje") != null)
                    this.mDescripcionError = xmlAC.Element("Mensaje").Value;
                // Null or empty both mean no Mensaje was found, so the stamp is merged.
                if (string.IsNullOrEmpty(this.mDescripcionError))
                {
                    Ack = Ack.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                    var retencion = cfdi.IndexOf("retenciones:Retenciones");
                    if (retencion > 0)
                    {
                        // With an existing retenciones Complemento, the stamp goes in front of its
                        // closing tag, so it becomes the last child of that complement.
                        if (cfdi.IndexOf("<retenciones:Complemento>") > 0)
                        {
                            this.Ack = this.Ack + "</retenciones:Complemento>";
                            this.Ack = cfdi.Replace("</retenciones:Complemento>", this.Ack);
                            if (mGuardarLog)
                            {
                                logPath = Application.StartupPath + "\\Log_AckPAC2.txt";
                                this.Modulo.ConstruirArchivoTexto(logPath, this.Ack, ref this.mDescripcionError);
                            }
                        }
                        else
                        {
                            this.Ack = "<retenciones:Complemento>" + this.Ack + "</retenciones:Complemento></retenciones:Retenciones>";
                            this.Ack = cfdi.Replace("</retenciones:Retenciones>", this.Ack);
                            if (mGuardarLog)
                            {
                                logPath = Application.StartupPath + "\\Log_AckPAC3.txt";
                                this.Modulo.ConstruirArchivoTexto(logPath, this.Ack, ref this.mDescripcionError);
                            }
                        }
                    }
                    else
                    {
                        // The closing Complemento tag is removed and then rebuilt after the stamp
                        // just before the closing root, so the stamp ends up after the existing
                        // complement children. Every occurrence of the closing tag is removed by
                        // Replace.
                        if (Complemento > 1) {
                            this.Ack = this.Ack + "</cfdi:Complemento></cfdi:Comprobante>";
                            cfdi = cfdi.Replace("</cfdi:Complemento>", "");
                            this.Ack = cfdi.Replace("</cfdi:Comprobante>", this.Ack);
                            if (mGuardarLog)
                            {
                                logPath = Application.StartupPath + "\\Log_AckPAC4.txt";
                                this.Modulo.ConstruirArchivoTexto(logPath, this.Ack, ref this.mDescripcionError);
                            }
                        }
                        else {
                            this.Ack = "<cfdi:Complemento>" + this.Ack + "</cfdi:Complemento></cfdi:Comprobante>";
                            this.Ack = cfdi.Replace("</cfdi:Comprobante>", this.Ack);
                            if (mGuardarLog)
                            {
                                logPath = Application.StartupPath + "\\Log_AckPAC5.txt";
                                this.Modulo.ConstruirArchivoTexto(logPath, this.Ack, ref this.mDescripcionError);
                            }
                        }
                    }
                    nuevaRuta = Path.GetDirectoryName(rutaxml) + "\\" + Path.GetFileNameWithoutExtension(rutaxml) + ".xml";
                    this.mLog = this.mLog + "Contruye archivo de salida " + DateTime.Now.ToString();

                    // Writes the merged document together with the addenda file to the .xml path.
                    this.Modulo.GuardarCFDIConAddenda(nuevaRuta, this.mRutaArchivoAddenda, this.mack, ref this.mDescripcionError);

                    this.mack = this.Ack;

                }
            }
            catch (Exception ex)
            {
                mDescripcionError = ex.Message;
            }
        }

        /// <summary>
        /// Cancels the document identified by mUuid. Steps: seal the request, send it, wait
        /// TiempoEspera, fetch the acknowledgements, then query the status through REST and build a
        /// RespuestaPac summary in mack.
        /// </summary>
        public void cancelaCFDi()
        {
                
            // Created outside the try, so an exception from the constructor is not caught here.
            WSMasterEdi.TimbradoCFDServiceExternal ws = new WSMasterEdi.TimbradoCFDServiceExternal();
            try
            {
                string typecfdi = "CFDI";
                int retencion;
                string xml = File.ReadAllText(mRutaXMLCFDI);
                // Any occurrence of "Retenciones" after position 1 marks the document as a
                // retenciones document for the seal and for the status override below.
                retencion = xml.IndexOf("Retenciones");

                if (retencion > 1) {typecfdi = "Retencion";}

                byte[] xmlBytes;
                SelloCFDI.Cancelacion Sello = new SelloCFDI.Cancelacion();
                mSelloCancelacion = Sello.CreaSelloCancelacion(ref this.mRutaCer, ref this.mRutaKey, ref this.mPwdKey, ref this.mRfc, ref this.mFecha, ref this.mUuid, ref typecfdi, ref  this.mMotivoCancelacion,ref this.mUUIDsustitucion);           
                // An empty seal string gives zero bytes, and then nothing is sent and
                // Sello.DescripcionError becomes the error.
                xmlBytes = Encoding.ASCII.GetBytes(this.mSelloCancelacion);
                string[] UuidPost = new String[] { this.mUuid };
                if (xmlBytes.Length != 0)
                {
                    if (mModoPruebas)
                        ws.Url = mRutaCancelaPruebas;
                    else
                        ws.Url = mRutaCancelaProd;
                    System.Net.ServicePointManager.Expect100Continue = false;
                    string respuesta = ws.EnviarXmlCancelacionCFDIUsr(xmlBytes, mUser, mpwd);
                    // The root element name in the reply is renamed to SolicitudCancelacion.
                    respuesta = respuesta.Replace("MasTimbrado", "SolicitudCancelacion");

                    //Esperando solicitud de cancelacion 
                    System.Threading.Thread.Sleep(TiempoEspera);

                    string acuses = ws.ConsultaCancelacionCFDIUsr(UuidPost, mUser, mpwd);
                    // A reply that is only an empty root element is treated as no acknowledgement.
                    if (acuses == "<MasTimbrado />")
                    {
                        acuses = null;
                    }

                    string acusecancela = null;
                    if (acuses != null)
                    {
                        acusecancela = acuses;
                        this.mCodigoError = "";
                        this.mDescripcionError = "";
                    }

                    //respuesta de cancelacion PAC
                    string ErrorCancelar = respuesta;

                    string Total;
                    string receptor;
                    // Only an empty receiver RFC triggers reading Total and Rfc from the XML
                    // attributes; otherwise both come from the request. A null mRfcReceptor takes
                    // the else branch.
                    if (this.mRfcReceptor == "")
                    {
                        Total = FirmaSAT.Sat.GetXmlAttribute(mRutaXMLCFDI, "Total", "cfdi:Comprobante");
                        receptor = FirmaSAT.Sat.GetXmlAttribute(mRutaXMLCFDI, "Rfc", "cfdi:Receptor");
                    }
                    else
                    {
                        Total = this.mTotal;
                        receptor = this.mRfcReceptor;
                    }

                    var apirest = new ApiRest();

                    string credenciales = this.mUser + ":" + this.mpwd;
                    // Standard HTTP Basic header: base64 of "user:password".
                    string credencialesb64 = "Basic " + CryptoSysPKI.Cnv.ToBase64(credenciales);
                    // Keys are written unquoted and the seal is always empty; the uuid, issuer
                    // RFC, receiver RFC and total identify the document.
                    var body = "{\n"+
                        "  uuid  : \"" + this.mUuid + "\",\n"+
                        "  rfcemisor  : \"" + this.mRfc + "\",\n"+
                        "  rfcreceptor  : \"" + receptor + "\",\n"+
                        "  total  : \"" + Total +"\",\n"+
                        "  sello  : \"\"\n}\n" ;
                    
                    // Read through dynamic, so each property name must match what ApiRest.Post
                    // returns or the access fails at run time and the catch records it.
                    dynamic ConsultaAPIRest = apirest.Post(this.mRutaConsultaCFDI, body, credencialesb64);
                    string estado = ConsultaAPIRest.Estado;                 
                    string codigoEstatus = ConsultaAPIRest.CodigoEstatus;                  
                    string esCancelable = ConsultaAPIRest.EsCancelable;                   
                    string estatusCancelacion = ConsultaAPIRest.EstatusCancelacion;                   
                    string validacionEFOS = ConsultaAPIRest.ValidacionEFOS;

                    // When the status service already reports the document as cancelled, the
                    // request is sent again and the acknowledgements are fetched again, so the
                    // stored acuse reflects that state.
                    if (estado == "Cancelado") {
                        respuesta = ws.EnviarXmlCancelacionCFDIUsr(xmlBytes, mUser, mpwd);
                        respuesta = respuesta.Replace("MasTimbrado", "SolicitudCancelacion");
                        acuses = ws.ConsultaCancelacionCFDIUsr(UuidPost, mUser, mpwd);
                        if (acuses == "<MasTimbrado />")
                        {
                            acuses = null;
                        }

                        acusecancela = null;
                        if (acuses != null)
                        {
                            acusecancela = acuses;
                            this.mCodigoError = "";
                            this.mDescripcionError = "";
                        }

                        ErrorCancelar = respuesta;
                    }
                    // Retenciones documents are always reported as cancelled, whatever the status
                    // query returned.
                    if (retencion > 0) {
                        estado = "Cancelado";
                    }

                    // On cancellation, mack is the acknowledgement, then CR LF, then the status
                    // summary, and the acknowledgement alone is written to mRutaArchivo. If no
                    // acknowledgement arrived, acusecancela is null.
                    if (estado == "Cancelado")
                    {
                        respuesta = "<RespuestaPac>" +Convert.ToChar(13)+Convert.ToChar(10)+
                                        "<Estado>" + estado + "</Estado>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                        "<CodigoEstatus>" + codigoEstatus + "</CodigoEstatus>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                        "<EsCancelable>" + esCancelable + "</EsCancelable>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                        "<EstatusCancelacion>" + estatusCancelacion + "</EstatusCancelacion>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                        "<ValidacionEFOS>" + validacionEFOS + "</ValidacionEFOS>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                  "</RespuestaPac>";

                        this.mack = acusecancela + Convert.ToChar(13) + Convert.ToChar(10) + respuesta;
                        this.mDescripcionError = "";                       
                        this.Modulo.ConstruirArchivoTexto(this.mRutaArchivo, acusecancela, ref this.mDescripcionError);
                    }
                    else
                    {
                        // Otherwise the summary also carries the raw cancellation reply inside
                        // RespuestaPac, and mack holds only that summary.
                        respuesta = "<RespuestaPac>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                        "<Estado>" + estado + "</Estado>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                        "<CodigoEstatus>" + codigoEstatus + "</CodigoEstatus>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                        "<EsCancelable>" + esCancelable + "</EsCancelable>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                        "<EstatusCancelacion>" + estatusCancelacion + "</EstatusCancelacion>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                        "<ValidacionEFOS>" + validacionEFOS + "</ValidacionEFOS>" + Convert.ToChar(13) + Convert.ToChar(10) +
                                         ErrorCancelar + Convert.ToChar(13) +
                                  "</RespuestaPac>";

                        this.mack = respuesta;
                        this.mDescripcionError = "";
                    }


                    if (mGuardarLog)
                    {
                        string logPath = Application.StartupPath + "\\Log_RespuestaCancelacionPAC.txt";
                        this.Modulo.ConstruirArchivoTexto(logPath, respuesta, ref this.mDescripcionError);
                    }

                }
                else this.mDescripcionError = Sello.DescripcionError;
            }

            catch (Exception ex)
            {
                this.mDescripcionError = ex.Message;
            }
        }
        /// <summary>
        /// Stamps without FirmaSAT signing. It builds the original chain with an XSLT, signs it
        /// with SelloCFDI, writes the seal and certificate into the document's attributes, then
        /// stamps and merges like Timbrar.
        /// </summary>
        public void TimbrarSinFirmaSat()
        {
            string nuevaRuta;
            string archivoFirmado;
            string cadenaOriginal;
            string logPath;
            string rutaxml;
            string rutaXSLT;
            string selloAuxPath = "";
            string certificadoAuxPath = "";
            int retenciones;

            SelloCFDI.SelloCFDI sello = new SelloCFDI.SelloCFDI();
            try
            {
                //Certificado
                string certificadoAux = "";

                rutaxml = mRutaArchivo;
                archivoFirmado = Path.GetDirectoryName(rutaxml) + "\\" + Path.GetFileNameWithoutExtension(rutaxml) + ".xml";
                string xml = File.ReadAllText(rutaxml);

                selloAuxPath = "";
                // A match at position 0 does not count; the same value later picks the retenciones
                // merge branch.
                retenciones = xml.IndexOf("retenciones:Retenciones");
                if (retenciones > 0)
                {
                    // Retenciones use the retenciones.xslt file and the Sello/Cert attributes;
                    // other documents use cadenaoriginal_3_2.xslt and the lower-case
                    // sello/certificado attributes. Both XSLT files must exist under the XSLT
                    // folder of the startup path.
                    rutaXSLT = Application.StartupPath + "\\XSLT\\retenciones.xslt";
                    selloAuxPath = "//@Sello";
                    certificadoAuxPath = "//@Cert";
                }
                else
                {
                    rutaXSLT = Application.StartupPath + "\\XSLT\\cadenaoriginal_3_2.xslt";
                    selloAuxPath = "//@sello";
                    certificadoAuxPath = "//@certificado";
                }
                // Paso 1.- Crear la cadena original
                cadenaOriginal = sello.ObtenerCadenaOriginal(rutaxml, rutaXSLT);

                //Subir los sellos a tags especificos
                //Sello
                string selloAux = sello.SellaCadena(mRutaKey, mPwdKey, cadenaOriginal);

                sello.CertificadoBase64(mRutaCer, ref certificadoAux);

                // Creating an XmlDocument object 
                XmlDocument documento = new XmlDocument(); 
                // Loading the XML file  
                documento.Load(rutaxml);
                // Create navigator  
                XPathNavigator navigator = documento.CreateNavigator();
                // Namespace manager to handle namespace
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(navigator.NameTable);
                // Adding new namespace to Namespace Manager  

                nsmgr.AddNamespace("cfdi", "http://www.sat.gob.mx/cfd/3");
                // The expression matches every attribute with this name anywhere in the document,
                // not only on the root, and each one receives the seal.
                foreach (XPathNavigator node in navigator.Select(selloAuxPath, nsmgr))
                {
                    node.SetValue(selloAux);
                }

                foreach (XPathNavigator node in navigator.Select(certificadoAuxPath, nsmgr))
                {
                    node.SetValue(certificadoAux);
                }

                // The stamping request and the merge below use this resealed text; the file on
                // disk stays as it was until the final write.
                xml = navigator.OuterXml;

                #region Guardar Archivo Log de Sellado
                if (this.mGuardarLog)
                {
                    logPath = Application.StartupPath + "\\Log_CadenaOriginal.txt";
                    this.Modulo.ConstruirArchivoTexto(logPath, cadenaOriginal, ref this.mDescripcionError);
                    logPath = Application.StartupPath + "\\Log_Sello.txt";
                    this.Modulo.ConstruirArchivoTexto(logPath, selloAux, ref this.mDescripcionError);
                    logPath = Application.StartupPath + "\\Log_Certificado.txt";
                    this.Modulo.ConstruirArchivoTexto(logPath, certificadoAux, ref this.mDescripcionError);
                    logPath = Application.StartupPath + "\\Log_XMLAntesTimbrar.txt";
                    this.Modulo.ConstruirArchivoTexto(logPath, xml, ref this.mDescripcionError);
                }
                #endregion

                TimbradoCFD ServicioTimbrar;
                if (mModoPruebas)
                    ServicioTimbrar = new TimbradoCFD(mRutaTimbrarPruebas);
                else
                    ServicioTimbrar = new TimbradoCFD(mRutaTimbrarProd);
                // Sent without changing Expect100Continue or the timeout here.
                this.Ack = ServicioTimbrar.TimbradoCFDStrXML(xml, mUser, mpwd);

                System.Xml.Linq.XElement xmlAC = System.Xml.Linq.XElement.Parse(Ack);
                if (xmlAC.Element("Mensaje") != null)
                    mDescripcionError = xmlAC.Element("Mensaje").Value;
                // Null or empty both allow the merge.
                if (mDescripcionError == string.Empty || mDescripcionError == null)
                {
                    Ack = Ack.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                    if (retenciones > 0)
                    {
                        // Same merge rules as Timbrar, applied to the resealed text instead of the
                        // signed file.
                        if (xml.IndexOf("<retenciones:Complemento>") == -1)
                        {
                            this.Ack = "<retenciones:Complemento>" + this.Ack + "</retenciones:Complemento></retenciones:Retenciones>";
                            this.Ack = xml.Replace("</retenciones:Retenciones>", this.Ack);
                        }
                        else
                        {
                            this.Ack = "<retenciones:Complemento>" + this.Ack;
                            this.Ack = xml.Replace("<retenciones:Complemento>", this.Ack);
                        }
                    }
                    else
                    {
                        if (xml.IndexOf("<cfdi:Complemento>") == -1)
                        {
                            this.Ack = "<cfdi:Complemento>" + this.Ack + "</cfdi:Complemento></cfdi:Comprobante>";
                            this.Ack = xml.Replace("</cfdi:Comprobante>", this.Ack);
                        }
                        else
                        {
                            this.Ack = "<cfdi:Complemento>" + this.Ack;
                            this.Ack = xml.Replace("<cfdi:Complemento>", this.Ack);
                        }
                    }

                    nuevaRuta = Path.GetDirectoryName(rutaxml) + "\\" + Path.GetFileNameWithoutExtension(rutaxml) + ".xml";
                    // Overwrites the .xml path; for an input already ending in .xml this replaces
                    // the unsigned source.
                    this.Modulo.ConstruirArchivoTexto(nuevaRuta, this.Ack, ref this.mDescripcionError);

                    this.mack = this.Ack;
                }
            }
            catch (Exception ex)
            {
                this.mDescripcionError = ex.Message;
            }
        }

        /// <summary>
        /// Loads each service URL from an attribute of the same element in RutasPac.xml in the
        /// startup folder; which URL a call uses is chosen later by mModoPruebas.
        /// </summary>
        public void LeerUrl()
        {
            string RutaLect = Application.StartupPath + "\\RutasPac.xml";

            this.mRutaTimbrarPruebas = Sat.GetXmlAttribute(RutaLect, "TimbrarPruebas", "MASTEREDI");
            this.mRutaTimbrarProd = Sat.GetXmlAttribute(RutaLect, "TimbrarProd", "MASTEREDI");

            this.mRutaCancelaPruebas = Sat.GetXmlAttribute(RutaLect, "CancelaPruebas", "MASTEREDI");
            this.mRutaCancelaProd = Sat.GetXmlAttribute(RutaLect, "CancelaProd", "MASTEREDI");

            this.mRutaRetTimbrarPruebas = Sat.GetXmlAttribute(RutaLect, "RetTimbrarPruebas", "MASTEREDI");
            this.mRutaRetTimbrarProd = Sat.GetXmlAttribute(RutaLect, "RetTimbrarProd", "MASTEREDI");

            this.mRutaConsultaCFDI = Sat.GetXmlAttribute(RutaLect, "ConsultaCFDI", "MASTEREDI");
        }

               
    }
}
