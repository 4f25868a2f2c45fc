/*
 * Covers non-fiscal documents and the day's reports: day totals, counters, X and Z reports,
 * fiscal-memory reports and reprints. Several tests first print through Impresora.Documento and
 * then read the results back with ObtenerInformacionJornada or ObtenerContadores, so the expected
 * numbers follow from those prints. For example, an invoice of 100000 at the general rate adds
 * 16000 tax.
 */
using Xunit;

namespace DFiscalCOM.Tests
{
    public class NoFiscalTests
    {
        [Fact]
        public void DocumentoNoFiscal()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AbrirDNF());
                Assert.Equal(0, fiscal.LineaDNF("Orden de despacho"));
                Assert.Equal(0, fiscal.LineaDNF_TextoEnriquecido("Mesa 4", m_bNegrita: true));
                Assert.Equal(0, fiscal.CerrarDNF());
                Assert.Equal(0, fiscal.ObtenerInformacionJornada());
                // The non-fiscal document shows up in the day's data only as a count of 1.
                Assert.Equal(1u, fiscal.RetornoDatosJornada.uiCantidadNoFiscal);
                Assert.Contains("\nOrden de despacho\nMesa 4\n", impresora.Papel);
            }
        }

        [Fact]
        public void ErroresDeReportes()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                // With no Z report taken yet, asking for report 5 gives 21. A non-fiscal line with
                // no non-fiscal document open gives 21 as well.
                Assert.Equal(21, fiscal.ObtenerReporteZElectronico(5));
                Assert.Equal(21, fiscal.LineaDNF("Sin documento"));
            }
        }
    }

    public class JornadaTests
    {
        [Fact]
        public void TotalesDelDia()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                impresora.Documento(1, 100000);
                impresora.Documento(2, 30000);
                Assert.Equal(0, fiscal.ObtenerInformacionJornada());
                var jornada = fiscal.RetornoDatosJornada;
                // The invoice of 100000 adds 16% tax, which is 16000. The credit note of 30000 at
                // the same rate adds 4800, and each is kept in its own totals.
                Assert.Equal(new ulong[] { 100000, 16000, 30000, 4800 },
                    new[] { jornada.ulBiFacturasImp1, jornada.ulImpuestoFacturasImp1, jornada.ulBiNotasCreditoImp1, jornada.ulImpuestoNotasCreditoImp1 });
                // Each kind of document is numbered on its own, so the first invoice and the first
                // credit note are both number 1.
                Assert.Equal(new uint[] { 1, 1, 1 }, new[] { jornada.uiNumeroFacturaFinal, jornada.uiCantidadNotasCredito, jornada.uiNumeroNotaCreditoFinal });
                Assert.Equal("ZPA0000001", jornada.sSerial);
            }
        }
    }

    public class ContadoresTests
    {
        [Fact]
        public void UltimosNumeros()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                impresora.Documento(1, 100000);
                Assert.Equal(0, fiscal.AbrirCF(2));
                // Cancelling the credit note just opened uses up number 1 as annulled. The last
                // credit note stays 0 and the last annulled one becomes 1, while invoice 1 remains
                // issued.
                Assert.Equal(0, fiscal.CancelarCF());
                Assert.Equal(0, fiscal.ObtenerContadores());
                var contadores = fiscal.RetornoObtenerContadores;
                Assert.Equal(new uint[] { 1, 0, 0, 1 },
                    new[] { contadores.uiUltimaFactura, contadores.uiUltimaFacturaAnulada, contadores.uiUltimaNotaCredito, contadores.uiUltimaNotaCreditoAnulada });
            }
        }
    }

    public class ReporteXTests
    {
        [Fact]
        public void ReporteXDejaElDiaAbierto()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AbrirDNF());
                Assert.Equal(0, fiscal.CerrarDNF());
                // Printing the X report leaves the day's count of non-fiscal documents at 1.
                Assert.Equal(0, fiscal.ReporteX());
                Assert.Equal(0, fiscal.ObtenerInformacionJornada());
                Assert.Equal(1u, fiscal.RetornoDatosJornada.uiCantidadNoFiscal);
                Assert.Contains("REPORTE X", impresora.Papel);
            }
        }
    }

    public class ReporteZTests
    {
        [Fact]
        public void ReporteZCierraElDia()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                impresora.Documento(1, 100000);
                Assert.Equal(0, fiscal.ReporteZ());
                Assert.Equal(1u, fiscal.RetornoReporteZ.uiNumeroReporte);
                Assert.Equal(0, fiscal.ObtenerInformacionJornada());
                // After Z report number 1, the day's invoice base reads 0.
                Assert.Equal(0ul, fiscal.RetornoDatosJornada.ulBiFacturasImp1);
                foreach (int reporte in new[] { 0, 1 })
                {
                    // Cleared first so that each check sees only what ObtenerReporteZElectronico
                    // just filled, not values left from the earlier day query.
                    fiscal.RetornoDatosJornada = default;
                    // Both 0 and 1 return Z report 1, which still holds the 100000 invoice that
                    // was cleared from the day.
                    Assert.Equal(0, fiscal.ObtenerReporteZElectronico(reporte));
                    Assert.Equal(1, fiscal.RetornoDatosJornada.usNumeroZ);
                    Assert.Equal(100000ul, fiscal.RetornoDatosJornada.ulBiFacturasImp1);
                    Assert.Equal(1u, fiscal.RetornoDatosJornada.uiNumeroFacturaFinal);
                }
            }
        }
    }

    public class ReporteMFTests
    {
        [Fact]
        public void ReportesDeMemoriaFiscal()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.ConfigurarFechaHora("10122026", "1800"));
                Assert.Equal(0, fiscal.ReporteZ());
                // Selects first by Z number, 1 to 1, and then by dates, 01122026 to 31122026. Both
                // list Z 1 with the date and time set before it was taken.
                Assert.Equal(0, fiscal.ReporteMF(1, 1));
                Assert.Equal(0, fiscal.ReporteMF(0, "01122026", "31122026"));
                Assert.Contains("REPORTE DE MEMORIA FISCAL 00000001 - 00000001\nREPORTE Z N. 0001\nFECHA 10122026 1800", impresora.Papel);
                Assert.Contains("REPORTE DE MEMORIA FISCAL 01122026 - 31122026\nREPORTE Z N. 0001\nFECHA 10122026 1800", impresora.Papel);
            }
        }
    }

    public class ReimpresionTests
    {
        [Fact]
        public void ReimprimirFactura()
        {
            using (var impresora = new Impresora())
            {
                impresora.Documento(1, 100000);
                // The reprint is headed REIMPRESION and the tax ID, followed by the invoice
                // number.
                Assert.Equal(0, impresora.Fiscal.BusquedaReimpresionMa(0, 1, 1));
                Assert.Contains("REIMPRESION\nJ-12345678-9\nFACTURA N. 00000001", impresora.Papel);
            }
        }
    }
}
