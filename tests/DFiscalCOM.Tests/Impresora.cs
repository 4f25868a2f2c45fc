using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using DFiscalCOM;
using Xunit;

namespace DFiscalCOM.Tests
{
    // Starts the printer stand-in on a serial port of its own through socat, as
    // stubs/impresora.sh does, keeps what it prints on paper, and opens the library on that port.
    public sealed class Impresora : IDisposable
    {
        private static int ultimoPuerto = 80;
        private static readonly object procesos = new object();
        private readonly Process socat;
        private readonly StringBuilder papel = new StringBuilder();
        public readonly string Puerto = "/dev/ttyS" + Interlocked.Increment(ref ultimoPuerto);
        public readonly DFiscalCOMClass Fiscal = new DFiscalCOMClass();

        // A guion (a shell script) answers on the port in place of the stand-in.
        public Impresora(bool abrir = true, string guion = null)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImpresoraFiscal.exe");
            string otroExtremo = guion == null ? $"EXEC:mono {exe}" : "SYSTEM:eval \\\"$GUION\\\"";
            socat = new Process { StartInfo = new ProcessStartInfo("socat", $"PTY,link={Puerto},raw,echo=0 \"{otroExtremo}\"") { UseShellExecute = false, RedirectStandardError = true } };
            socat.StartInfo.EnvironmentVariables["GUION"] = guion;
            socat.ErrorDataReceived += (s, e) => { lock (papel) { papel.AppendLine(e.Data); } };
            // Mono can crash when several threads start processes at once.
            lock (procesos)
            {
                socat.Start();
                socat.BeginErrorReadLine();
            }
            for (int i = 0; i < 100 && !File.Exists(Puerto); i++)
            {
                Thread.Sleep(100);
            }
            int respuesta = abrir ? Fiscal.AbrirPuerto(Puerto) : 0;
            if (respuesta != 0)
            {
                Dispose();
            }
            Assert.Equal(0, respuesta);
        }

        // Prints and closes an invoice (tipo 1) or a credit note (tipo 2) with one item at the
        // general rate, paid in full.
        public void Documento(uint tipo, ulong precio)
        {
            Assert.Equal(0, tipo == 1 ? Fiscal.AbrirCF(1) : Fiscal.AbrirCF(2, "Cliente", "V-12345678", "01122026", "00000001", "ZPA0000001"));
            Assert.Equal(0, tipo == 1 ? Fiscal.ItemFactura(0, "Pan", precio, 1) : Fiscal.ItemNotaCredito(0, "Pan", precio, 1));
            Assert.Equal(0, Fiscal.PagoCF(1, "Efectivo", precio * 116 / 100));
            Assert.Equal(0, Fiscal.CerrarCF());
        }

        public string Papel
        {
            get { lock (papel) { return papel.ToString(); } }
        }

        public void Dispose()
        {
            Fiscal.CerrarPuerto();
            lock (procesos)
            {
                Process.Start("kill", socat.Id.ToString()).WaitForExit();
            }
            socat.WaitForExit(5000);
        }
    }
}
