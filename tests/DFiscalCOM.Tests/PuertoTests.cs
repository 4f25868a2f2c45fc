using System.ComponentModel;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using DFiscalCOM;
using Xunit;

namespace DFiscalCOM.Tests
{
    public class PuertoTests
    {
        [Fact]
        public void AbrirYCerrarPuerto()
        {
            using (var impresora = new Impresora(abrir: false))
            {
                var fiscal = impresora.Fiscal;
                // Before any port is named, both the argument-less AbrirPuerto and ObtenerEstado
                // return 4, and a path that does not exist gives 1.
                Assert.Equal(4, fiscal.AbrirPuerto());
                Assert.Equal(4, fiscal.ObtenerEstado());
                Assert.Equal(1, fiscal.AbrirPuerto("/dev/ttyS" + "X"));
                Assert.Equal(0, fiscal.AbrirPuerto(impresora.Puerto));
                Assert.True(fiscal.isPuertoSerialAbierto());
                // While the port is open, the argument-less call returns 0. Once it is closed the
                // call gives 4 again, so it does not reopen the last port.
                Assert.Equal(0, fiscal.AbrirPuerto());
                Assert.Equal(0, fiscal.CerrarPuerto());
                Assert.False(fiscal.isPuertoSerialAbierto());
                Assert.Equal(4, fiscal.AbrirPuerto());
            }
        }

        [Fact]
        public void ReabrirSuscribeLosEventosUnaVez()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                // Closes and reopens on the same object, so subscribing on every open would leave
                // two handlers on each event.
                fiscal.CerrarPuerto();
                Assert.Equal(0, fiscal.AbrirPuerto(impresora.Puerto));
                var privado = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                var puerto = typeof(DFiscalCOMClass).GetField("_serialPort", privado).GetValue(fiscal);
                // Reads the private event list that Component keeps for the library's SerialPort,
                // keyed by SerialPort's private event fields, to count the handlers attached.
                var eventos = (EventHandlerList)typeof(Component).GetProperty("Events", privado).GetValue(puerto);
                foreach (string evento in new[] { "data_received", "error_received" })
                {
                    Assert.Single(eventos[typeof(SerialPort).GetField(evento, privado).GetValue(puerto)].GetInvocationList());
                }
            }
        }

        [Fact]
        public void EstadoSinDocumento()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.ObtenerEstado());
                Assert.Equal(0, fiscal.RetornoObtenerEstado.iEstado);
                Assert.Equal("000000", fiscal.RetornoObtenerEstado.sBitsStatus);
            }
        }

        [Fact]
        public void EstadoConRespuestaTardiaOCorta()
        {
            // The first status goes unanswered for a second, the second is acknowledged with no payload.
            using (var impresora = new Impresora(guion: "head -c 3 >/dev/null; sleep 1; printf '\\002%s\\003\\006' 00000000; head -c 3 >/dev/null; printf '\\002\\003\\006'; cat >/dev/null"))
            {
                var fiscal = impresora.Fiscal;
                // The port's thread counts two chunks before the reply's bytes are there (Mono raises no such events).
                var evento = typeof(DFiscalCOMClass).GetMethod("Evento_DataRecibida", BindingFlags.NonPublic | BindingFlags.Instance);
                // new object[2] passes a null sender and null arguments. At 300 ms both calls fall
                // inside the one-second delay before the first reply, and the 0 on the next line
                // shows that these early chunks do not end the wait.
                new Thread(() => { Thread.Sleep(300); evento.Invoke(fiscal, new object[2]); evento.Invoke(fiscal, new object[2]); }).Start();
                Assert.Equal(0, fiscal.ObtenerEstado());
                // The script sends eight zero characters, and they come back as six status bits.
                Assert.Equal("000000", fiscal.RetornoObtenerEstado.sBitsStatus);
                // The second request is acknowledged with an empty frame, which yields 11.
                Assert.Equal(11, fiscal.ObtenerEstado());
            }
        }

        [Fact]
        public void FechaYHora()
        {
            using (var impresora = new Impresora())
            {
                var fiscal = impresora.Fiscal;
                Assert.Equal(0, fiscal.ConfigurarFechaHora("13122026", "1530"));
                Assert.Equal(0, fiscal.ObtenerFechaHora());
                Assert.Equal("13122026", fiscal.RetornoObtenerFechaHora.sFecha);
                Assert.Equal("1530", fiscal.RetornoObtenerFechaHora.shora);
                Assert.Equal(21, fiscal.ConfigurarFechaHora("31022026", "1530"));
            }
        }
    }
}
