/*
 * Drives the DFiscalCOM library against a simulated printer through Impresora, one per test inside
 * a using block, and checks both the return codes and the Retorno properties that each query
 * fills. The tests cover device identity and memory data, header and trailer lines, the exchange
 * rate, paper and drawer commands, and the wireless network of the DT terminal. Every command is
 * expected to return 0, except a request for a header line past the eighth, which must fail.
 */
using Xunit;

namespace DFiscalCOM.Tests
{
    public class EquipoTests
    {
        [Fact]
        public void DatosDelEquipo()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                // The clock is set first because the equipment information read later must report
                // this same date and time in sFecha and sHora.
                Assert.Equal(0, fiscal.ConfigurarFechaHora("13122026", "0915"));
                Assert.Equal(0, fiscal.ObtenerCaracteristicasPc());
                Assert.Equal("VE", fiscal.RetornoObtenerCaracteristicasPC.sIdPais);
                Assert.Equal(2000u, fiscal.RetornoObtenerCaracteristicasPC.uiCapacidadMf);
                Assert.Equal(0, fiscal.ObtenerInformacionEquipo());
                var equipo = fiscal.RetornoObtenerInformacionEquipo;
                // One object array covers every field in a single assertion; the casts to int are
                // needed because a boxed ushort never equals a boxed int. The RIF is expected
                // padded with spaces to 15 characters, while the fiscalization data below gives it
                // unpadded.
                Assert.Equal(new object[] { "J-12345678-9   ", 1600, 800, 3100, 2, "VES", "ZPA0000001", "13122026", "0915", 300 },
                    new object[] { equipo.sRif, (int)equipo.usTasaG, (int)equipo.usTasaR, (int)equipo.usTasaA, (int)equipo.usDecimales, equipo.sMoneda, equipo.sSerial, equipo.sFecha, equipo.sHora, (int)equipo.usIGTF });
                Assert.Equal(0, fiscal.ObtenerDatosSerializacion());
                Assert.Equal("ZPA0000001", fiscal.RetornoObtenerDatosSerializacion.sSerialFiscal);
                Assert.Equal("MA00000001", fiscal.RetornoObtenerDatosSerializacion.sSerialMa);
                Assert.Equal(0, fiscal.ObtenerDatosFiscalizacion());
                Assert.Equal("J-12345678-9", fiscal.RetornoObtenerDatosFiscalizacion.sRifContribuyente);
                Assert.Equal(800, fiscal.RetornoObtenerDatosFiscalizacion.usTasa2);
                Assert.Equal(0, fiscal.ObtenerInformacionMemoriaAuditoria());
                var memoria = fiscal.RetornoObtenerInformacionMemoriaAuditoria;
                // The remaining audit memory capacity comes back as the text "500", the full
                // capacity, because this printer has stored no documents yet.
                Assert.Equal(new object[] { "ZPA0000001", "J-12345678-9", 1, 500u, "500" },
                    new object[] { memoria.sSerialFiscal, memoria.sRifContribuyente, (int)memoria.usNumeroMA, memoria.uiCapacidadMa, memoria.sCapacidadRestanteMa });
            }
        }
    }

    public class EncabezadoTests
    {
        [Fact]
        public void LineasDeEncabezado()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.ConfigurarLineasEncabezado(1, "MI TIENDA C.A."));
                Assert.Equal(0, fiscal.ConfigurarLineasEncabezado(2, ""));
                Assert.Equal(0, fiscal.ObtenerLineasEncabezado(1));
                Assert.Equal("MI TIENDA C.A.", fiscal.RetornoObtenerLineasEncabezado.sLinea);
                Assert.Equal(0, fiscal.ObtenerLineasEncabezado(2));
                Assert.Equal("", fiscal.RetornoObtenerLineasEncabezado.sLinea);
                Assert.Equal(0, fiscal.AbrirCF(1));
                // Opening a document prints the header lines ahead of the RIF and the FACTURA
                // title, so Papel must hold them in that order.
                Assert.Contains("MI TIENDA C.A.\n\nJ-12345678-9\nFACTURA", impresora.Papel);
            }
        }

        [Fact]
        public void LineaQueNoTiene()
        {
            using (var impresora = new Impresora())
            {
                Assert.Equal(21, impresora.Fiscal.ObtenerLineasEncabezado(9));
            }
        }
    }

    public class ColaTests
    {
        [Fact]
        public void LineasDeCola()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.ConfigurarLineasCola(1, "GRACIAS POR SU COMPRA"));
                Assert.Equal(0, fiscal.ConfigurarLineasCola(2, ""));
                Assert.Equal(0, fiscal.ObtenerLineasCola(1));
                Assert.Equal("GRACIAS POR SU COMPRA", fiscal.RetornoObtenerLineasCola.sLinea);
                Assert.Equal(0, fiscal.ObtenerLineasCola(2));
                // An empty trailer line reads back as an empty string, just as an empty header
                // line does.
                Assert.Equal("", fiscal.RetornoObtenerLineasCola.sLinea);
            }
        }
    }

    public class TasaYPapelTests
    {
        [Fact]
        public void TasaDeCambio()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.ConfigurarTasa(365012));
                Assert.Equal(0, fiscal.ObtenerTasa());
                // The rate comes back through ObtenerTasa as the same integer given to
                // ConfigurarTasa.
                Assert.Equal(365012ul, fiscal.RetornoObtenerTasa.ulTasaCambio);
            }
        }

        [Fact]
        public void PapelYCajon()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AvanzarPapel());
                Assert.Equal(0, fiscal.AbrirCajonDinero(1));
                Assert.Equal(0, fiscal.ObtenerEstadoMecanismoImpresion());
                Assert.Equal("OK", fiscal.RetornoObtenerEstadoMecanismo.sEstadoMecanismo);
                Assert.Equal(0, fiscal.ObtenerAnchoCarro());
                // 40 is the paper width in characters reported by the simulated printer.
                Assert.Equal(40, fiscal.RetornoObtenerAnchoCarro.usAnchoCarro);
            }
        }
    }

    public class TerminalDeRedTests
    {
        [Fact]
        public void ConexionInalambrica()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.ObtenerInformacionDT());
                Assert.Equal("ISC-DT/I", fiscal.RetornoObtenerInformacionDT.sModelo);
                Assert.Equal(0, fiscal.ObtenerEstadoConexionDT());
                // Before any network is configured the terminal reports itself as not connected.
                Assert.False(fiscal.RetornoObtenerEstadoConexionDT.boConectado);
                // Configuring the network is what switches the state to connected; the SSID read
                // back afterwards is the one given here.
                Assert.Equal(0, fiscal.ConfigurarRedInalambricaDT("Tienda", "clave-segura"));
                Assert.Equal(0, fiscal.ObtenerEstadoConexionDT());
                Assert.True(fiscal.RetornoObtenerEstadoConexionDT.boConectado);
                Assert.Equal(0, fiscal.ObtenerInformacionConexionDT());
                Assert.Equal("Tienda", fiscal.RetornoObtenerInformacionConexionDT.sSSID);
                Assert.Equal("127.0.0.1", fiscal.RetornoObtenerInformacionConexionDT.sDireccionIP);
            }
        }
    }
}
