using DFiscalCOM;
using Xunit;

namespace DFiscalCOM.Tests
{
    public class FacturaTests
    {
        [Fact]
        public void FacturaConDosTasas()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AbrirCF(1, "Cliente", "V-12345678"));
                uint numero = fiscal.RetornoAbrirCF.uiNumeroDocumento;
                Assert.Equal(0, fiscal.ItemFactura(0, "Pan", 100000, 1));
                Assert.Equal(0, fiscal.ItemFactura(0, "Leche", 50000, 2));
                Assert.Equal(0, fiscal.SubtotalCF());
                var subtotal = fiscal.RetornoSubtotalCF;
                // Pan at rate 1 is 100000 plus 16% tax, which is 16000. Leche at rate 2 is 50000
                // plus 8% tax, which is 4000. The total is 100000 + 16000 + 50000 + 4000 = 170000
                // over 2 items.
                Assert.Equal(new ulong[] { 170000, 100000, 16000, 50000, 4000, 2 },
                    new ulong[] { subtotal.ulSubtotalDocumento, subtotal.ulSubtotalNetoImpuesto1, subtotal.ulImpuesto1, subtotal.ulSubtotalNetoImpuesto2, subtotal.ulImpuesto2, subtotal.uiCantidadItems });
                // Pays exactly the document total read back from the subtotal.
                Assert.Equal(0, fiscal.PagoCF(1, "Efectivo", subtotal.ulSubtotalDocumento));
                Assert.Equal(0, fiscal.CerrarCF());
                Assert.Equal(0, fiscal.AbrirCF(1));
                Assert.Equal(numero + 1, fiscal.RetornoAbrirCF.uiNumeroDocumento);
            }
        }

        [Fact]
        public void ErroresDeFactura()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0x111, fiscal.ItemFactura(0, "Pan", 100, 5));
                Assert.Equal(0x101, fiscal.ItemFactura(4, "Queso", 100, 1));
                // A value of 10000 is refused here, while 1000 in the discount test prints as 10%.
                Assert.Equal(0x111, fiscal.DescuentoGlobal("Descuento", 10000));
                Assert.Equal(0x101, fiscal.PagoCF(1, "Efectivo", 100));
                Assert.Equal(21, fiscal.ItemFactura(0, "Pan", 100, 1));
            }
        }
    }

    public class DescripcionLargaTests
    {
        [Fact]
        public void DescripcionLargaVaEnComentarios()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                string descripcion = "Harina de maiz precocida blanca marca de la casa, paquete de un kilo";
                Assert.Equal(0, fiscal.AbrirCF(1));
                Assert.Equal(0, fiscal.ItemFactura(0, descripcion, 100000, 1));
                // The description is longer than one line, so it prints as its first 40
                // characters, then the next 8, then the rest followed by the " (G)" tag that rate
                // 1 items get.
                Assert.Contains("\n" + descripcion.Substring(0, 40) + "\n" + descripcion.Substring(40, 8) + "\n" + descripcion.Substring(48) + " (G)", impresora.Papel);
            }
        }
    }

    public class PrecioAnchoTests
    {
        [Fact]
        public void PrecioYPagoDeMasDeDiezDigitos()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AbrirCF(1));
                // An eleven-digit price at rate 0 adds no tax, so the payment equals the price,
                // and the paper shows it with two decimals as 123456789.01.
                Assert.Equal(0, fiscal.ItemFactura(0, "Maquinaria", 12345678901, 0));
                Assert.Equal(0, fiscal.PagoCF(1, "Transferencia", 12345678901));
                Assert.Equal(0, fiscal.CerrarCF());
                Assert.Contains("123456789.01", impresora.Papel);
            }
        }
    }

    public class NotaCreditoTests
    {
        [Fact]
        public void NotaDeCredito()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AbrirCF(2, "Cliente", "V-12345678", "01122026", "00000007", "ZPA0000001"));
                Assert.Equal(1u, fiscal.RetornoAbrirCF.uiNumeroDocumento);
                Assert.Equal(0, fiscal.ItemNotaCredito(0, "Devolucion", 30000, 3));
                Assert.Equal(0, fiscal.SubtotalCF());
                // 30000 at rate 3 adds 9300, which gives 39300.
                Assert.Equal(39300ul, fiscal.RetornoSubtotalCF.ulSubtotalDocumento);
                Assert.Equal(0, fiscal.PagoCF(1, "Reintegro", 39300));
                Assert.Equal(0, fiscal.CerrarCF());
                Assert.Contains("NOTA DE CREDITO N. 00000001", impresora.Papel);
            }
        }
    }

    public class DescuentoRecargoTests
    {
        [Fact]
        public void DescuentoYRecargoGlobal()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AbrirCF(1));
                Assert.Equal(0, fiscal.ItemFactura(0, "Pan", 100000, 1));
                Assert.Equal(0, fiscal.ItemFactura(0, "Leche", 50000, 2));
                // 1000 is in hundredths of a percent: the 10% cut takes the rate 1 base from
                // 100000 to 90000 and the rate 2 base from 50000 to 45000.
                Assert.Equal(0, fiscal.DescuentoGlobal("Cliente frecuente", 1000));
                Assert.Equal(0, fiscal.InformacionComprobanteFiscal());
                Assert.Equal(90000ul, fiscal.RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto1);
                Assert.Equal(45000ul, fiscal.RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto2);
                // The surcharge applies to the already discounted bases: 20% more turns 90000 into
                // 108000 and 45000 into 54000.
                Assert.Equal(0, fiscal.RecargoGlobal("Servicio", 2000));
                Assert.Equal(0, fiscal.InformacionComprobanteFiscal());
                Assert.Equal(108000ul, fiscal.RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto1);
                Assert.Equal(54000ul, fiscal.RetornoInformacionComprobanteFiscal.ulSubtotalNetoImpuesto2);
                Assert.Contains("Cliente frecuente DESCUENTO", impresora.Papel);
                Assert.Contains("Servicio RECARGO", impresora.Papel);
                Assert.Contains("\n10%\n", impresora.Papel);
            }
        }
    }

    public class DivisaTests
    {
        [Fact]
        public void PagoEnDivisaConIGTF()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AbrirCF(1));
                Assert.Equal(0, fiscal.ItemFactura(0, "Pan", 100000, 1));
                // Given 116000, the total with 16% tax, the subtotal reports an IGTF of 3% of it,
                // which is 3480. The currency payment then adds this on top.
                Assert.Equal(0, fiscal.SubtotalCF(116000));
                Assert.Equal(3480ul, fiscal.RetornoSubtotalCF.ulIGTF);
                Assert.Equal(0, fiscal.PagoCF(1, "Dolares", 116000 + 3480, bDivisa: true));
                Assert.Equal(0, fiscal.CerrarCF());
            }
        }
    }

    public class CancelarYComentariosTests
    {
        [Fact]
        public void CancelarFactura()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AbrirCF(1));
                Assert.Equal(0, fiscal.ItemFactura(0, "Pan", 100000, 1));
                Assert.Equal(0, fiscal.CancelarCF());
                // After cancelling, the state reads 0, the same as with no document open.
                Assert.Equal(0, fiscal.ObtenerEstado());
                Assert.Equal(0, fiscal.RetornoObtenerEstado.iEstado);
            }
        }

        [Fact]
        public void LineasDeComentario()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.AbrirCF(1));
                Assert.Equal(0, fiscal.LineaComentarioCF("Gracias por su compra"));
                Assert.Equal(0, fiscal.LineaComentarioCFTextoEnriquecido("Oferta del dia", m_bNegrita: true));
                // Plain and rich-text comment lines print in call order, each on a line of its
                // own.
                Assert.Contains("\nGracias por su compra\nOferta del dia\n", impresora.Papel);
            }
        }
    }
}
