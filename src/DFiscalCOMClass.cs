/*
 * Drives a fiscal printer over one serial port through a request-and-reply exchange, and turns
 * each reply into one of the public Retorno structs. Each public command checks the port with
 * AbrirPuerto, builds a frame in tramaSalida with PurgeMessage and the AddMessageField and
 * AddNumerField helpers, and sends it with SendSerialMessage. It then calls GetCommunicationState
 * until the device answers ACK or NAK, the wait times out, or the port reports an error. The
 * DataReceived handler only counts events and wakes the waiter; GetCommunicationState does the
 * reading, strips the framing into _paqueteEntrada and splits it into _listaEntrada, and the
 * calling method parses the fields. The frame, the reply buffers and the wait settings are single
 * instance fields that every command reuses, so commands must not overlap, and the port must be
 * opened by name once before any command runs.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace DFiscalCOM
{
    /// <summary>
    /// Holds one serial port and one exchange in flight at a time. Each query keeps its last parsed
    /// reply in its public Retorno field until that query succeeds again. A query that gets no
    /// usable reply returns its code and leaves its struct unchanged; the one exception is
    /// ObtenerEstadoConexionDT, which also records a NAK.
    /// </summary>
    public class DFiscalCOMClass
    {
        /// <summary>
        /// The single SerialPort, reused across AbrirPuerto calls; AbrirPuerto attaches the data
        /// and error handlers to it before each open.
        /// </summary>
        private SerialPort _serialPort = new SerialPort();
        /// <summary>
        /// AbrirPuerto sets this to "" and then fills it with the matching system port name, so an
        /// empty value after the search means the requested port does not exist.
        /// </summary>
        private string portName = "COM1";
        /// <summary>
        /// Applied at every open; nothing in the class changes it, so each open uses 9600.
        /// </summary>
        private int BaudRate = 9600;
        /// <summary>
        /// Static, so every instance of the class shares this one event. The data and error
        /// handlers set it, and GetCommunicationState resets it and waits on it.
        /// </summary>
        private static ManualResetEvent expectedReceived = new ManualResetEvent(false);
        /// <summary>
        /// Guards the Reset and Set calls on expectedReceived but not the WaitOne, so a Set from a
        /// handler thread cannot interleave with the Reset.
        /// </summary>
        private object expectedLock = new object();
        /// <summary>
        /// Outgoing frame buffer. PurgeMessage replaces it with a new stream that starts with STX,
        /// the Add helpers append fields, and SendSerialMessage closes it with ETX before writing
        /// it.
        /// </summary>
        private MemoryStream tramaSalida = new MemoryStream();
        /// <summary>
        /// Reply payload without framing, set by GetCommunicationState. It becomes "" whenever a
        /// reply completes, and gets text only when the reply ends in ACK and is longer than three
        /// characters.
        /// </summary>
        private string _paqueteEntrada = "";
        /// <summary>
        /// Result of the current exchange. It is -1 after each send, the last byte of a completed
        /// reply, or 9 when the port error handler runs. GetCommunicationState returns it as soon
        /// as it is positive and no counted data is left unread.
        /// </summary>
        private int CommunicationState = -1;

        /// <summary>
        /// Default length, in milliseconds, of one WaitOne in GetCommunicationState.
        /// </summary>
        private const int TiempoEspera = 5000;
        /// <summary>
        /// One-shot wait override. A command sets it before SendSerialMessage, which copies it into
        /// millisEspera and puts it back to TiempoEspera, so a longer wait applies only to the next
        /// exchange.
        /// </summary>
        private int CambiarMillisEspera = TiempoEspera;
        /// <summary>
        /// Wait used by GetCommunicationState for each attempt. Three empty attempts end the
        /// exchange with 8, so the 5000 ms default allows up to 15000 ms in total.
        /// </summary>
        private int millisEspera = TiempoEspera;
        private int bytes_espera;

        /// <summary>
        /// Payload split on the separator passed to GetCommunicationState. SendSerialMessage sets
        /// it to null, and it stays null when the reply has no payload, which the parsers report as
        /// 11.
        /// </summary>
        private string[] _listaEntrada;

        /// <summary>
        /// Protocol control bytes. The methods use NUL, STX, ETX, ACK, NAK and FS. Passing NUL as a
        /// separator to the Add helpers writes no byte at all.
        /// </summary>
        private const byte _cc_NUL = 0;	/* Null */
        private const byte _cc_SOH = 1;	/* Start of Header */
        private const byte _cc_STX = 2;	/* Start of Text */
        private const byte _cc_ETX = 3;	/* End of Text */
        private const byte _cc_EOT = 4;	/* End of Transmission */
        private const byte _cc_ENQ = 5;	/* Enquiry */
        private const byte _cc_ACK = 6;	/* Acknowledge */
        private const byte _cc_BEL = 7;	/* Bell */
        private const byte _cc_BS = 8;	/* Backspace */
        private const byte _cc_HT = 9;	/* Horizontal Tab */
        private const byte _cc_LF = 10;	/* NL line feed, new line */
        private const byte _cc_VT = 11;	/* Vertical Tab */
        private const byte _cc_FF = 12;	/* NP form feed, new page */
        private const byte _cc_CR = 13;	/* Carriage Return */
        private const byte _cc_SO = 14;	/* Shift Out / X-On */
        private const byte _cc_SI = 15;	/* Shift In / X-Off */
        private const byte _cc_DLE = 16;	/* Data Line Escape */
        private const byte _cc_DC1 = 17;	/* Device Control 1 (oft. XON) */
        private const byte _cc_DC2 = 18;	/* Device Control 2 */
        private const byte _cc_DC3 = 19;	/* Device Control 3 (oft. XOFF) */
        private const byte _cc_DC4 = 20;	/* Device Control 4 */
        private const byte _cc_NAK = 21;	/* Negative Acknowledgement */
        private const byte _cc_SYN = 22;	/* Synchronous Idle */
        private const byte _cc_ETB = 23;	/* End of Transmit Block */
        private const byte _cc_CAN = 24;	/* Cancel */
        private const byte _cc_EM = 25;	/* End of Medium */
        private const byte _cc_SUB = 26;	/* Substitute */
        private const byte _cc_ESC = 27;	/* Escape */
        private const byte _cc_FS = 28;	/* File Separator */
        private const byte _cc_GS = 29;	/* Group Separator */
        private const byte _cc_RS = 30;	/* Record Separator */
        private const byte _cc_US = 31;	/* Unit Separator */
        private const byte _cc_DEL = 127;	/* DEL */
        /// <summary>
        /// Return value for success; every other return value is a nonzero code.
        /// </summary>
        private const int SUCCESS = 0;

        private bool mensajeRecibido = false;
        /// <summary>
        /// paquetesRecibidos counts DataReceived events since the last send, and paquetesLeidos
        /// counts the chunks GetCommunicationState has read. Data counts as pending while the first
        /// is larger than the second.
        /// </summary>
        private int paquetesRecibidos = 0;
        private int paquetesLeidos = 0;

        private enum EstadoEquipoFiscal
        {
            EN_ESPERA = 0,
            INICIO_VENTA,
            VENTA,
            SUBTOTAL,
            PAGO,
            FIN_VENTA,
            NO_FISCAL,
            PROGRAMACION,
            ERROR,
            INICIO_DEVOLUCION,
            DEVOLUCION
        }

        /// <summary>
        /// Its values 0 and 1 are the only usTipo values PagoCF accepts; PagoCF takes a ushort, so
        /// callers cast.
        /// </summary>
        public enum TipoPago
        {
            ANULACION = 0,
            PAGO
        }

        /// <summary>
        /// Values 0 to 3 match the iTipo range that ItemFactura and ItemNotaCredito accept; any
        /// other value returns 0x101 from them.
        /// </summary>
        public enum TipoItem
        {
            VENTA = 0,
            ANULACION,
            DESCUENTO,
            RECARGO
        }

        /// <summary>
        /// DescuentoGlobal and RecargoGlobal pass these values to DesRecGlobal, where 1 selects
        /// command byte 126 and any other value selects 92.
        /// </summary>
        public enum TipoModificacionGLobal
        {
            DESCUENTO = 0,
            RECARGO
        }

        /// <summary>
        /// Values 0 to 4 match the rate index range that ItemFactura and ItemNotaCredito accept;
        /// above 4 they return 0x111.
        /// </summary>
        public enum TipoImpuesto
        {
            EXENTO = 0,
            GENERAL,
            REDUCIDA,
            ADICIONAL,
            PERCIBIDO
        }

        /// <summary>
        /// ObtenerEstado fills this from the first eight payload characters, and PagoCF reads
        /// iEstado to decide whether a payment may be sent.
        /// </summary>
        public struct stRetornoObtenerEstado
        {
            public string sBitsStatus;
            public int iEstado;
            /// <summary>
            /// Holds the character code of the eighth payload character, not its digit value, so a
            /// '1' is stored as 49.
            /// </summary>
            public int sStatusValidacion;
        }

        public stRetornoObtenerEstado RetornoObtenerEstado;

        public struct stRetornoObtenerFechaHora
        {
            public string sFecha;
            public string shora;
        }

        public stRetornoObtenerFechaHora RetornoObtenerFechaHora;

        public struct stRetornoObtenerCaracteristicasPC
        {
            public string sIdPais;
            public ushort usVersionFwH;
            public ushort usVersionFwL;
            public string sMarca;
            public string sModelo;
            public ushort usIdMecanismo;
            public uint uiCapacidadMf;
            public uint uiCapacidadMa;
            public uint uiCapacidadRestanteMf;
            public string sCapacidadRestanteMa;
        }

        public stRetornoObtenerCaracteristicasPC RetornoObtenerCaracteristicasPC;

        public struct stRetornoObtenerDatosSerializacion
        {
            public string sSerialFiscal;
            public string sSerialPrinter;
            public string sSerialKit;
            public string sSerialMf;
            public string sSerialMa;
        }

        public stRetornoObtenerDatosSerializacion RetornoObtenerDatosSerializacion;

        public struct stRetornoObtenerDatosFiscalizacion
        {
            public string sRazonSocialContribuyente;
            public string sDireccionFiscalContribuyente;
            public string sRifContribuyente;
            public string sRazonSocialDistribuidor;
            public string sRifDistribuidor;
            public ushort usTasa1;
            public ushort usTasa2;
            public ushort usTasa3;
        }

        public stRetornoObtenerDatosFiscalizacion RetornoObtenerDatosFiscalizacion;

        public struct stRetornoObtenerInformacionMemoriaAuditoria
        {
            public string sSerialFiscal;
            public string sRifContribuyente;
            public ushort usNumeroMA;
            public uint uiCapacidadMa;
            public string sCapacidadRestanteMa;
        }

        public stRetornoObtenerInformacionMemoriaAuditoria RetornoObtenerInformacionMemoriaAuditoria;

        /// <summary>
        /// Shared shape for RetornoObtenerLineasEncabezado and RetornoObtenerLineasCola. A line the
        /// device reports as unset is stored as an empty string.
        /// </summary>
        public struct stRetornoObtenerLineas
        {
            public string sLinea;
        }

        public stRetornoObtenerLineas RetornoObtenerLineasEncabezado;

        public stRetornoObtenerLineas RetornoObtenerLineasCola;

        public struct stRetornoObtenerAnchoCarro
        {
            public ushort usAnchoCarro;
        }

        public stRetornoObtenerAnchoCarro RetornoObtenerAnchoCarro;

        public struct stRetornoObtenerEstadoMecanismo
        {
            public string sEstadoMecanismo;
        }

        public stRetornoObtenerEstadoMecanismo RetornoObtenerEstadoMecanismo;

        public struct stRetornoAbrirCF
        {
            public uint uiNumeroDocumento;
            public uint uiNumeroDocumentoAnulado;
        }

        public stRetornoAbrirCF RetornoAbrirCF;

        /// <summary>
        /// SubtotalCF fills this from the first ten reply fields. ulIGTF comes from an optional
        /// eleventh field and is zero when that field is absent.
        /// </summary>
        public struct stRetornoSubtotalCF
        {
            public ulong ulSubtotalDocumento;
            public ulong ulSubtotalNetoExento;
            public ulong ulSubtotalNetoImpuesto1;
            public ulong ulImpuesto1;
            public ulong ulSubtotalNetoImpuesto2;
            public ulong ulImpuesto2;
            public ulong ulSubtotalNetoImpuesto3;
            public ulong ulImpuesto3;
            public uint uiCantidadItems;
            public ulong ulSubtotalNetoPercibido;
            public ulong ulIGTF;
        }

        public stRetornoSubtotalCF RetornoSubtotalCF;

        public struct stRetornoReporteZ
        {
            public uint uiNumeroReporte;
        }

        public stRetornoReporteZ RetornoReporteZ;

        /// <summary>
        /// Filled by InformacionComprobanteFiscal. DesRecGlobal multiplies the five net subtotals
        /// by its percentage.
        /// </summary>
        public struct stRetornoInformacionComprobanteFiscal
        {
            public uint uiNumeroDocumento;
            public ushort usItemsVendidos;
            public ulong ulSubtotalNetoExento;
            public ulong ulSubtotalNetoImpuesto1;
            public ulong ulSubtotalNetoImpuesto2;
            public ulong ulSubtotalNetoImpuesto3;
            public ulong ulSubtotalNetoPercibido;
            public ushort usEstado;
        }

        public stRetornoInformacionComprobanteFiscal RetornoInformacionComprobanteFiscal;

        public struct stRetornoObtenerTasa
        {
            public ulong ulTasaCambio;
        }

        public stRetornoObtenerTasa RetornoObtenerTasa;

        public struct stRetornoObtenerInformacionEquipo
        {
            public string sDOH;
            public string sRif;
            public ushort usTasaG;
            public ushort usTasaR;
            public ushort usTasaA;
            public ushort usDecimales;
            public string sMoneda;
            public string sSerial;
            public string sFecha;
            public string sHora;
            public ushort usIGTF;
        }

        public stRetornoObtenerInformacionEquipo RetornoObtenerInformacionEquipo;

        public struct stRetornoObtenerContadores
        {
            public uint uiUltimaFactura;
            public uint uiUltimaFacturaAnulada;
            public uint uiUltimaNotaCredito;
            public uint uiUltimaNotaCreditoAnulada;
        }

        public stRetornoObtenerContadores RetornoObtenerContadores;

        /// <summary>
        /// ObtenerInformacionJornada and ObtenerReporteZElectronico both fill this struct, each
        /// setting its own subset of fields. Fields the latest call did not set keep their values
        /// from earlier calls.
        /// </summary>
        public struct stRetornoDatosJornada
        {
            public ushort usNumeroZ;
            public string sFecha;
            public string sHora;
            public string sFechaZ;
            public string sHoraZ;
            public string sFechaUltimaFactura;
            public string sHoraUltimaFactura;
            public ulong ulBiFacturasExento;
            public ulong ulBiFacturasImp1;
            public ulong ulBiFacturasImp2;
            public ulong ulBiFacturasImp3;
            public ulong ulBiFacturasPecibido;
            public ulong ulImpuestoFacturasImp1;
            public ulong ulImpuestoFacturasImp2;
            public ulong ulImpuestoFacturasImp3;
            public ulong ulBiNotasCreditoExento;
            public ulong ulBiNotasCreditoImp1;
            public ulong ulBiNotasCreditoImp2;
            public ulong ulBiNotasCreditoImp3;
            public ulong ulBiNotasCreditoPercibido;
            public ulong ulImpuestoNotasCreditoImp1;
            public ulong ulImpuestoNotasCreditoImp2;
            public ulong ulImpuestoNotasCreditoImp3;
            public ulong ulBiDescuentosExento;
            public ulong ulBiDescuentosImp1;
            public ulong ulBiDescuentosImp2;
            public ulong ulBiDescuentosImp3;
            public ulong ulBiDescuentosPercibido;
            public ulong ulImpuestoDescuentosImp1;
            public ulong ulImpuestoDescuentosImp2;
            public ulong ulImpuestoDescuentosImp3;
            public ulong ulBiRecargosExento;
            public ulong ulBiRecargosImp1;
            public ulong ulBiRecargosImp2;
            public ulong ulBiRecargosImp3;
            public ulong ulBiRecargosPercibido;
            public ulong ulImpuestoRecargosImp1;
            public ulong ulImpuestoRecargosImp2;
            public ulong ulImpuestoRecargosImp3;
            public ulong ulBiAnulacionesExento;
            public ulong ulBiAnulacionesImp1;
            public ulong ulBiAnulacionesImp2;
            public ulong ulBiAnulacionesImp3;
            public ulong ulBiAnulacionesPercibido;
            /// <summary>
            /// Despite its name, after either fill method this holds the parsed final number minus
            /// the parsed initial number.
            /// </summary>
            public uint uiNumeroFacturaInicial;
            public uint uiNumeroFacturaFinal;
            public uint uiNumeroNotaCreditoFinal;
            public uint uiCantidadNotasCredito;
            public uint uiCantidadNoFiscal;
            public uint uiUltimoNoFiscal;
            public uint uiCantidadFacturasAnuladas;
            public uint uiUltimaFacturaAnulada;
            public ushort usTasaG;
            public ushort usTasaR;
            public ushort usTasaA;
            public ushort usDecimales;
            public string sMoneda;
            public string sSerial;
            public uint uiPagoUSD;
        }

        public stRetornoDatosJornada RetornoDatosJornada;

        public struct stRetornoObtenerInformacionDT
        {
            public string sModelo;
            public string sVersionFW;
            public string sTerminaID;
            public string sDireccionMAC;
            public string sBuildNo;
        }

        public stRetornoObtenerInformacionDT RetornoObtenerInformacionDT;

        public struct stRetornoObtenerInformacionConexionDT
        {
            public string sDireccionIP;
            public string sSSID;
            public ushort usSignalQty;
        }

        public stRetornoObtenerInformacionConexionDT RetornoObtenerInformacionConexionDT;

        /// <summary>
        /// ObtenerEstadoConexionDT sets this to true on ACK and false on NAK.
        /// </summary>
        public struct stRetornoObtenerEstadoConexionDT
        {
            public bool boConectado;
        }

        public stRetornoObtenerEstadoConexionDT RetornoObtenerEstadoConexionDT;

        /// <summary>
        /// Opens the named port, or, when no name is given, only confirms that the port is already
        /// open. Every command calls it with no name, so the port must first be opened by name, or
        /// commands return 4. Returns 0 on success, 1 when the name is not among the system ports,
        /// 2 or 5 when Open throws, and 4 when no name is given and the port is closed.
        /// </summary>
        public int AbrirPuerto(string Puerto = "")
        {
            Logger($"AbrirPuerto: {Puerto}");
            // Null or empty name: nothing is reopened, and an already open port is reused with its
            // current settings.
            if (string.IsNullOrEmpty(Puerto))
            {
                if (_serialPort.IsOpen)
                {
                    Logger($"AbrirPuerto Ok");
                    return SUCCESS;
                }

                return 4; // Debe enviar el nombre del COM
            }

            // A named call closes an open port first, even when the name is the same, so the
            // settings below are applied again.
            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
            }

            portName = "";

            // The match uses exact, case-sensitive string equality against GetPortNames, so a name
            // that differs only in letter case from the listed one is not found.
            foreach (string s in SerialPort.GetPortNames())
            {
                if (Puerto.Equals(s))
                {
                    portName = s;
                    break;
                }
            }

            if (string.IsNullOrEmpty(portName))
            {
                return 1; // Pto fiscal no encontrado
            }
            else
            {
                // Stop bits and handshake are not set here, so the port keeps its current values
                // for them.
                _serialPort.PortName = portName;
                _serialPort.BaudRate = BaudRate;
                _serialPort.DataBits = 8;
                _serialPort.Parity = Parity.None;
                // Reads in GetCommunicationState only request bytes that are already buffered, so
                // the wait for a reply is governed by millisEspera, not by this timeout.
                _serialPort.ReadTimeout = 30000;
                // A write that cannot finish within 500 ms makes SerialPort.Write in
                // SendSerialMessage throw TimeoutException, which is not caught there.
                _serialPort.WriteTimeout = 500;
                // Each handler is removed before it is added, so reopening the same instance keeps
                // one subscription and each event fires once.
                _serialPort.DataReceived -= new SerialDataReceivedEventHandler(this.Evento_DataRecibida);
                _serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(this.Evento_ErrorPuertoSerial);
                _serialPort.DataReceived += new SerialDataReceivedEventHandler(this.Evento_DataRecibida);
                _serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(this.Evento_ErrorPuertoSerial);
                try
                {
                    _serialPort.Open();
                }
                catch (InvalidOperationException ExceptionInvalidOperationException)
                {
                    Logger($"AbrirPuerto [Error] InvalidOperationException:{ExceptionInvalidOperationException.Message}");
                    return 2; // Pto fiscal abierto por alguna aplicacion
                }
                catch (ArgumentOutOfRangeException ExceptionArgumentOutOfRangeException)
                {

                    Logger($"AbrirPuerto [Error] ArgumentOutOfRangeException:{ExceptionArgumentOutOfRangeException.Message}");
                    return 5;//Exception al abrir puerto
                }
                catch (Exception ex)
                {
                    Logger($"AbrirPuerto [Error] Exception:{ex.Message}");
                    return 2; // Pto fiscal abierto por alguna aplicacion
                }

                Logger($"AbrirPuerto Ok");
                return SUCCESS;
            }

        }

        /// <summary>
        /// Always returns 0, whether or not the port was open. The handlers stay attached, and the
        /// next named open replaces them.
        /// </summary>
        public int CerrarPuerto()
        {
            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
            }

            return SUCCESS;
        }

        public bool isPuertoSerialAbierto()
        {
            return (_serialPort.IsOpen);
        }

        /**********************************************************************
			<summary>Envía el comando de Obtener Estado</summary>
			<returns>Si el comando es exitoso retorna 0 o un Código de Error</returns>
		 **********************************************************************/
        public int ObtenerEstado()
        {
            // With no name, AbrirPuerto only checks that the port is open; any nonzero code is
            // passed straight back to the caller.
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // SendSerialMessage copies this into millisEspera, so the status wait lasts at most
            // three times 5000 ms.
            CambiarMillisEspera = TiempoEspera; // clave cambiar tiempo de espera

            // The frame is STX, the single command character '_', then ETX; the NUL separator adds
            // no byte.
            PurgeMessage();
            AddMessageField('_', _cc_NUL);
            SendSerialMessage();

            do
            {
                // bytesEspera 0 means only a reply whose last byte is ACK or NAK ends the wait.
                // The loop calls again while the result is 7.
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // A reply shorter than 8 payload characters is reported as 11.
                if (_paqueteEntrada.Length < 8)
                {
                    return 11;
                }
                // Characters 0 to 5 are kept as a status string. Character 6 is a digit turned
                // into its value by subtracting 48, so '3' gives iEstado 3.
                RetornoObtenerEstado.sBitsStatus = _paqueteEntrada.Substring(0, 6);
                RetornoObtenerEstado.iEstado = Convert.ToInt32(_paqueteEntrada[6]) - 48;
                RetornoObtenerEstado.sStatusValidacion = _paqueteEntrada[7];
                return SUCCESS;
            }
            else
            {
                return respuesta;
            }
        }

        /**********************************************************************
			<summary>Envía el comando de Obtener Caracteristicas del Punto de Venta</summary>
			<returns>Si el comando es exitoso retorna 0 o un Código de Error</returns>
		 **********************************************************************/
        public int ObtenerCaracteristicasPc()
        {

            // No wait override is set, so the default applies, because the previous send reset it.
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // The frame is STX, '!', ETX. The reply is FS-separated and must have at least ten
            // fields.
            PurgeMessage();
            AddMessageField('!', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // The numeric fields use TryParse, so a non-numeric field yields 0 instead of an
                // error and the call still returns 0. Fields past the tenth are ignored.
                if (_listaEntrada != null && _listaEntrada.Length > 9)
                {
                    RetornoObtenerCaracteristicasPC.sIdPais = _listaEntrada[0];
                    UInt16.TryParse(_listaEntrada[1], out RetornoObtenerCaracteristicasPC.usVersionFwH);
                    UInt16.TryParse(_listaEntrada[2], out RetornoObtenerCaracteristicasPC.usVersionFwL);
                    RetornoObtenerCaracteristicasPC.sMarca = _listaEntrada[3];
                    RetornoObtenerCaracteristicasPC.sModelo = _listaEntrada[4];
                    UInt16.TryParse(_listaEntrada[5], out RetornoObtenerCaracteristicasPC.usIdMecanismo);
                    UInt32.TryParse(_listaEntrada[6], out RetornoObtenerCaracteristicasPC.uiCapacidadMf);
                    UInt32.TryParse(_listaEntrada[7], out RetornoObtenerCaracteristicasPC.uiCapacidadMa);
                    UInt32.TryParse(_listaEntrada[8], out RetornoObtenerCaracteristicasPC.uiCapacidadRestanteMf);
                    RetornoObtenerCaracteristicasPC.sCapacidadRestanteMa = _listaEntrada[9];
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        public int ObtenerInformacionEquipo()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // Allows 10000 ms per wait attempt, up to 30000 ms before code 8.
            CambiarMillisEspera = 10000; // clave cambiar tiempo de espera

            PurgeMessage();
            // Two-character command string. The fields of this reply are separated by '*' instead
            // of FS.
            AddMessageField("Y0", -1, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, '*');
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // Needs at least four fields. A fifth field, when present, is parsed into usIGTF;
                // otherwise usIGTF keeps its earlier value.
                if (_listaEntrada != null && _listaEntrada.Length > 3)
                {
                    // Field 0 is fixed-width: 10 characters, then 15 characters, then the rest
                    // parsed as a number. A field shorter than 25 characters makes Substring throw
                    // ArgumentOutOfRangeException, which is not caught here.
                    RetornoObtenerInformacionEquipo.sDOH = _listaEntrada[0].Substring(0, 10);
                    RetornoObtenerInformacionEquipo.sRif = _listaEntrada[0].Substring(10, 15);
                    UInt16.TryParse(_listaEntrada[0].Substring(25), out RetornoObtenerInformacionEquipo.usTasaG);
                    UInt16.TryParse(_listaEntrada[1], out RetornoObtenerInformacionEquipo.usTasaR);
                    UInt16.TryParse(_listaEntrada[2], out RetornoObtenerInformacionEquipo.usTasaA);
                    // Field 3 is fixed-width too. Character 0 is the decimals digit, and
                    // characters 11-13, 15-24, 25-32 and 33-36 are copied, so the field must be at
                    // least 37 characters long; characters 1-10 and 14 are skipped.
                    UInt16.TryParse(_listaEntrada[3].Substring(0, 1), out RetornoObtenerInformacionEquipo.usDecimales);
                    RetornoObtenerInformacionEquipo.sMoneda = _listaEntrada[3].Substring(11, 3);
                    RetornoObtenerInformacionEquipo.sSerial = _listaEntrada[3].Substring(15, 10);
                    RetornoObtenerInformacionEquipo.sFecha = _listaEntrada[3].Substring(25, 8);
                    RetornoObtenerInformacionEquipo.sHora = _listaEntrada[3].Substring(33, 4);
                    if (_listaEntrada.Length > 4)
                    {
                        UInt16.TryParse(_listaEntrada[4], out RetornoObtenerInformacionEquipo.usIGTF);
                    }
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        public int ObtenerContadores()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            CambiarMillisEspera = 10000; // clave cambiar tiempo de espera

            PurgeMessage();
            AddMessageField("Y3", -1, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, '*');
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // Requires exactly four '*'-separated fields, so a reply with more fields is
                // rejected with 11; most other queries here accept extra fields.
                if (_listaEntrada != null && _listaEntrada.Length == 4)
                {
                    UInt32.TryParse(_listaEntrada[0], out RetornoObtenerContadores.uiUltimaFactura);
                    UInt32.TryParse(_listaEntrada[1], out RetornoObtenerContadores.uiUltimaFacturaAnulada);
                    UInt32.TryParse(_listaEntrada[2], out RetornoObtenerContadores.uiUltimaNotaCredito);
                    UInt32.TryParse(_listaEntrada[3], out RetornoObtenerContadores.uiUltimaNotaCreditoAnulada);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        public int ObtenerDatosSerializacion()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            // The command character is a double quote.
            AddMessageField('\"', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // Only the first four fields are used, and field 3 goes to sSerialMa.
                if (_listaEntrada != null && _listaEntrada.Length > 3)
                {
                    RetornoObtenerDatosSerializacion.sSerialFiscal = _listaEntrada[0];
                    RetornoObtenerDatosSerializacion.sSerialPrinter = _listaEntrada[1];
                    RetornoObtenerDatosSerializacion.sSerialKit = _listaEntrada[2];
                    RetornoObtenerDatosSerializacion.sSerialMa = _listaEntrada[3];
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Word-wraps a text at anchoMaximoPapel. When it spans two or more lines, returns the
        /// first line centred and padded to the full width, followed directly by the second line;
        /// later lines are dropped. The input comes back unchanged when it fits on one line or when
        /// the result would reach 100 characters. With width 10 and "HELLO WORLD FOO" the lines are
        /// "HELLO" and "WORLD FOO", giving two spaces, HELLO, three spaces, then WORLD FOO: 19
        /// characters.
        /// </summary>
        String OrdenarEncabezadoSewoo(String campo, int anchoMaximoPapel)
        {
            string[] palabrasEncabezado = campo.Split(' ');
            var listaDividida = new List<string>();
            string linea = "";

            foreach (string s in palabrasEncabezado)
            {
                // The +1 counts a separating space even while the line is still empty.
                int longitudFinal = linea.Length + s.Length + 1;
                if (longitudFinal > anchoMaximoPapel)
                {
                    listaDividida.Add(linea);
                    linea = s;
                }
                else if (longitudFinal == anchoMaximoPapel)
                {
                    linea = linea + " " + s;
                    listaDividida.Add(linea);
                    linea = "";
                }
                else
                {
                    if (linea.Length == 0)
                    {
                        linea = s;
                    }
                    else
                    {
                        linea = linea + " " + s;
                    }
                }
            }
            if (linea.Length > 0)
            {
                listaDividida.Add(linea);
            }

            // Centring example: width 10 and "HELLO" put (10-5)/2 = 2 spaces before and 3 after,
            // exactly 10 characters, so the second line begins right after the full width.
            if (listaDividida.Count > 1)
            {
                String linea1 = listaDividida[0];
                linea1 = new string(' ', (anchoMaximoPapel - linea1.Length) / 2) + linea1;
                linea1 += new string(' ', anchoMaximoPapel - linea1.Length);

                String nuevoEnc = linea1 + listaDividida[1];
                if (nuevoEnc.Length < 100)
                {
                    return nuevoEnc;
                }
            }

            return campo;
        }

        public int ObtenerDatosFiscalizacion()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('&', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // Needs at least six fields. The first three are copied as text and the next three
                // are parsed as ushort rates.
                if (_listaEntrada != null && _listaEntrada.Length > 5)
                {
                    RetornoObtenerDatosFiscalizacion.sRazonSocialContribuyente = _listaEntrada[0];
                    RetornoObtenerDatosFiscalizacion.sDireccionFiscalContribuyente = _listaEntrada[1];
                    RetornoObtenerDatosFiscalizacion.sRifContribuyente = _listaEntrada[2];
                    UInt16.TryParse(_listaEntrada[3], out RetornoObtenerDatosFiscalizacion.usTasa1);
                    UInt16.TryParse(_listaEntrada[4], out RetornoObtenerDatosFiscalizacion.usTasa2);
                    UInt16.TryParse(_listaEntrada[5], out RetornoObtenerDatosFiscalizacion.usTasa3);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        public int ObtenerInformacionMemoriaAuditoria()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('g', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // This reply is parsed by fixed positions within the whole payload, not by fields,
                // and must be longer than 34 characters.
                if (_paqueteEntrada != null && _paqueteEntrada.Length > 34)
                {
                    RetornoObtenerInformacionMemoriaAuditoria.sSerialFiscal = _paqueteEntrada.Substring(0, 10);
                    // Takes the 16 characters at positions 10-25. The next line keeps the first 15
                    // of them with surrounding spaces trimmed, so character 25 is dropped.
                    RetornoObtenerInformacionMemoriaAuditoria.sRifContribuyente = _paqueteEntrada.Substring(10, 16);
                    RetornoObtenerInformacionMemoriaAuditoria.sRifContribuyente = RetornoObtenerInformacionMemoriaAuditoria.sRifContribuyente.Substring(0, 15).Trim();
                    // Characters 26-29 and 30-32 are parsed as numbers, and everything from
                    // character 33 on is kept as text.
                    UInt16.TryParse(_paqueteEntrada.Substring(26, 4), out RetornoObtenerInformacionMemoriaAuditoria.usNumeroMA);
                    UInt32.TryParse(_paqueteEntrada.Substring(30, 3), out RetornoObtenerInformacionMemoriaAuditoria.uiCapacidadMa);
                    RetornoObtenerInformacionMemoriaAuditoria.sCapacidadRestanteMa = _paqueteEntrada.Substring(33);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        public int ObtenerInformacionJornada()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField("Y2", -1, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, '*');
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // Needs at least 32 '*'-separated fields. Fields 0-6 are invoices, 7-13 credit
                // notes and 14-20 discounts, each group as the exempt base, three taxed bases and
                // three tax amounts.
                if (_listaEntrada != null && _listaEntrada.Length >= 32)
                {

                    UInt64.TryParse(_listaEntrada[0], out RetornoDatosJornada.ulBiFacturasExento);
                    UInt64.TryParse(_listaEntrada[1], out RetornoDatosJornada.ulBiFacturasImp1);
                    UInt64.TryParse(_listaEntrada[2], out RetornoDatosJornada.ulBiFacturasImp2);
                    UInt64.TryParse(_listaEntrada[3], out RetornoDatosJornada.ulBiFacturasImp3);
                    UInt64.TryParse(_listaEntrada[4], out RetornoDatosJornada.ulImpuestoFacturasImp1);
                    UInt64.TryParse(_listaEntrada[5], out RetornoDatosJornada.ulImpuestoFacturasImp2);
                    UInt64.TryParse(_listaEntrada[6], out RetornoDatosJornada.ulImpuestoFacturasImp3);

                    UInt64.TryParse(_listaEntrada[7], out RetornoDatosJornada.ulBiNotasCreditoExento);
                    UInt64.TryParse(_listaEntrada[8], out RetornoDatosJornada.ulBiNotasCreditoImp1);
                    UInt64.TryParse(_listaEntrada[9], out RetornoDatosJornada.ulBiNotasCreditoImp2);
                    UInt64.TryParse(_listaEntrada[10], out RetornoDatosJornada.ulBiNotasCreditoImp3);
                    UInt64.TryParse(_listaEntrada[11], out RetornoDatosJornada.ulImpuestoNotasCreditoImp1);
                    UInt64.TryParse(_listaEntrada[12], out RetornoDatosJornada.ulImpuestoNotasCreditoImp2);
                    UInt64.TryParse(_listaEntrada[13], out RetornoDatosJornada.ulImpuestoNotasCreditoImp3);

                    UInt64.TryParse(_listaEntrada[14], out RetornoDatosJornada.ulBiDescuentosExento);
                    UInt64.TryParse(_listaEntrada[15], out RetornoDatosJornada.ulBiDescuentosImp1);
                    UInt64.TryParse(_listaEntrada[16], out RetornoDatosJornada.ulBiDescuentosImp2);
                    UInt64.TryParse(_listaEntrada[17], out RetornoDatosJornada.ulBiDescuentosImp3);
                    UInt64.TryParse(_listaEntrada[18], out RetornoDatosJornada.ulImpuestoDescuentosImp1);
                    UInt64.TryParse(_listaEntrada[19], out RetornoDatosJornada.ulImpuestoDescuentosImp2);
                    UInt64.TryParse(_listaEntrada[20], out RetornoDatosJornada.ulImpuestoDescuentosImp3);

                    UInt32.TryParse(_listaEntrada[21], out RetornoDatosJornada.uiNumeroFacturaInicial);
                    UInt32.TryParse(_listaEntrada[22], out RetornoDatosJornada.uiNumeroFacturaFinal);
                    // uiNumeroFacturaInicial is overwritten with final minus initial: initial 120
                    // and final 150 store 30. If initial is larger than final, the unsigned
                    // subtraction wraps around in the default unchecked context.
                    RetornoDatosJornada.uiNumeroFacturaInicial = RetornoDatosJornada.uiNumeroFacturaFinal - RetornoDatosJornada.uiNumeroFacturaInicial;
                    // Field 23 packs three values: characters 0-7, characters 8-11, and the rest
                    // parsed as a count. A field shorter than 12 characters makes Substring throw.
                    RetornoDatosJornada.sFechaUltimaFactura = _listaEntrada[23].Substring(0, 8);
                    RetornoDatosJornada.sHoraUltimaFactura = _listaEntrada[23].Substring(8, 4);
                    UInt32.TryParse(_listaEntrada[23].Substring(12), out RetornoDatosJornada.uiCantidadNoFiscal);
                    UInt32.TryParse(_listaEntrada[24], out RetornoDatosJornada.uiUltimoNoFiscal);
                    UInt32.TryParse(_listaEntrada[25], out RetornoDatosJornada.uiCantidadFacturasAnuladas);
                    UInt32.TryParse(_listaEntrada[26], out RetornoDatosJornada.uiUltimaFacturaAnulada);
                    UInt32.TryParse(_listaEntrada[27], out RetornoDatosJornada.uiCantidadNotasCredito);
                    UInt32.TryParse(_listaEntrada[28], out RetornoDatosJornada.uiNumeroNotaCreditoFinal);
                    // Field 29 is packed the same way: 10 characters of serial, then 8 characters,
                    // then 4, and the remainder parsed as an amount.
                    RetornoDatosJornada.sSerial = _listaEntrada[29].Substring(0, 10);
                    RetornoDatosJornada.sFecha = _listaEntrada[29].Substring(10, 8);
                    RetornoDatosJornada.sHora = _listaEntrada[29].Substring(18, 4);
                    UInt64.TryParse(_listaEntrada[29].Substring(22), out RetornoDatosJornada.ulBiFacturasPecibido);
                    UInt64.TryParse(_listaEntrada[30], out RetornoDatosJornada.ulBiNotasCreditoPercibido);
                    UInt32.TryParse(_listaEntrada[31], out RetornoDatosJornada.uiPagoUSD);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        public int ObtenerFechaHora()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('f', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // The payload must be exactly 12 characters: the first 8 go to sFecha and the last
                // 4 to shora.
                if (_paqueteEntrada != null && _paqueteEntrada.Length == 12)
                {
                    RetornoObtenerFechaHora.sFecha = _paqueteEntrada.Substring(0, 8);
                    RetornoObtenerFechaHora.shora = _paqueteEntrada.Substring(8);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        public int ConfigurarFechaHora(string sFecha, string sHora)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            // Because NUL separators write nothing, the frame carries 'C', the date text and the
            // time text back to back, sent exactly as given with no length or format check.
            AddMessageField('C', _cc_NUL);
            AddMessageField(sFecha, -1, _cc_NUL);
            AddMessageField(sHora, -1, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        public int ObtenerLineasEncabezado(int iNumLinea)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // The frame is '(' followed by the line number as plain decimal text with no padding,
            // then '1'; ObtenerLineasCola sends '0' in that place.
            PurgeMessage();
            AddMessageField('(', _cc_NUL);
            AddMessageField(iNumLinea.ToString(), -1, _cc_NUL);
            AddMessageField('1', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_paqueteEntrada != null)
                {
                    // A payload that starts with ";;" is reported as an empty line, so text
                    // written as ";;;" by the Configurar methods reads back as empty.
                    if (_paqueteEntrada.StartsWith(";;"))
                    {
                        RetornoObtenerLineasEncabezado.sLinea = "";
                    }
                    else
                    {
                        RetornoObtenerLineasEncabezado.sLinea = _paqueteEntrada;
                    }
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        public int ConfigurarLineasEncabezado(int iNumLinea, string sTexto)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // Null or empty text is replaced before sending, so an empty line is still sent as a
            // non-empty field.
            if (string.IsNullOrEmpty(sTexto))
            {
                sTexto = ";;;";
            }

            // The frame is 'F', the line number, '1', then the text, all with no separators;
            // non-ASCII characters go through CharToByte.
            PurgeMessage();
            AddMessageField('F', _cc_NUL);
            AddMessageField(iNumLinea.ToString(), -1, _cc_NUL);
            AddMessageField('1', _cc_NUL);
            AddMessageField(sTexto, -1, _cc_NUL);

            SendSerialMessage();
            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }


        /// <summary>
        /// Same exchange as ObtenerLineasEncabezado with '0' in place of '1', storing the result in
        /// RetornoObtenerLineasCola.
        /// </summary>
        public int ObtenerLineasCola(int iNumLinea)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('(', _cc_NUL);
            AddMessageField(iNumLinea.ToString(), -1, _cc_NUL);
            AddMessageField('0', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_paqueteEntrada != null)
                {
                    if (_paqueteEntrada.StartsWith(";;"))
                    {
                        RetornoObtenerLineasCola.sLinea = "";
                    }
                    else
                    {
                        RetornoObtenerLineasCola.sLinea = _paqueteEntrada;
                    }
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Same frame and empty-text rule as ConfigurarLineasEncabezado, with '0' in place of '1'.
        /// </summary>
        public int ConfigurarLineasCola(int iNumLinea, string sTexto)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            if (string.IsNullOrEmpty(sTexto))
            {
                sTexto = ";;;";
            }

            PurgeMessage();
            AddMessageField('F', _cc_NUL);
            AddMessageField(iNumLinea.ToString(), -1, _cc_NUL);
            AddMessageField('0', _cc_NUL);
            AddMessageField(sTexto, -1, _cc_NUL);

            SendSerialMessage();
            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Sends command byte 0x93 and then the rate zero-padded to nine digits, so 3650 becomes
        /// 000003650. A value with more than nine digits is sent in full, not cut.
        /// </summary>
        public int ConfigurarTasa(UInt64 ulTasa)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField(0x93, _cc_NUL);
            AddNumerField(ulTasa, 9);

            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Parses the whole payload as one number. An empty or non-numeric payload leaves
        /// ulTasaCambio at 0 and still returns 0.
        /// </summary>
        public int ObtenerTasa()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField(0x94, _cc_NUL);

            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_paqueteEntrada != null)
                {
                    UInt64.TryParse(_paqueteEntrada, out RetornoObtenerTasa.ulTasaCambio);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Single-character command with no reply data; only the ACK matters.
        /// </summary>
        public int AvanzarPapel()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('U', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// The drawer number is sent as unpadded decimal text after ']', so 0 sends the single
        /// character '0'.
        /// </summary>
        public int AbrirCajonDinero(ushort iCajon = 0)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField(']', _cc_NUL);
            AddMessageField(iCajon.ToString(), -1, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Stores the whole payload as text, even when it is empty.
        /// </summary>
        public int ObtenerEstadoMecanismoImpresion()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('e', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_paqueteEntrada != null)
                {
                    RetornoObtenerEstadoMecanismo.sEstadoMecanismo = _paqueteEntrada;
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// ItemFactura and ItemNotaCredito call this to learn the line width. The payload is parsed
        /// as a whole, and an empty payload returns 11.
        /// </summary>
        public int ObtenerAnchoCarro()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('J', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_paqueteEntrada != null && _paqueteEntrada.Length > 0)
                {
                    UInt16.TryParse(_paqueteEntrada, out RetornoObtenerAnchoCarro.usAnchoCarro);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Opens a document and returns its number and a second number from the first two
        /// '*'-separated reply fields; the reply needs at least two fields, otherwise 11 is
        /// returned.
        /// </summary>
        public int AbrirCF(uint Tipo, string sNombreCliente = "", string sRifCliente = "", string sFechaFactura = "", string sNumeroFactura = "", string sSerialFactura = "")
        {

            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // Tipo values above 2 are treated as 1, while 0, 1 and 2 pass through unchanged.
            if (Tipo > 2)
            {
                Tipo = 1;
            }

            PurgeMessage();
            AddMessageField('L', _cc_NUL);
            AddMessageField('&', _cc_NUL);
            // Fields here end with FS, unlike most commands, and the last field of each branch
            // ends with NUL, which writes nothing.
            AddMessageField(Tipo.ToString(), -1, _cc_FS);
            // Customer fields are sent only when a name is given. With Tipo 2, four more fields
            // follow the name (rif, date, number, serial); with other types only the rif follows.
            // An empty name sends just the type, even if the other arguments are set.
            if (sNombreCliente.Length > 0)
            {
                AddMessageField(sNombreCliente, -1, _cc_FS);
                if (Tipo == 2)
                {
                    AddMessageField(sRifCliente, -1, _cc_FS);
                    AddMessageField(sFechaFactura, -1, _cc_FS);
                    AddMessageField(sNumeroFactura, -1, _cc_FS);
                    AddMessageField(sSerialFactura, -1, _cc_NUL);
                }
                else
                {
                    AddMessageField(sRifCliente, -1, _cc_NUL);
                }
            }

            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, '*');
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_paqueteEntrada != null)
                {
                    if (_listaEntrada != null && _listaEntrada.Length >= 2)
                    {
                        UInt32.TryParse(_listaEntrada[0], out RetornoAbrirCF.uiNumeroDocumento);
                        UInt32.TryParse(_listaEntrada[1], out RetornoAbrirCF.uiNumeroDocumentoAnulado);
                        return SUCCESS;
                    }
                    else
                    {
                        return 11;
                    }
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Sends one item line. It does not call AbrirPuerto before sending the item, so the port
        /// must already be open; an iTipo or usTasa out of range returns before anything is sent.
        /// </summary>
        public int ItemFactura(uint iTipo, string sDescripcion, ulong ulPrecio, ushort usTasa)
        {
            // usTasa is the rate index from 0 to 4, sent as unpadded digits at the end of the
            // frame.
            if (usTasa > 4)
            {
                return 0x111;
            }

            string cadena = "";
            int TamPrecioUnitario = 10;

            // Prices above ten nines need a 12-digit field and the alternate command strings;
            // 9999999999 itself still uses the 10-digit form, where 12345 goes out as 0000012345.
            if (ulPrecio > 9999999999)
            {
                TamPrecioUnitario = 12;
                // An iTipo outside 0 to 3 returns 0x101 without sending anything.
                switch (iTipo)
                {
                    case 0:
                        cadena = "H1";
                        break;
                    case 1:
                        cadena = "H0";
                        break;
                    case 2:
                        cadena = "`0";
                        break;
                    case 3:
                        cadena = "`1";
                        break;
                    default:
                        return 0x101;
                }
            }
            else
            {
                switch (iTipo)
                {
                    case 0:
                        cadena = "N1";
                        break;
                    case 1:
                        cadena = "N0";
                        break;
                    case 2:
                        cadena = "[0";
                        break;
                    case 3:
                        cadena = "[1";
                        break;
                    default:
                        return 0x101;
                }
            }

            // A description longer than 20 characters is first printed in parts as comment lines.
            // The part width is the carriage width when that query succeeds and 40 otherwise, and
            // the results of those comment commands are not checked.
            if (sDescripcion.Length > 20)
            {
                int iAnchoMaximoTiquet = 40;
                if (ObtenerAnchoCarro() == SUCCESS)
                {
                    iAnchoMaximoTiquet = RetornoObtenerAnchoCarro.usAnchoCarro;
                }

                while (sDescripcion.Length > 20)
                {
                    // Splits a long description into comment lines no wider than the paper and
                    // keeps the last 20 characters for the item line itself. With a width of 40
                    // and 50 characters, i = 30, one comment is printed, and 20 characters remain.
                    // With 100 characters, comments of 40 and 40 are printed and 20 remain.
                    int i = Math.Min(iAnchoMaximoTiquet, sDescripcion.Length - 20);
                    if(i > sDescripcion.Length)
                    {
                        i = sDescripcion.Length;
                    }
                    LineaComentarioCF(sDescripcion.Substring(0, i));
                    sDescripcion = sDescripcion.Substring(i);
                }
            }

            PurgeMessage();
            AddMessageField(cadena, -1, _cc_NUL);
            // Pads the description with spaces to 20 characters. PadRight never cuts text, which
            // is why the loop above first shortens it to 20 characters at most.
            AddMessageField(sDescripcion, 20, _cc_NUL);
            AddNumerField(ulPrecio, TamPrecioUnitario);
            AddNumerField(usTasa);

            SendSerialMessage();
            int respuesta;
            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Same checks, description splitting and frame layout as ItemFactura, with its own command
        /// strings for tipos 0 and 1; tipos 2 and 3 send the same strings as in ItemFactura. The
        /// port must already be open, for the same reason.
        /// </summary>
        public int ItemNotaCredito(uint iTipo, string sDescripcion, ulong ulPrecio, ushort iTasa)
        {
            if (iTasa > 4)
            {
                return 0x111;
            }

            string cadena = "";
            int TamPrecioUnitario = 10;
            if (ulPrecio > 9999999999)
            {
                TamPrecioUnitario = 12;
                switch (iTipo)
                {
                    case 0:
                        cadena = "I1";
                        break;
                    case 1:
                        cadena = "I0";
                        break;
                    case 2:
                        cadena = "`0";
                        break;
                    case 3:
                        cadena = "`1";
                        break;
                    // An unknown iTipo returns 0x101 without sending anything.
                    default:
                        return 0x101;
                }
            }
            else
            {
                switch (iTipo)
                {
                    case 0:
                        cadena = "R1";
                        break;
                    case 1:
                        cadena = "R0";
                        break;
                    case 2:
                        cadena = "[0";
                        break;
                    case 3:
                        cadena = "[1";
                        break;
                    default:
                        return 0x101;
                }
            }

            // Prints comment lines no wider than the carriage width, 40 if the query fails, until
            // at most 20 characters remain for the item line.
            if (sDescripcion.Length > 20)
            {
                int iAnchoMaximoTiquet = 40;
                if (ObtenerAnchoCarro() == SUCCESS)
                {
                    iAnchoMaximoTiquet = RetornoObtenerAnchoCarro.usAnchoCarro;
                }
                while (sDescripcion.Length > 20)
                {
                    int i = Math.Min(iAnchoMaximoTiquet, sDescripcion.Length - 20);
                    if (i > sDescripcion.Length)
                    {
                        i = sDescripcion.Length;
                    }

                    LineaComentarioCF(sDescripcion.Substring(0, i));
                    sDescripcion = sDescripcion.Substring(i);
                }
            }
            PurgeMessage();

            AddMessageField(cadena, -1, _cc_NUL);
            AddMessageField(sDescripcion, 20, _cc_NUL);
            AddNumerField(ulPrecio, TamPrecioUnitario);
            AddNumerField(iTasa);

            SendSerialMessage();
            int respuesta;
            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// A nonzero ulPagoDivisa is sent zero-padded to 14 digits after its two-character command.
        /// Zero sends a different two-character command with no amount.
        /// </summary>
        public int SubtotalCF(UInt64 ulPagoDivisa = 0)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            if (ulPagoDivisa > 0)
            {
                // 'Ä' is above 0x7F and not in CharToByte's table, so its UTF-16 value, 0xC4, is
                // cast straight to one byte.
                AddMessageField("ÄT", -1, _cc_NUL);
                AddNumerField(ulPagoDivisa, 14);
            }
            else
            {
                AddMessageField("ÄR", -1, _cc_NUL);
            }


            SendSerialMessage();
            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_listaEntrada != null)
                {
                    // Needs ten fields; an eleventh field, when present, is read as ulIGTF.
                    if (_listaEntrada.Length >= 10)
                    {
                        // Cleared first so that a reply without the eleventh field does not keep a
                        // value from an earlier subtotal.
                        RetornoSubtotalCF.ulIGTF = 0;
                        UInt64.TryParse(_listaEntrada[0], out RetornoSubtotalCF.ulSubtotalDocumento);
                        UInt64.TryParse(_listaEntrada[1], out RetornoSubtotalCF.ulSubtotalNetoExento);
                        UInt64.TryParse(_listaEntrada[2], out RetornoSubtotalCF.ulSubtotalNetoImpuesto1);
                        UInt64.TryParse(_listaEntrada[3], out RetornoSubtotalCF.ulImpuesto1);
                        UInt64.TryParse(_listaEntrada[4], out RetornoSubtotalCF.ulSubtotalNetoImpuesto2);
                        UInt64.TryParse(_listaEntrada[5], out RetornoSubtotalCF.ulImpuesto2);
                        UInt64.TryParse(_listaEntrada[6], out RetornoSubtotalCF.ulSubtotalNetoImpuesto3);
                        UInt64.TryParse(_listaEntrada[7], out RetornoSubtotalCF.ulImpuesto3);
                        UInt32.TryParse(_listaEntrada[8], out RetornoSubtotalCF.uiCantidadItems);
                        UInt64.TryParse(_listaEntrada[9], out RetornoSubtotalCF.ulSubtotalNetoPercibido);
                        if (_listaEntrada.Length > 10)
                        {
                            UInt64.TryParse(_listaEntrada[10], out RetornoSubtotalCF.ulIGTF);
                        }
                        return SUCCESS;
                    }
                    else
                    {
                        return 11;
                    }
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Applies a percentage, given in hundredths of a percent, to each of the document's five
        /// net subtotals, and sends the five amounts instead of the percentage. It first refreshes
        /// RetornoInformacionComprobanteFiscal, which also checks that the port is open. On ACK it
        /// prints the whole-number percentage as a comment line.
        /// </summary>
        private int DesRecGlobal(ushort usTipo, string sDescripcion, uint uiPorcentaje)
        {
            int respuesta = InformacionComprobanteFiscal();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // Integer arithmetic truncates: an exempt subtotal of 20000 at 1250 (12.50%) gives
            // 20000 * 1250 / 10000 = 2500, and 20001 also gives 2500.
            ulong ulSubtotalNetoExento = (RetornoInformacionComprobanteFiscal.ulSubtotalNetoExento * uiPorcentaje) / 10000;
            ulong ulSubtotalNetoImpuesto1 = (RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto1 * uiPorcentaje) / 10000;
            ulong ulSubtotalNetoImpuesto2 = (RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto2 * uiPorcentaje) / 10000;
            ulong ulSubtotalNetoImpuesto3 = (RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto3 * uiPorcentaje) / 10000;
            ulong ulSubtotalNetoPercibido = (RetornoInformacionComprobanteFiscal.ulSubtotalNetoPercibido * uiPorcentaje) / 10000;

            // Each of the five amounts is zero-padded to 12 digits.
            const int tam = 12;

            byte bComando = 92; //\
            if (usTipo == 1)
            {
                bComando = 126; //~
            }

            PurgeMessage();
            AddMessageField(bComando, _cc_NUL);
            // The caller's description goes in the 20-character field.
            AddMessageField(sDescripcion, 20, _cc_NUL);

            AddNumerField(ulSubtotalNetoExento, tam);
            AddNumerField(ulSubtotalNetoImpuesto1, tam);
            AddNumerField(ulSubtotalNetoImpuesto2, tam);
            AddNumerField(ulSubtotalNetoImpuesto3, tam);
            AddNumerField(ulSubtotalNetoPercibido, tam);

            SendSerialMessage();
            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                // The printed percentage drops the decimals, so 1250 prints "12%" and 50 prints
                // "0%". The result of this comment command is not checked, and the method returns
                // 0 once the amounts are acknowledged.
                LineaComentarioCF(Convert.ToString(uiPorcentaje / 100) + "%");
                return SUCCESS;
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Rejects percentages above 9999 with 0x111 before any traffic; RecargoGlobal does not
        /// check an upper limit.
        /// </summary>
        public int DescuentoGlobal(string sDescripcion, uint uiPorcentaje)
        {
            if (uiPorcentaje > 9999) // (100.00%)
            {
                return 0x111;
            }
            return DesRecGlobal((ushort)TipoModificacionGLobal.DESCUENTO, sDescripcion, uiPorcentaje);
        }

        public int RecargoGlobal(string sDescripcion, uint uiPorcentaje)
        {
            return DesRecGlobal((ushort)TipoModificacionGLobal.RECARGO, sDescripcion, uiPorcentaje);
        }

        /// <summary>
        /// Sends a payment line. It first checks that ObtenerEstado reports a state from 1 to 4;
        /// any other state returns 0x101 without sending. The state query also confirms that the
        /// port is open.
        /// </summary>
        public int PagoCF(ushort usTipo, string sDescripcion, ulong ulMonto, bool bDivisa = false)
        {
            if (usTipo > 1)
            {
                return 0x111; //ERROR PARAMETROS, SOLO DOS TIPOS DE PAGOS
            }

            // The limit is fourteen nines, which matches the widest amount field used below.
            if (ulMonto > 99999999999999)
            {
                return 0x111; //ERROR PARAMETROS, MONTO MAYOR A LO PERMITIDO POR EL EQUIPO
            }

            int respuesta = ObtenerEstado();
            if (respuesta > 0)
            {
                return respuesta;
            }

            string cadena;
            int iEspacio = 12;
            if ((RetornoObtenerEstado.iEstado > 0) && (RetornoObtenerEstado.iEstado <= 4))
            {
                // Amounts above ten nines use a 14-digit field and the 'a' command strings, and
                // smaller ones a 12-digit field with 'P', so 500 goes out as 000000000500.
                if (ulMonto > 9999999999)
                {
                    iEspacio = 14;
                    switch (usTipo)
                    {
                        case 0:
                            cadena = "a0";
                            break;

                        case 1:
                            cadena = "a1";
                            break;

                        default:
                            return 0x101;  //Error estado, el estado no es el apropiado para imprimir el formato indicado
                    }
                }
                else
                {
                    switch (usTipo)
                    {
                        case 0:
                            cadena = "P0";
                            break;

                        case 1:
                            cadena = "P1";
                            break;

                        default:
                            return 0x101; //Error estado, el estado no es el apropiado para imprimir el formato indicado
                    }

                }
            }
            else
            {
                return 0x101; //Error estado, el estado no es el apropiado para imprimir el formato indicado
            }

            // For foreign currency the first command character is replaced with 0x95 and the
            // amount always takes 14 digits, so "P1" becomes 0x95 followed by '1'. CharToByte
            // keeps 0x95 because it is not in its table.
            if (bDivisa)
            {
                iEspacio = 14;
                cadena = Convert.ToChar(0x95) + cadena.Substring(1);
            }

            PurgeMessage();
            AddMessageField(cadena, -1, _cc_NUL);
            // The description is padded to 20 characters, and longer text is sent in full.
            AddMessageField(sDescripcion, 20, _cc_NUL);
            AddNumerField(ulMonto, iEspacio);

            SendSerialMessage();
            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        public int CerrarCF()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // Allows 10000 ms per attempt, up to 30000 ms before code 8.
            CambiarMillisEspera = TiempoEspera + 5000;

            PurgeMessage();
            AddMessageField('M', _cc_NUL);
            SendSerialMessage();

            do
            {
                // bytesEspera 1 makes the first chunk read complete the reply, whatever it ends
                // with. Its last byte becomes the result, so the call succeeds only if that chunk
                // ends with ACK.
                respuesta = GetCommunicationState(1, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Single-character command; no reply data is parsed.
        /// </summary>
        public int CancelarCF()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('Q', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Prints one comment line: 'V' followed by the text, with no length limit or padding.
        /// ItemFactura, ItemNotaCredito, DesRecGlobal and the non-fiscal line wrappers all print
        /// through this method.
        /// </summary>
        public int LineaComentarioCF(string sComentario)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('V', _cc_NUL);
            AddMessageField(sComentario, -1, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /**********************************************************************
            <summary>Envía el comando de Imprimir Linea con Formatos Enriquecidos</summary>
            <param name="lineaComen">Comentario que se desea imprimir</param>
            <param name="m_bNegrita">Indica si el texto se imprimirá resaltado o en negrita</param>
            <param name="m_bDobleAlto">Indica si el texto se imprimirá con doble altura</param>
            <param name="m_bDobleAncho">Indica si el texto se imprimirá con doble ancho</param>
            <param name="m_bSubrayado">Indica si el texto se imprimirá subrayado</param>
            <param name="m_bReducido">Indica si el texto se imprimirá en letra reducida</param>
            <param name="m_bCodigoBarra">Indica si el texto sera impreso como codigo de barras</param>
            <param name="usTipoCodigoBarra">Indica el tipo de codigo de barras</param>
            <param name="bAlto">indica el alto de las barras</param>
            <param name="bAncho">indica el ancho de las barras</param>
            <param name="m_ImprCaracteres">indica si se imprimiran los caracteres del codigo de barras</param>
            <returns>Si el comando es exitoso retorna 0 o un Código de Error</returns>
            <example>m_bNegrita=false, m_bDobleAlto=false, m_bDobleAncho=false, m_bSubrayado=false, m_bReducido=false, m_bCodigoBarra=false</example>
         **********************************************************************/
        public int LineaComentarioCFTextoEnriquecido(string lineaComen, Boolean m_bNegrita = false, Boolean m_bDobleAlto = false, Boolean m_bDobleAncho = false, Boolean m_bSubrayado = false, Boolean m_bReducido = false, Boolean m_bCodigoBarra = false, UInt16 usTipoCodigoBarra = 0, Byte bAlto = 0, Byte bAncho = 0, Boolean m_ImprCaracteres = false)
        {
            // Each line sent from here starts with ESC and one attribute character, then the text.
            String sTexto = "\u001B";  //<ESC>

            Byte bValor = 0;
            // Barcode mode ignores the text-style flags. It sends 128, the barcode type as a
            // character, '1' or '0' for the readable text, then the bar width and bar height.
            if (m_bCodigoBarra)
            {
                bValor = 128;
                sTexto += Convert.ToChar(bValor);
                sTexto += Convert.ToChar(usTipoCodigoBarra);
                if (m_ImprCaracteres)
                {
                    sTexto += '1';
                }
                else
                {
                    sTexto += '0';
                }

                // Widths outside 1 to 6 fall back to 6.
                if (bAncho >= 1 && bAncho <= 6)
                {
                    sTexto += Convert.ToChar(bAncho);
                }
                else
                {
                    sTexto += '\x0006';
                }
                // bAlto is a byte, so the upper bound always holds and only 0 falls back to 0xE0,
                // which is 224.
                if (bAlto > 0 && bAlto <= 255)
                {
                    sTexto += Convert.ToChar(bAlto);
                }
                else
                {
                    sTexto += '\x00e0';
                }
            }
            else
            {
                // Style flags are OR-ed into one byte: bold plus underline gives 0x04 | 0x20 =
                // 0x24. All flags together give 0x7C, still below 0x7F, so CharToByte sends the
                // byte unchanged; with no flags a zero byte is sent.
                if (m_bNegrita)
                {
                    bValor |= 0x04;
                }
                if (m_bDobleAlto)
                {
                    bValor |= 0x08;
                }
                if (m_bDobleAncho)
                {
                    bValor |= 0x10;
                }
                if (m_bSubrayado)
                {
                    bValor |= 0x20;
                }
                if (m_bReducido)
                {
                    bValor |= 0x40;
                }

                sTexto += Convert.ToChar(bValor);
            }

            return LineaComentarioCF(sTexto + lineaComen);
        }

        /// <summary>
        /// Queries the open document; DesRecGlobal relies on this call for the subtotals it scales.
        /// </summary>
        public int InformacionComprobanteFiscal()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('K', _cc_NUL);
            SendSerialMessage();

            do
            {
                // With bytesEspera 74, the reply completes once 74 characters have arrived or the
                // buffer ends in ETX, ACK or NAK; fields are split on '*'.
                respuesta = GetCommunicationState(74, '*');
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_listaEntrada != null)
                {
                    // Field order: document number, items sold, exempt subtotal, three taxed
                    // subtotals, state, then the perceived subtotal in field 7.
                    if (_listaEntrada.Length >= 8)
                    {
                        UInt32.TryParse(_listaEntrada[0], out RetornoInformacionComprobanteFiscal.uiNumeroDocumento);
                        UInt16.TryParse(_listaEntrada[1], out RetornoInformacionComprobanteFiscal.usItemsVendidos);
                        UInt64.TryParse(_listaEntrada[2], out RetornoInformacionComprobanteFiscal.ulSubtotalNetoExento);
                        UInt64.TryParse(_listaEntrada[3], out RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto1);
                        UInt64.TryParse(_listaEntrada[4], out RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto2);
                        UInt64.TryParse(_listaEntrada[5], out RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto3);
                        UInt16.TryParse(_listaEntrada[6], out RetornoInformacionComprobanteFiscal.usEstado);
                        UInt64.TryParse(_listaEntrada[7], out RetornoInformacionComprobanteFiscal.ulSubtotalNetoPercibido);
                        return SUCCESS;
                    }
                    else
                    {
                        return 11;
                    }
                }
                else
                {
                    return 11;
                }
            }
            return respuesta;
        }

        /// <summary>
        /// Single-character command. The non-fiscal line methods that follow print through the same
        /// comment command used for fiscal documents.
        /// </summary>
        public int AbrirDNF()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            AddMessageField('S', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }


        public int LineaDNF(string sLinea)
        {
            return LineaComentarioCF(sLinea);
        }


        /// <summary>
        /// Passes every argument through unchanged; m_bImprime becomes the readable-text flag of
        /// the barcode.
        /// </summary>
        public int LineaDNF_TextoEnriquecido(string sLinea,Boolean m_bNegrita=false, Boolean m_bDobleAlto=false, Boolean m_bDobleAncho=false, Boolean m_bSubrayado=false, Boolean m_bReducido=false, Boolean m_bCodigoBarra=false, UInt16 usTipoCodigoBarra=0, Byte bAlto=0, Byte bAncho=0, Boolean m_bImprime=false)
        {
            return LineaComentarioCFTextoEnriquecido(sLinea, m_bNegrita, m_bDobleAlto, m_bDobleAncho, m_bSubrayado, m_bReducido, m_bCodigoBarra, usTipoCodigoBarra, bAlto, bAncho, m_bImprime);
        }

        public int CerrarDNF()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // Allows 15000 ms per attempt, up to 45000 ms before code 8.
            CambiarMillisEspera = 15000; // clave cambiar tiempo de espera

            PurgeMessage();
            AddMessageField('T', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        public int ReporteZ()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // Allows 25000 ms per attempt, so the wait can reach 75000 ms before code 8.
            CambiarMillisEspera = 25000;

            PurgeMessage();
            // Sends the single command byte 0x92. The payload is parsed as a whole into the report
            // number, which is 0 if the payload is not numeric.
            AddMessageField(0x92, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_paqueteEntrada != null)
                {
                    UInt32.TryParse(_paqueteEntrada, out RetornoReporteZ.uiNumeroReporte);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            return respuesta;
        }

        public int ReporteX()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            // Allows 15000 ms per attempt for this longer print.
            CambiarMillisEspera = 15000;

            PurgeMessage();
            AddMessageField('X', _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Range by report number: "W0", then both numbers zero-padded to eight digits, so 1 and 25
        /// become 00000001 and 00000025.
        /// </summary>
        public int ReporteMF(uint uiZinicial, uint uiZfinal)
        {

            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            CambiarMillisEspera = 25000;// clave cambiar tiempo de espera

            PurgeMessage();
            AddMessageField("W0", -1, _cc_NUL);
            AddNumerField(uiZinicial, 8);
            AddNumerField(uiZfinal, 8);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);
            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Range by date: uiTipo 0 sends "W1" and any other value "W2". The two date strings follow
        /// exactly as given, back to back.
        /// </summary>
        public int ReporteMF(uint uiTipo, string sFechaInicial, string sFechaFinal)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            CambiarMillisEspera = 25000;// clave cambiar tiempo de espera

            PurgeMessage();
            if (uiTipo == 0)
            {
                AddMessageField("W1", -1, _cc_NUL);
            }
            else
            {
                AddMessageField("W2", -1, _cc_NUL);
            }
            AddMessageField(sFechaInicial, -1, _cc_NUL);
            AddMessageField(sFechaFinal, -1, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);
            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;

        }

        /// <summary>
        /// iReporte of 0 or below sends "Y1" with no number. A positive value sends "Y4" and the
        /// number zero-padded to four digits, so 7 becomes 0007. Both replies fill
        /// RetornoDatosJornada from at least 22 '*'-separated fields.
        /// </summary>
        public int ObtenerReporteZElectronico(int iReporte)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            PurgeMessage();
            if (iReporte <= 0)
            {
                AddMessageField("Y1", -1, _cc_NUL);
            }
            else
            {
                AddMessageField("Y4", -1, _cc_NUL);
                AddNumerField(Convert.ToUInt64(iReporte), 4);
            }
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, '*');
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_listaEntrada != null && _listaEntrada.Length >= 22)
                {

                    UInt16.TryParse(_listaEntrada[0], out RetornoDatosJornada.usNumeroZ);
                    // Field 1 packs the date (characters 0-7), the time (8-11) and, from character
                    // 12, the exempt invoice base.
                    RetornoDatosJornada.sFechaZ = _listaEntrada[1].Substring(0, 8);
                    RetornoDatosJornada.sHoraZ = _listaEntrada[1].Substring(8, 4);
                    UInt64.TryParse(_listaEntrada[1].Substring(12), out RetornoDatosJornada.ulBiFacturasExento);

                    UInt64.TryParse(_listaEntrada[2], out RetornoDatosJornada.ulBiFacturasImp1);
                    UInt64.TryParse(_listaEntrada[3], out RetornoDatosJornada.ulBiFacturasImp2);
                    UInt64.TryParse(_listaEntrada[4], out RetornoDatosJornada.ulBiFacturasImp3);
                    UInt64.TryParse(_listaEntrada[5], out RetornoDatosJornada.ulBiNotasCreditoExento);
                    UInt64.TryParse(_listaEntrada[6], out RetornoDatosJornada.ulBiNotasCreditoImp1);
                    UInt64.TryParse(_listaEntrada[7], out RetornoDatosJornada.ulBiNotasCreditoImp2);
                    UInt64.TryParse(_listaEntrada[8], out RetornoDatosJornada.ulBiNotasCreditoImp3);
                    UInt64.TryParse(_listaEntrada[9], out RetornoDatosJornada.ulBiDescuentosExento);
                    UInt64.TryParse(_listaEntrada[10], out RetornoDatosJornada.ulBiDescuentosImp1);
                    UInt64.TryParse(_listaEntrada[11], out RetornoDatosJornada.ulBiDescuentosImp2);
                    UInt64.TryParse(_listaEntrada[12], out RetornoDatosJornada.ulBiDescuentosImp3);
                    UInt16.TryParse(_listaEntrada[13], out RetornoDatosJornada.usTasaG);
                    UInt16.TryParse(_listaEntrada[14], out RetornoDatosJornada.usTasaR);
                    UInt16.TryParse(_listaEntrada[15], out RetornoDatosJornada.usTasaA);
                    UInt32.TryParse(_listaEntrada[16], out RetornoDatosJornada.uiNumeroFacturaFinal);

                    // Field 17 packs the last invoice date and time and, from character 12, a
                    // number that the following line turns into final minus that number, as in
                    // ObtenerInformacionJornada.
                    RetornoDatosJornada.sFechaUltimaFactura = _listaEntrada[17].Substring(0, 8);
                    RetornoDatosJornada.sHoraUltimaFactura = _listaEntrada[17].Substring(8, 4);
                    UInt32.TryParse(_listaEntrada[17].Substring(12), out RetornoDatosJornada.uiNumeroFacturaInicial);
                    RetornoDatosJornada.uiNumeroFacturaInicial = RetornoDatosJornada.uiNumeroFacturaFinal - RetornoDatosJornada.uiNumeroFacturaInicial;

                    UInt32.TryParse(_listaEntrada[18], out RetornoDatosJornada.uiCantidadNotasCredito);
                    // Field 19 packs decimals (character 0), currency (1-3), serial (4-13), date
                    // (14-21), time (22-25) and the perceived base from 26 on. A shorter field
                    // makes Substring throw.
                    UInt16.TryParse(_listaEntrada[19].Substring(0, 1), out RetornoDatosJornada.usDecimales);
                    RetornoDatosJornada.sMoneda = _listaEntrada[19].Substring(1, 3);
                    RetornoDatosJornada.sSerial = _listaEntrada[19].Substring(4, 10);
                    RetornoDatosJornada.sFecha = _listaEntrada[19].Substring(14, 8);
                    RetornoDatosJornada.sHora = _listaEntrada[19].Substring(22, 4);
                    UInt64.TryParse(_listaEntrada[19].Substring(26), out RetornoDatosJornada.ulBiFacturasPecibido);

                    UInt64.TryParse(_listaEntrada[20], out RetornoDatosJornada.ulBiNotasCreditoPercibido);
                    UInt32.TryParse(_listaEntrada[21], out RetornoDatosJornada.uiPagoUSD);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Sends 'h', then usTipo and usModo as unpadded digits in that order, then the document
        /// number zero-padded to eight digits; the parameters are declared with modo first.
        /// </summary>
        public int BusquedaReimpresionMa(ushort usModo, ushort usTipo, uint uiNumDoc)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            CambiarMillisEspera = 15000;

            PurgeMessage();
            AddMessageField('h', _cc_NUL);
            AddNumerField(usTipo);
            AddNumerField(usModo);
            AddNumerField(uiNumDoc, 8);
            SendSerialMessage();
            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);
            if (respuesta == _cc_ACK)
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Sends command byte 0xB0, allows 15000 ms per attempt, and needs five FS-separated
        /// fields.
        /// </summary>
        public int ObtenerInformacionDT()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            CambiarMillisEspera = 15000;

            PurgeMessage();
            AddMessageField(0xB0, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_listaEntrada != null && _listaEntrada.Length >= 5)
                {
                    UInt16 iValor;
                    UInt16.TryParse(_listaEntrada[0], out iValor);
                    // Field 0 is a numeric code. Codes 1 to 5 map to fixed model strings; anything
                    // else, including a non-numeric field that parses as 0, gives "NOT LISTED".
                    switch (iValor)
                    {
                        case 0x01:
                            RetornoObtenerInformacionDT.sModelo = "VCOM-IW";
                            break;
                        case 0x02:
                            RetornoObtenerInformacionDT.sModelo = "ISC-DT/I";
                            break;
                        case 0x03:
                            RetornoObtenerInformacionDT.sModelo = "VCOM-E";
                            break;
                        case 0x04:
                            RetornoObtenerInformacionDT.sModelo = "ISC-DT/E";
                            break;
                        case 0x05:
                            RetornoObtenerInformacionDT.sModelo = "ECRS-Tax";
                            break;
                        default:
                            RetornoObtenerInformacionDT.sModelo = "NOT LISTED";
                            break;
                    }
                    RetornoObtenerInformacionDT.sVersionFW = _listaEntrada[1];
                    RetornoObtenerInformacionDT.sTerminaID = _listaEntrada[2];
                    RetornoObtenerInformacionDT.sDireccionMAC = _listaEntrada[3];
                    RetornoObtenerInformacionDT.sBuildNo = _listaEntrada[4];
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Sends command 0xB1 with a 6000 ms wait. The reply needs three fields: the address, the
        /// network name and a signal value parsed as ushort.
        /// </summary>
        public int ObtenerInformacionConexionDT()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            CambiarMillisEspera = 6000;

            PurgeMessage();
            AddMessageField(0xB1, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)
            {
                if (_listaEntrada != null && _listaEntrada.Length >= 3)
                {
                    RetornoObtenerInformacionConexionDT.sDireccionIP = _listaEntrada[0];
                    RetornoObtenerInformacionConexionDT.sSSID = _listaEntrada[1];
                    UInt16.TryParse(_listaEntrada[2], out RetornoObtenerInformacionConexionDT.usSignalQty);
                    return SUCCESS;
                }
                else
                {
                    return 11;
                }
            }
            else
            {
                return respuesta;
            }
        }

        /// <summary>
        /// Unlike the other methods, NAK is a valid answer here: it is reported as success with
        /// boConectado set to false. Timeouts and other codes are returned as they are, and
        /// boConectado keeps its earlier value.
        /// </summary>
        public int ObtenerEstadoConexionDT()
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            CambiarMillisEspera = 6000;

            PurgeMessage();
            AddMessageField(0xB4, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)   //ok
            {
                RetornoObtenerEstadoConexionDT.boConectado = true;
                return SUCCESS;
            }

            if (respuesta == _cc_NAK)  //no, error
            {
                RetornoObtenerEstadoConexionDT.boConectado = false;
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Fields are FS-separated: 0xB5, FS, the network name unpadded, FS, then the password.
        /// Both strings go out byte by byte through CharToByte.
        /// </summary>
        public int ConfigurarRedInalambricaDT(string sSSID, string sPassword)
        {
            int respuesta = AbrirPuerto();
            if (respuesta > 0)
            {
                return respuesta;
            }

            CambiarMillisEspera = 15000;

            PurgeMessage();
            AddMessageField(0xB5, _cc_FS);
            AddMessageField(sSSID, 0, _cc_FS);
            AddMessageField(sPassword, -1, _cc_NUL);
            SendSerialMessage();

            do
            {
                respuesta = GetCommunicationState(0, (char)_cc_FS);
            } while (respuesta == 7);

            if (respuesta == _cc_ACK)   //ok
            {
                return SUCCESS;
            }
            return respuesta;
        }

        /// <summary>
        /// Must be called before the Add helpers for each command. It drops any earlier frame, so
        /// bytes from a previous command are never sent again.
        /// </summary>
        private void PurgeMessage()
        {
            tramaSalida = new MemoryStream();
            tramaSalida.WriteByte(_cc_STX);
        }

        /// <summary>
        /// Writes the character's low byte directly, without CharToByte. A separator of 0 is never
        /// written, which is why calls that pass _cc_NUL produce fields back to back.
        /// </summary>
        private void AddMessageField(char cChar, byte separador = _cc_NUL)
        {
            tramaSalida.WriteByte((byte)cChar);
            if (separador > 0)
            {
                tramaSalida.WriteByte(separador);
            }
        }

        /// <summary>
        /// Used for command bytes at or above 0x7F, such as 0x92 or 0xB0, which are written exactly
        /// as given.
        /// </summary>
        private void AddMessageField(byte bByte, byte separador = _cc_NUL)
        {
            tramaSalida.WriteByte(bByte);
            if (separador > 0)
            {
                tramaSalida.WriteByte(separador);
            }
        }

        private void AddMessageField(byte[] bytes, byte separador = _cc_NUL)
        {
            tramaSalida.Write(bytes, 0, bytes.Length);
            if (separador > 0)
            {
                tramaSalida.WriteByte(separador);
            }
        }

        /// <summary>
        /// A fieldLength above 0 pads the text on the right with spaces but never cuts it, and 0 or
        /// -1 leaves the text as given. CharToByte maps each UTF-16 unit to one byte, so the field
        /// has one byte per character.
        /// </summary>
        private void AddMessageField(string Field, int fieldLength = -1, byte separador = _cc_NUL)
        {
            if (fieldLength > 0)
            {
                Field = Field.PadRight(fieldLength);
            }

            char[] cFields = Field.ToCharArray();
            byte[] bytes = new byte[cFields.Length];
            for (int i = 0; i < cFields.Length; i++)
            {
                bytes[i] = CharToByte(cFields[i]);
            }

            tramaSalida.Write(bytes, 0, bytes.Length);
            if (separador > 0)
            {
                tramaSalida.WriteByte(separador);
            }
        }

        /// <summary>
        /// Writes the decimal digits of field, left-padded with zeros to fieldLength, so 42 with 8
        /// gives 00000042. A longer number is written in full, no length writes the bare digits,
        /// and no separator is ever added.
        /// </summary>
        private void AddNumerField(ulong field, int fieldLength = -1)
        {
            string sField = Convert.ToString(field);

            if (fieldLength > 0)
            {
                if (fieldLength > sField.Length)
                {
                    sField = sField.PadLeft(fieldLength, '0');
                }
            }

            byte[] bytes = Encoding.ASCII.GetBytes(sField);
            tramaSalida.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Characters below 0x7F pass through unchanged. A fixed set of accented letters is mapped
        /// to set byte values, and any other character is cast to byte, keeping only its low 8
        /// bits, so U+20AC becomes 0xAC.
        /// </summary>
        private byte CharToByte(char caracter)
        {
            if (caracter < 0x007F)
            {
                return (byte)caracter;
            }
            else
            {
                switch (caracter)
                {
                    case 'Ñ':
                        return 0xA5;
                    case 'ñ':
                        return 0xA4;
                    case 'Á':
                        return 0x41;
                    case 'á':
                        return 0xA0;
                    case 'É':
                        return 0x90;
                    case 'é':
                        return 0x82;
                    case 'Í':
                        return 0x49;
                    case 'í':
                        return 0xA1;
                    case 'Ó':
                        return 0x4F;
                    case 'ó':
                        return 0xA2;
                    case 'Ú':
                        return 0x55;
                    case 'ú':
                        return 0xA3;
                    default:
                        return (byte)caracter;
                }
            }
        }

        /// <summary>
        /// Finishes the frame and writes it, then resets the reply state that GetCommunicationState
        /// reads. Each command calls it once, after PurgeMessage and the Add helpers and before its
        /// wait loop.
        /// </summary>
        private int SendSerialMessage(bool addCero = false)
        {
            tramaSalida.WriteByte(_cc_ETX);
            if (addCero)
            {
                tramaSalida.WriteByte(_cc_NUL);
            }

            // Discarding here means bytes left in the receive buffer by an earlier, timed-out
            // exchange are lost instead of being read as the start of this reply.
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();

            byte[] buf = tramaSalida.ToArray();
            _serialPort.Write(buf, 0, buf.Length);

            // The reply state is cleared after the write. Bytes that arrive before the counters
            // are reset are still read, after one full wait, because GetCommunicationState also
            // checks BytesToRead.
            _listaEntrada = null;
            CommunicationState = -1;
            mensajeRecibido = false;
            paquetesRecibidos = 0;
            paquetesLeidos = 0;
            // The override is used once and then reverts, so a command that needs a longer wait
            // must set CambiarMillisEspera before every send.
            millisEspera = CambiarMillisEspera; //Utilizado para cambiarle tiempo fuera del stantar de configuracion del puertos
            CambiarMillisEspera = TiempoEspera;//Tiempo regresar a tiempo stantar de configuracion del puerto
            Thread.Sleep(10);
            return SUCCESS;
        }

        /// <summary>
        /// Builds a readable form of a byte array: control bytes appear as their decimal value in
        /// angle brackets, so STX ETX becomes &lt;2&gt;&lt;3&gt;, and other bytes appear as
        /// characters.
        /// </summary>
        private string bytesToString(byte[] bytes)
        {
            string mensaje = "";
            foreach (byte item in bytes)
            {
                if (char.IsControl((char)item))
                {
                    mensaje += "<" + Convert.ToString(item) + ">";
                }
                else
                {
                    mensaje += (char)item;
                }
            }
            return mensaje;
        }

        /// <summary>
        /// Waits for the reply to the last frame and reads it, appending chunks until the reply is
        /// complete. The last byte received becomes both the return value and CommunicationState.
        /// On ACK the framing is stripped into _paqueteEntrada and the rest split on separador into
        /// _listaEntrada. Three waits of millisEspera with nothing new return 8, and a port error
        /// returns 9 through the error handler.
        /// </summary>
        private int GetCommunicationState(int bytesEspera = 0, char separador = (char)_cc_FS)
        {
            bool msgPendiente = true;
            string paqueteParcial = "";
            int iIntentos = 0;

            while (msgPendiente)
            {
                // No unread DataReceived event: a state already set, by an earlier completion or
                // by the error handler, ends the call; otherwise it waits for the next event.
                if (paquetesRecibidos <= paquetesLeidos)
                {
                    if (CommunicationState > 0)
                    {
                        return CommunicationState;
                    }
                    else
                    {
                        lock (expectedLock)
                        {
                            // Reset before WaitOne, so that an event left set by earlier traffic
                            // does not end this wait at once.
                            expectedReceived.Reset();
                        }
                        expectedReceived.WaitOne(millisEspera);
                        // Only a wait that brings neither a counted event nor buffered bytes
                        // counts as a failed attempt. The attempt count is not reset when data
                        // arrives, so the three attempts cover the whole call.
                        if (paquetesRecibidos <= paquetesLeidos && _serialPort.BytesToRead == 0)
                        {
                            if (++iIntentos == 3)
                            {
                                return 8;
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                }

                mensajeRecibido = false;
                // Reads everything buffered in one go. One read can hold the bytes of several
                // events, which the else branch below reconciles.
                if (_serialPort.BytesToRead > 0)
                {
                    paquetesLeidos++;
                    byte[] bufferSerial = new byte[_serialPort.BytesToRead];

                    _serialPort.Read(bufferSerial, 0, bufferSerial.Length);
                    char[] charBuffer = new char[bufferSerial.Length];
                    // Each byte becomes one char with the same value, so lengths and positions
                    // match the bytes read, and bytes 0x80 to 0xFF stay single characters.
                    for (int i = 0; i < bufferSerial.Length; i++)
                    {
                        charBuffer[i] = (char)bufferSerial[i];
                    }
                    paqueteParcial += new string(charBuffer);

                    if (bytesEspera > 0)
                    {
                        // With bytesEspera set, the reply also ends on ETX or on reaching that
                        // many characters. With 74, a 74-character buffer completes even if its
                        // last byte is none of the three control bytes.
                        if (paqueteParcial.Length >= bytesEspera || paqueteParcial[paqueteParcial.Length - 1] == _cc_ETX || paqueteParcial[paqueteParcial.Length - 1] == _cc_ACK || paqueteParcial[paqueteParcial.Length - 1] == _cc_NAK)
                        {
                            _paqueteEntrada = "";
                            // The last byte received is the result, so a reply ending in ACK
                            // returns 6 and one ending in NAK returns 21.
                            CommunicationState = bufferSerial[bufferSerial.Length - 1];

                            if (CommunicationState == _cc_ACK && paqueteParcial.Length > 3)
                            {
                                // Drops the first character and the last two: a six-character
                                // reply ending in ACK keeps characters 1 to 3. With three
                                // characters or fewer, _paqueteEntrada stays empty and
                                // _listaEntrada stays null.
                                _paqueteEntrada = paqueteParcial.Substring(1, paqueteParcial.Length - 3);
                                _listaEntrada = _paqueteEntrada.Split(separador);
                            }

                            return CommunicationState;
                        }
                        else
                        {
                            // Incomplete reply: pauses 50 ms and loops, reading again once a new
                            // event is counted or a wait finds bytes buffered.
                            Thread.Sleep(50);
                        }
                    }
                    else
                    {
                        // Without bytesEspera, an ETX at the end does not finish the reply; only a
                        // final ACK or NAK does.
                        if (paqueteParcial[paqueteParcial.Length - 1] == _cc_ACK || paqueteParcial[paqueteParcial.Length - 1] == _cc_NAK)
                        {
                            _paqueteEntrada = "";
                            CommunicationState = bufferSerial[bufferSerial.Length - 1];

                            if (CommunicationState == _cc_ACK && paqueteParcial.Length > 3)
                            {
                                _paqueteEntrada = paqueteParcial.Substring(1, paqueteParcial.Length - 3);
                                _listaEntrada = _paqueteEntrada.Split(separador);
                            }
                            return CommunicationState;
                        }
                        else
                        {
                            Thread.Sleep(50);
                        }
                    }
                }
                else
                {
                    // An event was counted but its bytes were already read with an earlier
                    // chunk, or have not arrived yet: the counters are matched and the loop waits
                    // again.
                    paquetesLeidos = paquetesRecibidos;
                }
            }

            return 8;
        }

        /// <summary>
        /// Returns field num of the last split reply, or an empty string when there is no split
        /// reply or num is past the end.
        /// </summary>
        private String GetMessageField(int num)
        {
            if (_listaEntrada != null)
            {
                if (num < _listaEntrada.Length)
                {
                    return _listaEntrada[num];
                }
            }
            return "";
        }

        /// <summary>
        /// Raised by SerialPort on a secondary thread, not the caller's thread. It counts one event
        /// and wakes GetCommunicationState, but does not read any data itself.
        /// </summary>
        private void Evento_DataRecibida(object sender, SerialDataReceivedEventArgs e)
        {
            mensajeRecibido = true;
            paquetesRecibidos++;
            lock (expectedLock)
            {
                expectedReceived.Set();
            }
        }

        /// <summary>
        /// A port error sets state 9 and wakes the waiter; GetCommunicationState returns 9 once no
        /// counted data is left to read.
        /// </summary>
        private void Evento_ErrorPuertoSerial(object sender, SerialErrorReceivedEventArgs e)
        {
            CommunicationState = 9;
            lock (expectedLock)
            {
                expectedReceived.Set();
            }
        }

        /// <summary>
        /// Appends a timestamped line to a file in the assembly's folder, one file per day, named
        /// from the day, month and year numbers. The writer is opened and closed for each line, and
        /// any failure while writing is ignored, so logging does not change a command's result.
        /// </summary>
        private void Logger(string lines)
        {
            String logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" +
            DateTime.Now.Day.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Year.ToString() + "_Logs.txt";

            try
            {
                StreamWriter file = new StreamWriter(logPath, true);
                file.WriteLine(DateTime.Now.ToString() + ": " + lines);

                file.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
