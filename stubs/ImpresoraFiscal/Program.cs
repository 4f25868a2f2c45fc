// Stand-in for the fiscal printer, a device that is not rebuilt here. socat joins it to a serial
// port: it reads the library's frames on standard input as bytes, answers each one on standard
// output from its own state as ../../../shared/printer-protocol.md describes (NAK for an unknown
// command, a bad field or a command in the wrong state), and writes what it prints on paper to
// standard error. Its identity (serials, RIF, names, firmware) is fixed; everything else comes
// from what the library sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ImpresoraFiscal
{
    // Totales de una jornada desde el último Z; al cerrar el día queda como registro de ese Z.
    class Jornada
    {
        // Índices: 0 exento, 1 general, 2 reducida, 3 adicional, 4 percibido.
        public long[] BaseFacturas = new long[5];
        public long[] ImpuestoFacturas = new long[4];
        public long[] BaseNotas = new long[5];
        public long[] ImpuestoNotas = new long[4];
        public long[] BaseDescuentos = new long[5];
        public long[] ImpuestoDescuentos = new long[4];
        public uint PrimeraFactura, UltimaFactura, NotasCredito, UltimaNotaCredito;
        public uint CantidadNoFiscal, UltimoNoFiscal, FacturasAnuladas, UltimaFacturaAnulada;
        public string FechaHoraUltimaFactura = "000000000000";
        public long PagosDivisa;
        public uint NumeroZ;
        public string FechaHoraZ;
    }

    class Documento
    {
        public int Tipo; // 1 factura, 2 nota de crédito, 3 no fiscal
        public uint Numero;
        public int Estado;
        public long[] Bases = new long[5];
        public long[] Descuentos = new long[5];
        public int Items;
        public long Pagado, PagadoDivisa, IGTF;
        public StringBuilder Papel = new StringBuilder();
    }

    static class Program
    {
        const byte STX = 2, ETX = 3, ACK = 6, NAK = 21;
        const char FS = (char)28, ESC = (char)27;
        const int AnchoPapel = 40, Lineas = 8, TasaIGTF = 300;
        const string Serial = "ZPA0000001", Rif = "J-12345678-9", Moneda = "VES";
        static readonly int[] Tasas = { 0, 1600, 800, 3100 };
        static readonly string[] MarcasTasa = { "(E)", "(G)", "(R)", "(A)", "(P)" };

        static Stream salida;
        static string fechaHora;
        static Documento doc;
        static Jornada jornada = new Jornada();
        static List<Jornada> reportesZ = new List<Jornada>();
        static Dictionary<string, string> documentos = new Dictionary<string, string>();
        static Dictionary<string, string> lineas = new Dictionary<string, string>();
        static uint ultimaFactura, ultimaFacturaAnulada, ultimaNota, ultimaNotaAnulada, ultimoNoFiscal;
        static string tasaCambio = "0", ssid = "";
        static bool conectado;

        static void Main()
        {
            Stream entrada = Console.OpenStandardInput();
            salida = Console.OpenStandardOutput();
            var trama = new List<byte>();
            bool enTrama = false;
            int b;
            while ((b = entrada.ReadByte()) >= 0)
            {
                if (b == STX)
                {
                    trama.Clear();
                    enTrama = true;
                }
                else if (b == ETX && enTrama)
                {
                    enTrama = false;
                    string respuesta;
                    try
                    {
                        respuesta = Atender(new string(trama.Select(x => (char)x).ToArray()));
                    }
                    catch (Exception)
                    {
                        respuesta = null; // un campo que no se puede leer
                    }
                    Responder(respuesta);
                }
                else if (enTrama)
                {
                    trama.Add((byte)b);
                }
            }
        }

        // null: NAK; "": ACK solo; otro texto: STX texto ETX ACK.
        static void Responder(string respuesta)
        {
            var bytes = new List<byte>();
            if (respuesta == null)
            {
                bytes.Add(NAK);
            }
            else
            {
                if (respuesta.Length > 0)
                {
                    bytes.Add(STX);
                    bytes.AddRange(respuesta.Select(c => (byte)c));
                    bytes.Add(ETX);
                }
                bytes.Add(ACK);
            }
            salida.Write(bytes.ToArray(), 0, bytes.Count);
            salida.Flush();
        }

        static string Atender(string t)
        {
            string resto = t.Substring(1);
            bool libre = doc == null;
            bool fiscal = !libre && doc.Tipo < 3;
            switch (t[0])
            {
                case '_':
                    return "000000" + (libre ? 0 : doc.Estado) + "0";
                case 'C':
                    if (!Fecha(resto, "ddMMyyyyHHmm"))
                    {
                        return null;
                    }
                    fechaHora = resto;
                    return "";
                case 'f':
                    return Reloj();
                case '!':
                    return Campos(FS, "VE", 1, 0, "IMPRESORA", "SIMULADA", 1, 2000, 500, 2000 - reportesZ.Count, 500 - documentos.Count);
                case '"':
                    return Campos(FS, Serial, "IMP0000001", "KIT0000001", "MA00000001");
                case '&':
                    return Campos(FS, "COMERCIO DE PRUEBA C.A.", "AV. PRINCIPAL, CARACAS", Rif, Tasas[1], Tasas[2], Tasas[3]);
                case 'g':
                    return Serial + Rif.PadRight(16) + "0001" + "500" + (500 - documentos.Count);
                case '(':
                    if (resto.Length != 2 || !Linea(resto))
                    {
                        return null;
                    }
                    return lineas.TryGetValue(resto, out string linea) ? linea : "";
                case 'F':
                    if (resto.Length < 2 || !Linea(resto))
                    {
                        return null;
                    }
                    lineas[resto.Substring(0, 2)] = resto.Substring(2);
                    return "";
                case (char)0x93:
                    if (resto.Length < 9 || !resto.All(char.IsDigit))
                    {
                        return null;
                    }
                    tasaCambio = resto;
                    return "";
                case (char)0x94:
                    return tasaCambio;
                case 'U':
                    Imprimir("");
                    return "";
                case ']':
                    // This stub only checks that the drawer argument is all digits and opens
                    // nothing, while a real fiscal printer drives its cash drawer.
                    return resto.Length > 0 && resto.All(char.IsDigit) ? "" : null;
                case 'e':
                    // This stub always answers OK, whereas a real printer reports its actual
                    // mechanism state, for example when it runs out of paper.
                    return "OK";
                case 'J':
                    return AnchoPapel.ToString();
                case 'L':
                    return libre && resto.StartsWith("&") ? AbrirDocumento(resto.Substring(1).Split(FS)) : null;
                case 'N':
                case 'H':
                    return fiscal && doc.Tipo == 1 ? Item(t) : null;
                case 'R':
                case 'I':
                    return fiscal && doc.Tipo == 2 ? Item(t) : null;
                case '[':
                case '`':
                    return fiscal ? Item(t) : null;
                case 'V':
                    return libre ? null : Comentario(resto);
                case 'Ä':
                    return fiscal && doc.Estado < 4 ? Subtotal(resto) : null;
                case 'K':
                    return fiscal ? Campos('*', doc.Numero, doc.Items, doc.Bases[0], doc.Bases[1], doc.Bases[2], doc.Bases[3], doc.Estado, doc.Bases[4]) : null;
                case '\\':
                case '~':
                    return fiscal && doc.Estado < 4 ? DescuentoRecargo(t[0] == '~', resto) : null;
                case 'P':
                case 'a':
                case (char)0x95:
                    return fiscal ? Pago(t) : null;
                case 'M':
                    return fiscal && doc.Pagado >= Total() ? CerrarFiscal() : null;
                case 'Q':
                    return fiscal ? Anular() : null;
                case 'S':
                    if (!libre)
                    {
                        return null;
                    }
                    doc = new Documento { Tipo = 3, Numero = ultimoNoFiscal + 1, Estado = 6 };
                    Imprimir("DOCUMENTO NO FISCAL N. " + doc.Numero.ToString("D8"));
                    return "";
                case 'T':
                    return !libre && doc.Tipo == 3 ? CerrarNoFiscal() : null;
                case 'X':
                    return libre ? ReporteX() : null;
                case (char)0x92:
                    return libre ? ReporteZ() : null;
                case 'Y':
                    return Consulta(resto);
                case 'W':
                    return libre ? ReporteMF(resto) : null;
                case 'h':
                    return Reimprimir(resto);
                case (char)0xB0:
                    return Campos(FS, 2, "1.0.0", "DT000001", "00:00:00:00:00:01", 100);
                case (char)0xB1:
                    return Campos(FS, "127.0.0.1", ssid, conectado ? 70 : 0);
                case (char)0xB4:
                    return conectado ? "" : null;
                case (char)0xB5:
                    string[] red = resto.Split(FS);
                    if (red.Length != 3 || red[0].Length > 0 || red[1].Length == 0)
                    {
                        return null;
                    }
                    // The password in red[2] is ignored here and the terminal counts as connected
                    // at once; a real terminal joins the network with that password and can fail
                    // to connect.
                    ssid = red[1];
                    conectado = true;
                    return "";
            }
            return null;
        }

        static string Campos(char separador, params object[] campos)
        {
            return string.Join(separador.ToString(), campos);
        }

        static bool Fecha(string texto, string formato)
        {
            return texto.Length == formato.Length && DateTime.TryParseExact(texto, formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }

        static string Reloj()
        {
            return fechaHora ?? DateTime.Now.ToString("ddMMyyyyHHmm", CultureInfo.InvariantCulture);
        }

        // El campo empieza con el número de línea (1 a 8) y '1' encabezado / '0' cola.
        static bool Linea(string campo)
        {
            return campo[0] >= '1' && campo[0] <= '0' + Lineas && (campo[1] == '0' || campo[1] == '1');
        }

        static void ImprimirLineas(char tipo)
        {
            foreach (var linea in lineas.Where(l => l.Key[1] == tipo).OrderBy(l => l.Key))
            {
                Imprimir(linea.Value.StartsWith(";;") ? "" : linea.Value);
            }
        }

        static void Imprimir(string linea)
        {
            Console.Error.WriteLine(linea);
            Console.Error.Flush();
            doc?.Papel.AppendLine(linea);
        }

        static string Monto(long centimos)
        {
            return (centimos / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        static string Renglon(string texto, long monto)
        {
            string cifra = Monto(monto);
            return texto.PadRight(AnchoPapel - cifra.Length - 1) + " " + cifra;
        }

        static long Impuesto(long baseImponible, int tasa)
        {
            return (baseImponible * tasa + 5000) / 10000;
        }

        static long Total()
        {
            return Enumerable.Range(1, 3).Sum(i => doc.Bases[i] + Impuesto(doc.Bases[i], Tasas[i])) + doc.Bases[0] + doc.Bases[4] + doc.IGTF;
        }

        static string AbrirDocumento(string[] campos)
        {
            int tipo = "012".IndexOf(campos[0]);
            bool cliente = campos.Length > 1 && campos[1].Length > 0;
            if (campos[0].Length != 1 || tipo < 0 || (cliente && campos.Length != (tipo == 2 ? 6 : 3)))
            {
                return null;
            }
            bool nota = tipo == 2;
            doc = new Documento { Tipo = nota ? 2 : 1, Numero = (nota ? ultimaNota : ultimaFactura) + 1, Estado = 1 };
            ImprimirLineas('1');
            Imprimir(Rif);
            Imprimir((nota ? "NOTA DE CREDITO N. " : "FACTURA N. ") + doc.Numero.ToString("D8"));
            Imprimir("FECHA " + Reloj().Insert(8, " "));
            if (cliente)
            {
                Imprimir("CLIENTE: " + campos[1]);
                Imprimir("RIF/CI: " + campos[2]);
                if (nota)
                {
                    Imprimir("FACTURA AFECTADA: " + campos[4] + " " + campos[3] + " " + campos[5]);
                }
            }
            return Campos('*', doc.Numero, nota ? ultimaNotaAnulada : ultimaFacturaAnulada);
        }

        // N H R I: 1 venta, 0 anulación; [ `: 0 descuento, 1 recargo. Precio de 10 dígitos, o 12
        // en H I `.
        static string Item(string t)
        {
            int ancho = "HI`".IndexOf(t[0]) >= 0 ? 12 : 10;
            int tasa = t[t.Length - 1] - '0';
            string precio = t.Substring(22, t.Length - 23);
            if (t.Length != 23 + ancho || tasa < 0 || tasa > 4 || !precio.All(char.IsDigit) || (t[1] != '0' && t[1] != '1') || doc.Estado > 3)
            {
                return null;
            }
            long monto = long.Parse(precio);
            string descripcion = t.Substring(2, 20);
            bool modificador = t[0] == '[' || t[0] == '`';
            int signo = t[1] == '1' ? 1 : -1;
            if (doc.Bases[tasa] + signo * monto < 0)
            {
                return null;
            }
            doc.Bases[tasa] += signo * monto;
            if (modificador)
            {
                doc.Descuentos[tasa] += signo < 0 ? monto : 0;
                Imprimir(Renglon((signo < 0 ? "DESCUENTO " : "RECARGO ") + MarcasTasa[tasa], signo * monto));
            }
            else
            {
                doc.Items += signo;
                Imprimir(Renglon(descripcion + " " + MarcasTasa[tasa], signo * monto));
            }
            doc.Estado = 2;
            return "";
        }

        static string Comentario(string texto)
        {
            if (texto.Length > 0 && texto[0] == ESC)
            {
                // Texto enriquecido: ESC, un byte de control (128: código de barras, con cuatro
                // bytes más) y el texto.
                texto = texto.Substring(texto.Length > 1 && texto[1] == (char)128 ? 6 : 2);
            }
            if (texto.Length > AnchoPapel)
            {
                return null;
            }
            Imprimir(texto);
            return "";
        }

        static string Subtotal(string resto)
        {
            bool divisa = resto.StartsWith("T");
            if (!(resto == "R" || (divisa && resto.Length == 15 && resto.Skip(1).All(char.IsDigit))))
            {
                return null;
            }
            doc.IGTF = divisa ? Impuesto(long.Parse(resto.Substring(1)), TasaIGTF) : 0;
            doc.Estado = 3;
            long subtotal = Total() - doc.IGTF;
            Imprimir(Renglon("SUBTOTAL", subtotal));
            var campos = new List<object> { subtotal, doc.Bases[0] };
            for (int i = 1; i <= 3; i++)
            {
                campos.Add(doc.Bases[i]);
                campos.Add(Impuesto(doc.Bases[i], Tasas[i]));
            }
            campos.Add(doc.Items);
            campos.Add(doc.Bases[4]);
            if (divisa)
            {
                Imprimir(Renglon("IGTF " + Monto(TasaIGTF) + "%", doc.IGTF));
                campos.Add(doc.IGTF);
            }
            return Campos(FS, campos.ToArray());
        }

        // Descripción (20) y cinco montos de 12: exento, base 1, 2, 3 y percibido.
        static string DescuentoRecargo(bool recargo, string resto)
        {
            if (resto.Length != 80 || !resto.Skip(20).All(char.IsDigit))
            {
                return null;
            }
            long[] montos = Enumerable.Range(0, 5).Select(i => long.Parse(resto.Substring(20 + 12 * i, 12))).ToArray();
            if (!recargo && Enumerable.Range(0, 5).Any(i => montos[i] > doc.Bases[i]))
            {
                return null;
            }
            for (int i = 0; i < 5; i++)
            {
                doc.Bases[i] += recargo ? montos[i] : -montos[i];
                doc.Descuentos[i] += recargo ? 0 : montos[i];
            }
            Imprimir(Renglon(resto.Substring(0, 20).Trim() + (recargo ? " RECARGO" : " DESCUENTO"), (recargo ? 1 : -1) * montos.Sum()));
            return "";
        }

        // P: monto de 12; a y 0x95 (divisa): monto de 14. '1' pago, '0' anulación de pago.
        static string Pago(string t)
        {
            int ancho = t[0] == 'P' ? 12 : 14;
            string cifra = t.Length == 22 + ancho ? t.Substring(22) : "";
            if (cifra.Length == 0 || !cifra.All(char.IsDigit) || (t[1] != '0' && t[1] != '1'))
            {
                return null;
            }
            long monto = long.Parse(cifra) * (t[1] == '1' ? 1 : -1);
            if (doc.Pagado + monto < 0)
            {
                return null;
            }
            doc.Pagado += monto;
            doc.PagadoDivisa += t[0] == (char)0x95 ? monto : 0;
            doc.Estado = 4;
            Imprimir(Renglon(t.Substring(2, 20).Trim(), monto));
            return "";
        }

        static string CerrarFiscal()
        {
            bool nota = doc.Tipo == 2;
            long total = Total();
            Imprimir(Renglon("TOTAL", total));
            if (doc.Pagado > total)
            {
                Imprimir(Renglon("CAMBIO", doc.Pagado - total));
            }
            ImprimirLineas('0');
            long[] bases = nota ? jornada.BaseNotas : jornada.BaseFacturas;
            long[] impuestos = nota ? jornada.ImpuestoNotas : jornada.ImpuestoFacturas;
            for (int i = 0; i < 5; i++)
            {
                bases[i] += doc.Bases[i];
                jornada.BaseDescuentos[i] += doc.Descuentos[i];
                if (i > 0 && i < 4)
                {
                    impuestos[i] += Impuesto(doc.Bases[i], Tasas[i]);
                    jornada.ImpuestoDescuentos[i] += Impuesto(doc.Descuentos[i], Tasas[i]);
                }
            }
            if (nota)
            {
                ultimaNota = doc.Numero;
                jornada.NotasCredito++;
                jornada.UltimaNotaCredito = doc.Numero;
            }
            else
            {
                ultimaFactura = doc.Numero;
                jornada.PrimeraFactura = jornada.PrimeraFactura == 0 ? doc.Numero : jornada.PrimeraFactura;
                jornada.UltimaFactura = doc.Numero;
                jornada.FechaHoraUltimaFactura = Reloj();
            }
            jornada.PagosDivisa += doc.PagadoDivisa;
            documentos[doc.Tipo + "" + doc.Numero] = doc.Papel.ToString();
            doc = null;
            return "";
        }

        static string Anular()
        {
            Imprimir("*** DOCUMENTO ANULADO ***");
            if (doc.Tipo == 2)
            {
                ultimaNotaAnulada++;
            }
            else
            {
                ultimaFacturaAnulada++;
                jornada.FacturasAnuladas++;
                jornada.UltimaFacturaAnulada = ultimaFacturaAnulada;
            }
            doc = null;
            return "";
        }

        static string CerrarNoFiscal()
        {
            Imprimir("FIN DOCUMENTO NO FISCAL");
            ultimoNoFiscal = doc.Numero;
            jornada.CantidadNoFiscal++;
            jornada.UltimoNoFiscal = doc.Numero;
            documentos["3" + doc.Numero] = doc.Papel.ToString();
            doc = null;
            return "";
        }

        static void ImprimirJornada(string titulo, Jornada j)
        {
            Imprimir(titulo);
            Imprimir("FECHA " + (j.FechaHoraZ ?? Reloj()).Insert(8, " "));
            string[] nombres = { "EXENTO", "BI G 16%", "BI R 8%", "BI A 31%", "PERCIBIDO" };
            for (int i = 0; i < 5; i++)
            {
                Imprimir(Renglon("FACTURAS " + nombres[i], j.BaseFacturas[i]));
                Imprimir(Renglon("NOTAS DE CREDITO " + nombres[i], j.BaseNotas[i]));
                Imprimir(Renglon("DESCUENTOS " + nombres[i], j.BaseDescuentos[i]));
            }
            Imprimir("FACTURAS " + j.PrimeraFactura + " A " + j.UltimaFactura);
            Imprimir("NOTAS DE CREDITO " + j.NotasCredito + ", NO FISCALES " + j.CantidadNoFiscal);
        }

        static string ReporteX()
        {
            ImprimirJornada("REPORTE X", jornada);
            return "";
        }

        static string ReporteZ()
        {
            jornada.NumeroZ = (uint)reportesZ.Count + 1;
            jornada.FechaHoraZ = Reloj();
            ImprimirJornada("REPORTE Z N. " + jornada.NumeroZ.ToString("D4"), jornada);
            reportesZ.Add(jornada);
            jornada = new Jornada();
            return reportesZ.Count.ToString();
        }

        static string Consulta(string resto)
        {
            var j = jornada;
            string fecha = Reloj();
            switch (resto)
            {
                case "0":
                    return Campos('*', "01/01/2024" + Rif.PadRight(15) + Tasas[1], Tasas[2], Tasas[3],
                        "2" + new string(' ', 10) + Moneda + " " + Serial + fecha, TasaIGTF);
                case "2":
                    return Campos('*', j.BaseFacturas[0], j.BaseFacturas[1], j.BaseFacturas[2], j.BaseFacturas[3],
                        j.ImpuestoFacturas[1], j.ImpuestoFacturas[2], j.ImpuestoFacturas[3],
                        j.BaseNotas[0], j.BaseNotas[1], j.BaseNotas[2], j.BaseNotas[3],
                        j.ImpuestoNotas[1], j.ImpuestoNotas[2], j.ImpuestoNotas[3],
                        j.BaseDescuentos[0], j.BaseDescuentos[1], j.BaseDescuentos[2], j.BaseDescuentos[3],
                        j.ImpuestoDescuentos[1], j.ImpuestoDescuentos[2], j.ImpuestoDescuentos[3],
                        j.PrimeraFactura, j.UltimaFactura, j.FechaHoraUltimaFactura + j.CantidadNoFiscal, j.UltimoNoFiscal,
                        j.FacturasAnuladas, j.UltimaFacturaAnulada, j.NotasCredito, j.UltimaNotaCredito,
                        Serial + fecha + j.BaseFacturas[4], j.BaseNotas[4], j.PagosDivisa);
                case "3":
                    return Campos('*', ultimaFactura, ultimaFacturaAnulada, ultimaNota, ultimaNotaAnulada);
            }
            if (resto == "1" && reportesZ.Count > 0)
            {
                j = reportesZ[reportesZ.Count - 1];
            }
            else if (resto.Length == 5 && resto[0] == '4' && int.TryParse(resto.Substring(1), out int numero) && numero > 0 && numero <= reportesZ.Count)
            {
                j = reportesZ[numero - 1];
            }
            else
            {
                return null;
            }
            return Campos('*', j.NumeroZ, j.FechaHoraZ + j.BaseFacturas[0], j.BaseFacturas[1], j.BaseFacturas[2], j.BaseFacturas[3],
                j.BaseNotas[0], j.BaseNotas[1], j.BaseNotas[2], j.BaseNotas[3],
                j.BaseDescuentos[0], j.BaseDescuentos[1], j.BaseDescuentos[2], j.BaseDescuentos[3],
                Tasas[1], Tasas[2], Tasas[3], j.UltimaFactura, j.FechaHoraUltimaFactura + j.PrimeraFactura, j.NotasCredito,
                "2" + Moneda + Serial + j.FechaHoraZ + j.BaseFacturas[4], j.BaseNotas[4], j.PagosDivisa);
        }

        // W0: Z inicial(8) y final(8); W1 / W2: fecha inicial y final (ddMMyyyy).
        static string ReporteMF(string resto)
        {
            if (resto.Length != 17 || "012".IndexOf(resto[0]) < 0)
            {
                return null;
            }
            string desde = resto.Substring(1, 8), hasta = resto.Substring(9, 8);
            Func<Jornada, IComparable> clave;
            IComparable inicio, fin;
            if (resto[0] == '0')
            {
                if (!uint.TryParse(desde, out uint zInicial) || !uint.TryParse(hasta, out uint zFinal))
                {
                    return null;
                }
                clave = z => z.NumeroZ;
                inicio = zInicial;
                fin = zFinal;
            }
            else
            {
                if (!Fecha(desde, "ddMMyyyy") || !Fecha(hasta, "ddMMyyyy"))
                {
                    return null;
                }
                clave = z => DateTime.ParseExact(z.FechaHoraZ.Substring(0, 8), "ddMMyyyy", CultureInfo.InvariantCulture);
                inicio = DateTime.ParseExact(desde, "ddMMyyyy", CultureInfo.InvariantCulture);
                fin = DateTime.ParseExact(hasta, "ddMMyyyy", CultureInfo.InvariantCulture);
            }
            if (inicio.CompareTo(fin) > 0)
            {
                return null;
            }
            Imprimir("REPORTE DE MEMORIA FISCAL " + desde + " - " + hasta);
            foreach (var z in reportesZ.Where(z => clave(z).CompareTo(inicio) >= 0 && clave(z).CompareTo(fin) <= 0))
            {
                ImprimirJornada("REPORTE Z N. " + z.NumeroZ.ToString("D4"), z);
            }
            return "";
        }

        // Tipo: 1 factura, 2 nota de crédito, 3 documento no fiscal; modo; número (8).
        static string Reimprimir(string resto)
        {
            if (resto.Length != 10 || !resto.All(char.IsDigit) || !documentos.TryGetValue(resto[0] + "" + uint.Parse(resto.Substring(2)), out string papel))
            {
                return null;
            }
            Imprimir("REIMPRESION");
            Imprimir(papel.TrimEnd());
            return "";
        }
    }
}
