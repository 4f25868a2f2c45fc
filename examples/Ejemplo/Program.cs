/*
 * Runs one complete invoice on the fiscal printer at the serial port named by the first argument.
 * It opens the port, opens a document for a customer, adds two sales at the general and reduced
 * rates, takes the subtotal, pays it in cash and closes the document. Each step runs only while
 * every earlier call has returned 0, so the first nonzero code is the one reported, with exit code
 * 1.
 */
using System;
using DFiscalCOM;

namespace Ejemplo
{
    // Imprime una factura con dos artículos en la impresora del puerto dado: mono Ejemplo.exe /dev/ttyS90
    static class Program
    {
        static int Main(string[] args)
        {
            var fiscal = new DFiscalCOMClass();
            int respuesta = fiscal.AbrirPuerto(args[0]);
            if (respuesta == 0)
            {
                respuesta = fiscal.AbrirCF(1, "Cliente de ejemplo", "V-12345678");
            }
            if (respuesta == 0)
            {
                respuesta = fiscal.ItemFactura((uint)DFiscalCOMClass.TipoItem.VENTA, "Pan", 150000, (ushort)DFiscalCOMClass.TipoImpuesto.GENERAL);
            }
            if (respuesta == 0)
            {
                respuesta = fiscal.ItemFactura((uint)DFiscalCOMClass.TipoItem.VENTA, "Leche", 80000, (ushort)DFiscalCOMClass.TipoImpuesto.REDUCIDA);
            }
            if (respuesta == 0)
            {
                respuesta = fiscal.SubtotalCF();
            }
            // Read after SubtotalCF so its totals cover both items; the cash payment below is
            // exactly its document subtotal.
            var subtotal = fiscal.RetornoSubtotalCF;
            if (respuesta == 0)
            {
                respuesta = fiscal.PagoCF((ushort)DFiscalCOMClass.TipoPago.PAGO, "Efectivo", subtotal.ulSubtotalDocumento);
            }
            if (respuesta == 0)
            {
                respuesta = fiscal.CerrarCF();
            }
            // The port is closed on both success and failure, before the result is written.
            fiscal.CerrarPuerto();
            if (respuesta != 0)
            {
                Console.WriteLine("Error " + respuesta);
                return 1;
            }
            // RetornoAbrirCF still holds the number the printer gave when the document was opened.
            Console.WriteLine("Factura N. " + fiscal.RetornoAbrirCF.uiNumeroDocumento);
            Console.WriteLine("Subtotal " + subtotal.ulSubtotalDocumento + ", exento " + subtotal.ulSubtotalNetoExento
                + ", base 1 " + subtotal.ulSubtotalNetoImpuesto1 + ", IVA 1 " + subtotal.ulImpuesto1
                + ", base 2 " + subtotal.ulSubtotalNetoImpuesto2 + ", IVA 2 " + subtotal.ulImpuesto2
                + ", artículos " + subtotal.uiCantidadItems);
            return 0;
        }
    }
}
