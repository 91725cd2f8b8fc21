/*
 * Reads a game controller directly through Windows Raw Input and the HID parser, using a hidden
 * message-only window to receive WM_INPUT. Abrir registers for joystick and gamepad usages,
 * enumerates HID devices already attached, picks the highest-scoring one by Puntos and asks it for
 * a first report. Info parses and caches each device's preparsed data once, listing the axes, hat
 * and button range it declares. Procesar feeds each report of the chosen device to Leer, which
 * updates the shared axis, button and hat state that Estado returns; Dispose undoes the
 * registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MeldeRia
{
    // Lee directamente el volante/mando (HID) por Raw Input + HidP_Get*Caps.
    // Cojo los controles que DECLARA el dispositivo (usage pages 1 y 9) en vez de
    // asumir un layout concreto: así sirve para volantes, sticks, pads y plomos.
    // No usa Unity ni ningún plugin, y acepta varios botones pulsados a la vez.
    internal class VolanteHid : NativeWindow, IDisposable
    {
        private const int HIDP_STATUS_SUCCESS = 0x00110000;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] d, uint n, uint size);
        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr h, uint cmd, byte[] data, ref uint size, uint hdr);
        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr h, uint cmd, IntPtr data, ref uint size, uint hdr);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetRawInputDeviceInfo(IntPtr h, uint cmd, byte[] data, ref uint size);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetRawInputDeviceInfo(IntPtr h, uint cmd, StringBuilder data, ref uint size);
        [DllImport("hid.dll")]
        private static extern int HidP_GetCaps(byte[] pp, byte[] caps);
        [DllImport("hid.dll")]
        private static extern int HidP_GetValueCaps(int type, byte[] caps, ref ushort len, byte[] pp);
        [DllImport("hid.dll")]
        private static extern int HidP_GetButtonCaps(int type, byte[] caps, ref ushort len, byte[] pp);
        [DllImport("hid.dll")]
        private static extern int HidP_GetUsageValue(int type, ushort page, ushort link, ushort usage, out uint value, byte[] pp, byte[] report, uint len);
        [DllImport("hid.dll")]
        private static extern int HidP_GetUsages(int type, ushort page, ushort link, ushort[] list, ref uint len, byte[] pp, byte[] report, uint len2);

        private class Disp
        {
            public string Nombre;
            public bool G29;
            public byte[] Pp;
            public Controles.Modelo Modelo;
            public List<int[]> Ejes = new List<int[]>(); // usage, lmin, lmax, bits
            public bool Hat;
            public int HatMin, HatMax;
            public int BotMax;
        }
        /// <summary>
        /// Every HID device seen so far, including ones with no usable data, so Info never queries
        /// the same handle twice.
        /// </summary>
        private readonly Dictionary<IntPtr, Disp> disp = new Dictionary<IntPtr, Disp>();
        /// <summary>
        /// Handle of the device whose reports are read; zero until one with preparsed data and at
        /// least one axis is found.
        /// </summary>
        private IntPtr elegido = IntPtr.Zero;

        /// <summary>
        /// The axis arrays are indexed by usage minus 0x30, giving eight slots for usages 0x30 to
        /// 0x37 (0x35 lands in slot 5); ejes holds the latest value scaled to 0..1.
        /// </summary>
        private readonly double[] ejes = new double[8];
        private readonly double[] primero = new double[8];
        private readonly bool[] hay = new bool[8];
        private readonly bool[] movido = new bool[8];
        private long botones;            // los 63 botones que puedan estar a la vez
        private int hat = -1;            // -1 centrado, 0 arriba, giro en sentido horario
        private string nombre = "";
        private int informes;
        private int iniciales;           // informes leídos al conectar
        private bool abierto;

        public void Abrir()
        {
            CreateParams cp = new CreateParams();
            // A parent of -3 (HWND_MESSAGE) makes a message-only window: never shown, but it still
            // receives WM_INPUT.
            cp.Parent = new IntPtr(-3); // mensaje-only
            CreateHandle(cp);
            var rid = new[]
            {
                new RAWINPUTDEVICE { UsagePage = 0x01, Usage = 0x04, Flags = RIDEV_INPUTSINK, Target = Handle },
                new RAWINPUTDEVICE { UsagePage = 0x01, Usage = 0x05, Flags = RIDEV_INPUTSINK, Target = Handle }
            };
            // RIDEV_INPUTSINK delivers input even when the app is not in the foreground; abierto
            // records whether registration worked and is returned as "ok".
            abierto = RegisterRawInputDevices(rid, 2, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));

            try
            {
                // Los dispositivos ya enchufados no llegan como WM_INPUT: se enumeran.
                uint n = 0, sz = (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));
                GetRawInputDeviceList(null, ref n, sz);
                // The first call only fills in the count; eight spare slots leave room for devices
                // plugged in between the two calls.
                var list = new RAWINPUTDEVICELIST[n + 8];
                n = (uint)list.Length;
                uint r = GetRawInputDeviceList(list, ref n, sz);
                for (int i = 0; i < r && i < list.Length; i++)
                {
                    if (list[i].dwType != 2) continue;
                    Disp d = Info(list[i].hDevice);
                    if (d.Pp == null || d.Ejes.Count == 0) continue;
                    // A device replaces the current pick only with a strictly higher score, so on
                    // a tie the first one enumerated stays.
                    if (elegido == IntPtr.Zero || Puntos(d) > Puntos(disp[elegido]))
                    { elegido = list[i].hDevice; nombre = NombreDe(d); }
                }
                if (elegido != IntPtr.Zero) InformeInicial(disp[elegido]);
            }
            catch { }
        }

        // Informe de partida directo al HID. Hay volantes con los que el WM_INPUT
        // no llega hasta que mueves el eje: así el mapeo se abre ya sabiendo si el
        // dispositivo sirve. Se pide con HidD_GetInputReport.
        private void InformeInicial(Disp d)
        {
            // Opens the device path with GENERIC_READ, shared read and write, open existing; if
            // that fails it retries with no access rights, and gives up silently if both fail.
            IntPtr h = CreateFile(d.Nombre, 0x80000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (h == IntPtr.Zero || h == new IntPtr(-1))
                h = CreateFile(d.Nombre, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero); // sin acceso de lectura
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return;
            try
            {
                var caps = new byte[64];
                HidP_GetCaps(d.Pp, caps);
                // The report length comes from the caps buffer; a zero length means there is
                // nothing to request.
                int tam = BitConverter.ToUInt16(caps, 4);
                if (tam <= 0) return;
                var rep = new byte[tam];
                if (HidD_GetInputReport(h, rep, (uint)tam)) Leer(d, rep, (uint)tam, true);
            }
            finally { CloseHandle(h); }
        }

        public void Dispose()
        {
            if (abierto)
            {
                var rid = new[]
                {
                    new RAWINPUTDEVICE { UsagePage = 0x01, Usage = 0x04, Flags = RIDEV_REMOVE },
                    new RAWINPUTDEVICE { UsagePage = 0x01, Usage = 0x05, Flags = RIDEV_REMOVE }
                };
                RegisterRawInputDevices(rid, 2, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
                abierto = false;
            }
            if (Handle != IntPtr.Zero) DestroyHandle();
        }

        protected override void WndProc(ref Message m)
        {
            // 0x00FF is WM_INPUT; parsing failures are swallowed so one bad report cannot break
            // the message loop.
            if (m.Msg == 0x00FF)
            {
                try { Procesar(m.LParam); }
                catch { }
            }
            base.WndProc(ref m);
        }

        // El informe y las capacidades de un dispositivo no cambian: se leen una vez.
        private Disp Info(IntPtr h)
        {
            Disp d;
            if (disp.TryGetValue(h, out d)) return d;
            // Stored in the cache before any query, so a device that fails part way stays cached
            // and later reports return early on its null Pp.
            d = new Disp(); disp[h] = d;

            // Each GetRawInputDeviceInfo is called twice: first with no buffer to learn the size,
            // then to fill it.
            uint si = 0; GetRawInputDeviceInfo(h, RIDI_DEVICENAME, (StringBuilder)null, ref si);
            var sb = new StringBuilder((int)si + 1);
            GetRawInputDeviceInfo(h, RIDI_DEVICENAME, sb, ref si);
            d.Nombre = sb.ToString();
            d.G29 = d.Nombre.ToUpperInvariant().Contains("VID_046D&PID_C24F");
            var m = System.Text.RegularExpressions.Regex.Match(d.Nombre, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Vendor and product ids from the device path plus the usage from Uso let
            // Controles.Identificar pick a model; without one Modelo stays null and Puntos scores
            // the device 1.
            if (m.Success) d.Modelo = Controles.Identificar(m.Groups[1].Value, m.Groups[2].Value, Uso(h));

            si = 0; GetRawInputDeviceInfo(h, RIDI_PREPARSEDDATA, (byte[])null, ref si);
            if (si == 0) return d;
            d.Pp = new byte[si];
            GetRawInputDeviceInfo(h, RIDI_PREPARSEDDATA, d.Pp, ref si);

            var caps = new byte[64];
            if (HidP_GetCaps(d.Pp, caps) != HIDP_STATUS_SUCCESS)
            {
                d.Pp = null; // sin nada que hablar con este cacharro: no sigo
                return d;
            }
            // The value-cap and button-cap counts read here size the arrays passed to the next two
            // calls.
            ushort nVal = BitConverter.ToUInt16(caps, 48), nBtn = BitConverter.ToUInt16(caps, 46);

            if (nBtn > 0)
            {
                var bc = new byte[72 * nBtn]; ushort n = nBtn;
                if (HidP_GetButtonCaps(0, bc, ref n, d.Pp) == HIDP_STATUS_SUCCESS)
                    for (int i = 0; i < n; i++)
                    {
                        int o = 72 * i;
                        if (BitConverter.ToUInt16(bc, o) != 0x09) continue;
                        bool rango = bc[o + 12] != 0;
                        // For a range record the upper usage is read, otherwise the single usage;
                        // BotMax ends as the highest button number declared, used only by Diag.
                        int hasta = BitConverter.ToUInt16(bc, o + (rango ? 58 : 56));
                        d.BotMax = Math.Max(d.BotMax, hasta);
                    }
            }
            if (nVal > 0)
            {
                var vc = new byte[72 * nVal]; ushort n = nVal;
                if (HidP_GetValueCaps(0, vc, ref n, d.Pp) == HIDP_STATUS_SUCCESS)
                    for (int i = 0; i < n; i++)
                    {
                        int o = 72 * i;
                        ushort page = BitConverter.ToUInt16(vc, o);
                        bool rango = vc[o + 12] != 0;
                        int bits = BitConverter.ToUInt16(vc, o + 18);
                        int lmin = BitConverter.ToInt32(vc, o + 40), lmax = BitConverter.ToInt32(vc, o + 44);
                        // A maximum below the minimum is replaced by the full unsigned range of
                        // the field: 8 bits gives 0..255.
                        if (lmax < lmin && bits > 0 && bits < 32) lmax = (1 << bits) - 1;
                        int desde = BitConverter.ToUInt16(vc, o + 56);
                        int hasta = rango ? BitConverter.ToUInt16(vc, o + 58) : desde;
                        if (page != 0x01) continue;
                        // Ranges are expanded usage by usage, so a record covering 0x30 to 0x32
                        // adds three axes with the same limits and size.
                        for (int u = desde; u <= hasta; u++)
                        {
                            // Only usages 0x30 to 0x37 become axes and 0x39 the hat; every other
                            // usage is dropped.
                            if (u >= 0x30 && u <= 0x37) d.Ejes.Add(new[] { u, lmin, lmax, bits });
                            else if (u == 0x39) { d.Hat = true; d.HatMin = lmin; d.HatMax = lmax; }
                        }
                    }
            }
            return d;
        }

        // Todos los dispositivos entregan su informe por WM_INPUT, así que llega
        // también el de los que no toco; solo leo valor/uso del que hay cogido.
        private void Procesar(IntPtr lparam)
        {
            // RAWINPUTHEADER size: two 32-bit fields plus two pointers, so 16 bytes in a 32-bit
            // process and 24 in a 64-bit one; the device handle follows the two 32-bit fields.
            uint sz = 0, hdr = (uint)(8 + 2 * IntPtr.Size);
            GetRawInputData(lparam, RID_INPUT, IntPtr.Zero, ref sz, hdr);
            if (sz == 0 || sz > 65536) return;
            var buf = new byte[sz];
            if (GetRawInputData(lparam, RID_INPUT, buf, ref sz, hdr) != sz) return;
            if (BitConverter.ToUInt32(buf, 0) != 2) return; // RIM_TYPEHID
            IntPtr h = IntPtr.Size == 8 ? new IntPtr(BitConverter.ToInt64(buf, 8)) : new IntPtr(BitConverter.ToInt32(buf, 8));
            Disp d = Info(h);
            if (d.Pp == null || d.Ejes.Count == 0) return;
            // A newly seen device with a higher score takes over and movement tracking and the
            // report count restart, so "movidos" describes only the new device.
            if (elegido == IntPtr.Zero || Puntos(d) > Puntos(disp[elegido]))
            { elegido = h; nombre = NombreDe(d); Array.Clear(hay, 0, 8); Array.Clear(movido, 0, 8); informes = 0; }
            if (h != elegido) return;

            int off = (int)hdr;
            // The HID block after the header starts with the size of each report and the report
            // count; the reports follow back to back.
            uint tam = BitConverter.ToUInt32(buf, off), cuantos = BitConverter.ToUInt32(buf, off + 4);
            off += 8;
            // The bound check stops at the end of the buffer even if the count claims more
            // reports.
            for (uint r = 0; r < cuantos && off + tam <= buf.Length; r++, off += (int)tam)
            {
                var rep = new byte[tam]; Buffer.BlockCopy(buf, off, rep, 0, (int)tam);
                Leer(d, rep, tam, false);
            }
        }

        // inicial: valor de partida que vino con el informe de conexión (no cuenta como input)
        private void Leer(Disp d, byte[] rep, uint sz, bool inicial)
        {
            // Only non-initial reports count in informes; the initial one just marks that a
            // starting state was read.
            if (inicial) iniciales++; else informes++;
            foreach (int[] a in d.Ejes)
            {
                uint v;
                if (HidP_GetUsageValue(0, 0x01, 0, (ushort)a[0], out v, d.Pp, rep, sz) != HIDP_STATUS_SUCCESS) continue;
                int campo = a[0] - 0x30;
                // A signed logical range (negative minimum) comes as a raw field of a[3] bits: its
                // top bit is the sign, so 0xFFFF in 16 bits reads -1.
                int x = a[1] < 0 && a[3] > 0 && a[3] < 32 && ((v >> (a[3] - 1)) & 1) != 0 ? (int)v - (1 << a[3]) : (int)v;
                // Maps the value onto 0..1 over the logical range and clamps it. With a range
                // of 0..1023, a reading of 512 gives about 0.5. A range with no width always
                // yields 0.
                double n = a[2] > a[1] ? Math.Max(0, Math.Min(1, (x - (double)a[1]) / (a[2] - a[1]))) : 0;
                // Movement is measured against the first value, not the previous one: after a
                // first 0.50, a later 0.53 marks the axis moved and 0.51 does not; the flag stays
                // until a device switch clears it.
                if (!hay[campo]) { hay[campo] = true; primero[campo] = n; }
                else if (Math.Abs(n - primero[campo]) > 0.02) movido[campo] = true;
                ejes[campo] = n;
            }
            var us = new ushort[128];
            uint cuantos = 128;
            // Usage 1 sets bit 0 and usage 63 bit 62; higher usages are ignored. Each report
            // replaces the whole set, so several buttons can be down at once and a released one
            // disappears.
            long b = 0;
            if (HidP_GetUsages(0, 0x09, 0, us, ref cuantos, d.Pp, rep, sz) == HIDP_STATUS_SUCCESS)
                for (int i = 0; i < cuantos; i++) if (us[i] >= 1 && us[i] <= 63) b |= 1L << (us[i] - 1);
            botones = b;
            if (d.Hat)
            {
                // Resets to centred on every report and stays -1 when the value is missing or
                // outside its logical range.
                hat = -1;
                uint hv;
                // Scales the logical range onto eight directions: with 0..7 a value of 3 gives 3;
                // with 1..8 a value of 8 gives (8-1)*8/8 = 7.
                if (HidP_GetUsageValue(0, 0x01, 0, 0x39, out hv, d.Pp, rep, sz) == HIDP_STATUS_SUCCESS
                    && (int)hv >= d.HatMin && (int)hv <= d.HatMax && d.HatMax > d.HatMin)
                    hat = ((int)hv - d.HatMin) * 8 / (d.HatMax - d.HatMin + 1);
            }
        }

        /// <summary>
        /// Selection score: a device flagged G29 9, a known wheel model 7, another wheel 6, a known
        /// non-wheel model 4, any other identified model 3, an unidentified device 1.
        /// </summary>
        private static int Puntos(Disp d)
        {
            if (d.G29) return 9;  // es literalmente el dispositivo hacia el que traduzco
            if (d.Modelo == null) return 1;
            return (d.Modelo.Tipo == "volante" ? 6 : 3) + (d.Modelo.Conocido ? 1 : 0);
        }
        private static string NombreDe(Disp d)
        {
            return d.Modelo == null ? "Mando/volante HID" : d.Modelo.Marca + " " + d.Modelo.Nombre;
        }
        private Controles.Modelo modeloElegido
        {
            get
            {
                Disp d;
                return elegido != IntPtr.Zero && disp.TryGetValue(elegido, out d) ? d.Modelo : null;
            }
        }

        // División de la página USB (0/1 = genérico o no reclamado, 2 mouse, 4 joystick, 5 gamepad).
        private static int Uso(IntPtr h)
        {
            // The first 4 bytes carry the buffer size, which the call requires to be set before it
            // fills the struct.
            var data = new byte[32]; BitConverter.GetBytes(32).CopyTo(data, 0);
            uint sz = 32;
            if (GetRawInputDeviceInfo(h, RIDI_DEVICEINFO, data, ref sz) == 0xFFFFFFFFu) return 0;
            if (BitConverter.ToUInt32(data, 4) != 2) return 0; // RIM_TYPEHID
            if (BitConverter.ToUInt16(data, 20) != 0x01) return 0; // página genérica de escritorio
            // Returns the usage at offset 22 only for HID devices on usage page 1; anything else,
            // or a failed call, gives 0.
            return BitConverter.ToUInt16(data, 22);
        }

        /// <summary>
        /// Lists every HID device path with its usage from Uso, needing no instance; on failure
        /// returns what was gathered so far.
        /// </summary>
        public static List<Tuple<string, int>> Lista()
        {
            var l = new List<Tuple<string, int>>();
            try
            {
                uint n = 0, sz = (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));
                GetRawInputDeviceList(null, ref n, sz);
                var list = new RAWINPUTDEVICELIST[n + 8];
                n = (uint)list.Length;
                uint r = GetRawInputDeviceList(list, ref n, sz);
                for (int i = 0; i < r && i < list.Length; i++)
                {
                    if (list[i].dwType != 2) continue;
                    uint si = 0; GetRawInputDeviceInfo(list[i].hDevice, RIDI_DEVICENAME, (StringBuilder)null, ref si);
                    var sb = new StringBuilder((int)si + 1);
                    GetRawInputDeviceInfo(list[i].hDevice, RIDI_DEVICENAME, sb, ref si);
                    l.Add(Tuple.Create(sb.ToString(), Uso(list[i].hDevice)));
                }
            }
            catch { }
            return l;
        }
        /// <summary>
        /// True if any attached HID device path contains the same id string that marks a device as
        /// G29 in Info; false if none does or enumeration throws.
        /// </summary>
        public static bool HayG29()
        {
            try
            {
                uint n = 0, sz = (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));
                GetRawInputDeviceList(null, ref n, sz);
                var list = new RAWINPUTDEVICELIST[n + 8];
                n = (uint)list.Length;
                uint r = GetRawInputDeviceList(list, ref n, sz);
                for (int i = 0; i < r && i < list.Length; i++)
                {
                    if (list[i].dwType != 2) continue;
                    uint si = 0; GetRawInputDeviceInfo(list[i].hDevice, RIDI_DEVICENAME, (StringBuilder)null, ref si);
                    var sb = new StringBuilder((int)si + 1);
                    GetRawInputDeviceInfo(list[i].hDevice, RIDI_DEVICENAME, sb, ref si);
                    if (sb.ToString().ToUpperInvariant().Contains("VID_046D&PID_C24F")) return true;
                }
            }
            catch { }
            return false;
        }
        // Diagnóstico: qué dispositivos ve y qué controles encontró en cada uno.
        public string Diag()
        {
            return string.Join(" | ", disp.Values.Select(x => x.Nombre + " ejes=" +
                string.Join(",", x.Ejes.Select(e => "0x" + e[0].ToString("X") + "[" + e[1] + ".." + e[2] + "]")) +
                " hat=" + x.Hat + " botones=" + x.BotMax));
        }

        // Estado directo del dispositivo elegido: como lo pinta la app.
        public Dictionary<string, object> Estado()
        {
            var ej = new Dictionary<string, object>();
            var mov = new List<object>();
            // Only axes that have reported at least once appear, keyed by slot number as text and
            // rounded to three decimals.
            for (int i = 0; i < 8; i++) if (hay[i])
            {
                ej[i.ToString()] = Math.Round(ejes[i], 3);
                if (movido[i]) mov.Add(i);
            }
            var bt = new List<object>();
            for (int i = 0; i < 63; i++) if ((botones & (1L << i)) != 0) bt.Add(i);
            var mod = modeloElegido;
            // "inicial" tells whether the starting report was read; "dispositivos" counts cached
            // devices declaring at least one axis, chosen or not.
            return new Dictionary<string, object> {
                {"ok", abierto}, {"nombre", nombre}, {"conectado", elegido != IntPtr.Zero},
                {"tipo", mod != null ? mod.Tipo : ""}, {"familia", mod != null ? mod.Familia : ""},
                {"hayHat", elegido != IntPtr.Zero && disp[elegido].Hat},
                {"ejes", ej}, {"movidos", mov}, {"botones", bt}, {"hat", hat},
                {"informes", informes}, {"inicial", iniciales > 0}, {"dispositivos", disp.Values.Where(x => x.Ejes.Count > 0).Count()}
            };
        }

        // ---- Raw Input y HID directo ----
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string f, uint acc, uint share, IntPtr sec, uint disp, uint flags, IntPtr tpl);
        [DllImport("hid.dll")]
        private static extern bool HidD_GetInputReport(IntPtr h, byte[] buf, uint len);

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE { public ushort UsagePage, Usage; public uint Flags; public IntPtr Target; }
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICELIST { public IntPtr hDevice; public uint dwType; }
        private const uint RIDEV_REMOVE = 0x00000001;
        private const uint RIDEV_INPUTSINK = 0x00000100;
        private const uint RID_INPUT = 0x10000003;
        private const uint RIDI_PREPARSEDDATA = 0x20000005;
        private const uint RIDI_DEVICENAME = 0x20000007;
        private const uint RIDI_DEVICEINFO = 0x2000000b;
        [DllImport("user32.dll")]
        private static extern uint GetRawInputDeviceList([In, Out] RAWINPUTDEVICELIST[] l, ref uint n, uint size);
    }
}
