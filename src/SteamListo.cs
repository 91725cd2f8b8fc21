using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRia
{
    /// <summary>
    /// Steam listo: abre Steam si hace falta, espera a que haya sesión, resuelve el conflicto
    /// "Steam es admin / el launcher no" y solo entonces deja arrancar el juego.
    /// Si la sesión no llega en ESPERA_MAX_SEG, no arranca.
    /// </summary>
    internal static class SteamListo
    {
        public const int ESPERA_MAX_SEG = 180;

        /// <summary>Sustituto en pruebas: devuelve un estado sin tocar procesos ni registro.</summary>
        public static Func<Dictionary<string, object>> EstadoOverride;
        /// <summary>Sustituto en pruebas: hacer como que Steam ya arranca.</summary>
        public static Func<bool> AbrirOverride;
        /// <summary>Sustituto en pruebas: hacer como que Steam se cierra.</summary>
        public static Action CerrarOverride;
        /// <summary>True en pruebas: solo comprueba que se llega al shell del escritorio, sin abrir nada.</summary>
        public static bool SoloProbarShell;
        private static CancellationTokenSource cts;
        private static readonly object candado = new object();
        private static bool reiniciarPedido;

        // ── Win32 p/invoke (kernel32 + advapi32) ──
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int acceso, bool heredar, int pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr proceso, int acceso, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int clase,
            out int info, int largo, out int devuelto);
        private const int TOKEN_QUERY = 0x0008, TokenElevation = 20;
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        private static int? ElevadoDe(IntPtr proceso)
        {
            IntPtr token;
            if (!OpenProcessToken(proceso, TOKEN_QUERY, out token)) return null;
            try
            {
                int elevacion, largo;
                // TokenElevation fills one DWORD; nonzero means elevated. null means the token
                // could not be read.
                return GetTokenInformation(token, TokenElevation, out elevacion,
                    sizeof(int), out largo) ? (elevacion != 0 ? 1 : 0) : (int?)null;
            }
            finally { CloseHandle(token); }
        }

        private static int? yo;
        /// <summary>¿Nuestro launcher corre elevado? (el motivo de casi todos los problemas con Steam)</summary>
        public static bool YoElevado()
        {
            // Cached for the life of the process; an unreadable token is taken as not elevated.
            if (!yo.HasValue) yo = ElevadoDe(GetCurrentProcess()) ?? 0;
            return yo == 1;
        }

        /// <summary>1 = el proceso corre elevado, 0 = no, -1 = no se ha podido leer.</summary>
        public static int ElevadoProceso(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            // OpenProcess failing gives -1, unreadable, rather than 0.
            if (h == IntPtr.Zero) return -1;
            try { return ElevadoDe(h) ?? -1; }
            finally { CloseHandle(h); }
        }

        public static string SteamExe()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string e = k == null ? null : k.GetValue("SteamExe") as string;
                    // Registry paths use forward slashes, so they are converted before checking the
                    // file.
                    if (!string.IsNullOrEmpty(e) && File.Exists(e.Replace('/', '\\')))
                        return Path.GetFullPath(e.Replace('/', '\\'));
                    string p = k == null ? null : k.GetValue("SteamPath") as string;
                    if (!string.IsNullOrEmpty(p) && File.Exists(Path.Combine(p.Replace('/', '\\'), "steam.exe")))
                        return Path.Combine(Path.GetFullPath(p.Replace('/', '\\')), "steam.exe");
                }
            }
            catch { }
            foreach (string r in new[] { @"C:\Program Files (x86)\Steam\steam.exe", @"C:\Program Files\Steam\steam.exe" })
                if (File.Exists(r)) return r;
            return null;
        }

        /// <summary>Sesión de Windows de este proceso (-1 si no se puede leer).</summary>
        private static int MiSesion()
        {
            try { return Process.GetCurrentProcess().SessionId; } catch { return -1; }
        }

        /// <summary>Estado de Steam: proceso, registro, sesión y privilegios.</summary>
        public static Dictionary<string, object> Estado()
        {
            if (EstadoOverride != null) return EstadoOverride();
            // Solo cuenta el Steam de MI sesión de Windows, no el de otro usuario conectado.
            int mia = MiSesion();
            var todos = new List<Process>();
            try
            {
                // If our session can't be read (mia < 0), every steam process counts. A process
                // whose SessionId throws is also kept.
                todos = Process.GetProcessesByName("steam")
                    .Where(p => { try { return mia < 0 || p.SessionId == mia; } catch { return true; } })
                    .ToList();
            }
            catch { }
            int regPid = 0, activeUser = 0;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess"))
                if (k != null)
                {
                    object pid = k.GetValue("pid"), au = k.GetValue("ActiveUser");
                    if (pid is int) regPid = (int)pid;
                    if (au is int) activeUser = (int)au;
                }
            }
            catch { }
            // Prefer the process the registry names; otherwise take any steam process from our
            // session.
            Process st = todos.FirstOrDefault(p => p.Id == regPid) ?? todos.FirstOrDefault();
            bool web = false;
            try
            {
                web = Process.GetProcessesByName("steamwebhelper").Any(p =>
                {
                    try { return mia < 0 || p.SessionId == mia; } catch { return true; }
                });
            }
            catch { }
            int elev = st == null ? 0 : ElevadoProceso(st.Id);
            bool yoElevado = YoElevado();
            // An unreadable Steam elevation (-1) also counts as a conflict. The reverse case,
            // where we are elevated and Steam is not, is not a conflict here; LanzarSinElevar
            // covers it.
            bool conflicto = st != null && !yoElevado && elev != 0;
            return new Dictionary<string, object> {
                { "instalado", SteamExe() != null },
                { "abierto", st != null },
                { "pid", st == null ? 0 : st.Id },
                { "pidRegistro", regPid },
                { "activeUser", activeUser },
                { "webhelper", web },
                { "sesion", st != null && activeUser != 0 && (regPid == 0 || todos.Any(p => p.Id == regPid)) },
                { "elevadoSteam", elev },       // 1 si Steam corre como admin, 0 no, -1 ilegible
                { "yoElevado", yoElevado },
                { "conflicto", conflicto }      // Steam no es de nuestro nivel: Steam y el juego no se entienden
            };
        }

        private static bool B(Dictionary<string, object> d, string k)
        {
            // A missing key, null or non-bool value reads as false.
            return d.ContainsKey(k) && d[k] is bool && (bool)d[k];
        }

        /// <summary>¿Puede arrancar el juego? Sesión sí, conflicto de privilegios no.</summary>
        public static bool Listo()
        {
            var e = Estado();
            return B(e, "sesion") && !B(e, "conflicto");
        }

        /// <summary>¿Hay que lanzar sin elevar? El launcher corre elevado y Steam, abierto, no.</summary>
        public static bool LanzarSinElevar()
        {
            var e = Estado();
            // Needs a readable 0; an unreadable Steam (-1) gives false.
            return YoElevado() && B(e, "abierto") && Convert.ToInt32(e["elevadoSteam"]) == 0;
        }

        /// <summary>
        /// Abre un archivo sin elevar: se lo pasa al shell del escritorio (el Explorador),
        /// que corre con los privilegios del usuario, y es él quien lo ejecuta.
        /// Necesita que haya alguien en el escritorio; por eso Ejecutar tiene un respaldo.
        /// </summary>
        private static bool ShellDelEscritorio(string archivo, string args, string dir)
        {
            // Only ventanas is released explicitly. The other COM objects obtained below are left
            // to the runtime.
            object ventanas = null;
            try
            {
                // ShellWindows -> navegador del escritorio -> vista activa -> objeto Shell.Application
                ventanas = Activator.CreateInstance(Type.GetTypeFromCLSID(
                    new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
                object donde = 0, raiz = null;
                int hwnd;
                // SWC_DESKTOP locates the desktop window itself. If no Explorer shell owns the
                // desktop, this throws and the method returns false.
                object browser = ((IShellWindows)ventanas).FindWindowSW(
                    ref donde, ref raiz, /*SWC_DESKTOP*/ 8, out hwnd, /*SWFO_NEEDDISPATCH*/ 1);
                var servicio = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837"); // SID_STopLevelBrowser
                var iid = typeof(IShellBrowser).GUID;
                var shellBrowser = (IShellBrowser)((IServiceProvider)browser).QueryService(ref servicio, ref iid);
                IShellView vista = shellBrowser.QueryActiveShellView();
                var iidDispatch = new Guid("00020400-0000-0000-C000-000000000046"); // IID_IDispatch
                object fondo = vista.GetItemObject(/*SVGIO_BACKGROUND*/ 0, ref iidDispatch);
                object app = fondo.GetType().InvokeMember("Application",
                    System.Reflection.BindingFlags.GetProperty, null, fondo, null);
                if (SoloProbarShell) return app != null;   // en pruebas no se abre nada de verdad
                app.GetType().InvokeMember("ShellExecute",
                    System.Reflection.BindingFlags.InvokeMethod, null, app,
                    new object[] { archivo, args ?? "", dir ?? "", "open", 1 });
                return true;
            }
            catch (Exception e)
            {
                Arranque.Log("ShellExecute sin elevar fallo: " + e.Message);
                return false;
            }
            finally
            {
                try { if (ventanas != null) Marshal.ReleaseComObject(ventanas); }
                catch { }
            }
        }

        /// <summary>
        /// When we are elevated, a plain Process.Start would pass our elevated token on. So the
        /// file is handed to the desktop shell instead, and explorer.exe is the second choice.
        /// </summary>
        public static bool Ejecutar(string archivo, string args, string dir)
        {
            if (!YoElevado())
            {
                try
                {
                    var psi = new ProcessStartInfo(archivo, args ?? "") { UseShellExecute = true };
                    if (!string.IsNullOrEmpty(dir)) psi.WorkingDirectory = dir;
                    Process.Start(psi);
                    return true;
                }
                catch (Exception e) { Arranque.Log("Abrir " + archivo + ": " + e.Message); return false; }
            }
            // Steam (o el navegador) por el shell del escritorio; explorer.exe como segunda opción.
            if (ShellDelEscritorio(archivo, args, dir)) return true;
            // The explorer.exe fallback only receives the quoted file path. Any call with
            // arguments fails here instead of running without them.
            if (!string.IsNullOrEmpty(args)) return false;   // explorer no abre argumentos útiles
            try
            {
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "explorer.exe"), "\"" + archivo + "\"") { UseShellExecute = false });
                return true;
            }
            catch (Exception e) { Arranque.Log("explorer " + archivo + ": " + e.Message); return false; }
        }

        public static bool AbrirSteam()
        {
            if (AbrirOverride != null) return AbrirOverride();
            string exe = SteamExe();
            // The exe is run from its own folder. If that fails, the steam: URL handler is tried
            // through the same path.
            if (exe != null && Ejecutar(exe, "", Path.GetDirectoryName(exe))) return true;
            return Ejecutar("steam://open/main", "", null);
        }

        /// <summary>Cancela una espera de Steam en curso.</summary>
        public static void Cancelar()
        {
            lock (candado) { if (cts != null) cts.Cancel(); }
        }

        /// <summary>Pide cerrar y volver a abrir Steam (con el consentimiento del usuario).</summary>
        public static void PedirReinicio()
        {
            reiniciarPedido = true;
        }

        private static Dictionary<string, object> Ev(string fase, string texto, int seg, Dictionary<string, object> e)
        {
            return new Dictionary<string, object> {
                { "fase", fase },
                { "texto", texto },
                { "seg", seg },
                { "max", ESPERA_MAX_SEG },
                { "conflicto", e != null && B(e, "conflicto") },
                { "abierto", e != null && B(e, "abierto") }
            };
        }

        private static Dictionary<string, object> R(bool ok, string motivo, string texto, bool abiertoPorMi)
        {
            return new Dictionary<string, object> {
                { "ok", ok },
                { "motivo", motivo ?? "" },
                { "error", ok ? null : texto },
                { "texto", texto ?? "" },
                { "abiertoAhora", abiertoPorMi }
            };
        }

        /// <summary>
        /// Prepara Steam antes de lanzar el juego. 'd' es la receta del boton y 'ev' le
        /// informa de la espera (para que el menu no se quede mudo).
        /// 
        /// Flujo (no se cierra nada por defecto; cerrar y reabrir Steam tira toda la sesion):
        ///   1. ¿Existe Steam en el PC?  No -> error.
        ///   2. Si Steam corre como administrador y nosotros no -> conflicto
        ///      (solo aviso; reiniciar requiere consentimiento, parametro 'reiniciar').
        ///   3. Si no esta abierto, se abre y se espera.
        ///   4. Se espera a que haya sesion hasta ESPERA_MAX_SEG. Si no llega -> error.
        /// </summary>
        public static async Task<Dictionary<string, object>> Preparar(Dictionary<string, object> d, Action<object> ev)
        {
            int maxSeg = ESPERA_MAX_SEG;
            // Clamped to 5..600. Example: "maxSeg" 2 gives 5, 1000 gives 600, and a value that
            // can't be converted keeps 180.
            try { if (d.ContainsKey("maxSeg")) maxSeg = Math.Max(5, Math.Min(600, Convert.ToInt32(d["maxSeg"]))); } catch { }
            bool cerrarYReabrir = d.ContainsKey("reiniciar") && Convert.ToBoolean(d["reiniciar"]);
            bool ignorarConflicto = d.ContainsKey("ignorarConflicto") && Convert.ToBoolean(d["ignorarConflicto"]);
            bool soloAbrir = d.ContainsKey("soloAbrir") && Convert.ToBoolean(d["soloAbrir"]);

            var miCts = new CancellationTokenSource();
            if (!soloAbrir)
            {
                // A new waiting call cancels the previous one and takes its place. soloAbrir calls
                // neither cancel a running wait nor register themselves, so Cancelar does not
                // reach them.
                lock (candado) { if (cts != null) cts.Cancel(); cts = miCts; }
                reiniciarPedido = false;
            }

            DateTime t0 = DateTime.UtcNow;
            Func<int> seg = () => (int)(DateTime.UtcNow - t0).TotalSeconds;
            Action<string, string, Dictionary<string, object>> evS = (f, t, e) => {
                if (ev != null) { try { ev(Ev(f, t, seg(), e)); } catch { } }
            };

            bool abiertoPorMi = false;
            bool reiniciando = false;
            DateTime? sesionDesde = null;       // desde cuándo hay sesión sin interrupción
            DateTime? iniReinicio = null;       // cuándo pedimos cerrar: empezar no es terminar
            DateTime? cuentaFuera = null;       // llevamos tiempo sin proceso Steam
            DateTime abiertoDesde = DateTime.UtcNow;

            try
            {
                Dictionary<string, object> est = Estado();

                // Steam that is running but not found on disk still proceeds.
                if (!B(est, "instalado") && !B(est, "abierto"))
                    return R(false, "sin_steam", "No encuentro Steam en este PC. Instala Steam (store.steampowered.com) y Assetto Corsa para jugar.", false);

                // With reiniciar the restart path handles the conflict, and ignorarConflicto
                // carries on despite it.
                if (B(est, "abierto") && B(est, "conflicto") && !ignorarConflicto && !cerrarYReabrir)
                    return R(false, "conflicto", "Steam está abierto como administrador y MISANIA RUSH no: así el juego no puede hablar con Steam (\"Steam API has failed to initialize\"). Reinicia Steam desde aquí o abre los dos igual.", false);

                // reiniciar only matters when Steam is open; otherwise Steam is simply opened.
                if (cerrarYReabrir && B(est, "abierto")) reiniciando = true;

                // a) No hay Steam: hay que abrirlo (una sola vez)
                if (!B(est, "abierto") && !reiniciando)
                {
                    evS("abriendo", "Abriendo Steam…", est);
                    if (!AbrirSteam())
                        return R(false, "no_abre", "No he podido abrir Steam. Ábrelo tú y vuelve a pulsar JUGAR.", false);
                    abiertoPorMi = true;
                }

                // soloAbrir returns right after opening, without waiting for a session. The reason
                // is "abriendo" if this call launched Steam.
                if (soloAbrir && !reiniciando)
                    return R(true, abiertoPorMi ? "abriendo" : "abierto", "", abiertoPorMi);

                while (true)
                {
                    // ¿Se ha pedido parar?
                    if (miCts.IsCancellationRequested)
                        return R(false, "cancelado", "Cancelado: no se abre el juego.", abiertoPorMi);

                    // ── Tope de espera ──
                    if (seg() >= maxSeg)
                        return R(false, "tiempo", "Steam no ha terminado de iniciar sesión en " + (maxSeg/60 >= 1 ? (maxSeg/60.0).ToString("0.#")+" min" : maxSeg.ToString()+" s") + ". Inicia sesión en Steam y vuelve a pulsar JUGAR.", abiertoPorMi);

                    est = Estado();
                    // The process is back, so any time counted as missing starts over.
                    if (B(est, "abierto")) cuentaFuera = null;

                    // Reinicio pedido desde el menú durante la espera
                    if (reiniciarPedido && B(est, "abierto"))
                    {
                        reiniciarPedido = false;
                        reiniciando = true;
                        // Clearing this makes the next tick send a fresh -shutdown.
                        iniReinicio = null;
                    }

                    // b) Cerrar Steam y volver a abrirlo sin administrador
                    if (reiniciando)
                    {
                        if (B(est, "abierto"))
                        {
                            // Cierre ordenado (-shutdown) una vez; si tarda, se reintenta una vez
                            // y se pide al usuario que lo cierre él. Nunca se mata el proceso.
                            if (!iniReinicio.HasValue)
                            {
                                iniReinicio = DateTime.UtcNow;
                                CerrarSteam();
                            }
                            double esperado = (DateTime.UtcNow - iniReinicio.Value).TotalSeconds;
                            // After 25 s the text stops reporting progress and asks the user to
                            // quit Steam by hand. Nothing here kills the process.
                            string quePasa = esperado < 25
                                ? "Cerrando Steam para abrirlo sin administrador…"
                                : "Steam no se cierra solo: ciérralo tú (menú Steam > Salir) y se abrirá otra vez sin administrador.";
                            evS("cerrando", quePasa, est);
                            // Second -shutdown between 12 and 14 s after the first. Ticks are
                            // about 700 ms apart plus the time Estado takes, so more than one tick
                            // can fall in this window.
                            if (esperado > 12 && esperado < 14) CerrarSteam();
                        }
                        else
                        {
                            reiniciando = false;
                            sesionDesde = null;
                            // This delay does not observe miCts, so a cancel during it is only
                            // seen on the next tick.
                            await Task.Delay(1500);
                            evS("abriendo", "Abriendo Steam…", est);
                            if (!AbrirSteam())
                                return R(false, "no_abre", "No he podido volver a abrir Steam. Ábrelo tú y vuelve a pulsar JUGAR.", abiertoPorMi);
                            abiertoPorMi = true;
                            // Resetting this gives the reopened Steam its own 25 s grace before a
                            // missing process counts as closed.
                            abiertoDesde = DateTime.UtcNow;
                            cuentaFuera = null;
                        }
                    }
                    else if (!B(est, "abierto"))
                    {
                        // steam.exe se rearranca a si mismo al actualizar: que el proceso desaparezca
                        // un momento no es que Steam se haya cerrado. Solo aborto cuando lleva un
                        // rato fuera sin volver (se ha cerrado de verdad).
                        sesionDesde = null;
                        if (!cuentaFuera.HasValue) cuentaFuera = DateTime.UtcNow;
                        // Abort needs both: more than 25 s since Steam was opened and more than 8
                        // s without a process. Example: gone at 30 s gives abort near 38 s; gone
                        // at 5 s gives abort near 25 s.
                        if ((DateTime.UtcNow - abiertoDesde).TotalSeconds > 25 &&
                            (DateTime.UtcNow - cuentaFuera.Value).TotalSeconds > 8)
                            return R(false, "cerrado", "Steam se ha cerrado: no se abre el juego.", abiertoPorMi);
                        evS("abriendo", "Abriendo Steam…", est);
                    }
                    else
                    {
                        // Re-checked on every tick, because Steam may have been opened or
                        // restarted during the wait.
                        if (B(est, "conflicto") && !ignorarConflicto)
                            return R(false, "conflicto", "Steam se ha abierto como administrador y MISANIA RUSH no: el juego no podría hablar con Steam. Reinicia Steam desde aquí.", abiertoPorMi);

                        // c) Steam abierto pero sin cuenta elegida (ActiveUser 0): el Steam API
                        // del juego no inicializa hasta que alguien elija cuenta.
                        if (!B(est, "sesion"))
                        {
                            sesionDesde = null;
                            // seg() counts from the start of this call, not from a reopen. The
                            // first 6 s show "opening" rather than asking the user to log in.
                            evS("sesion", seg() < 6 && abiertoPorMi
                                ? "Abriendo Steam…"
                                : "Inicia sesión en Steam para jugar (o elige tu cuenta en «¿Quién va a jugar?»)", est);
                        }
                        else
                        {
                            // A session that drops resets this elsewhere, so the wait counts
                            // unbroken session time only.
                            if (!sesionDesde.HasValue) sesionDesde = DateTime.UtcNow;
                            // Si lo hemos abierto nosotros, se deja a Steam unos segundos para
                            // terminar de arrancar (menos si ya está el proceso web).
                            int antes = abiertoPorMi ? (B(est,"webhelper") ? 4 : 12) : 0;
                            if ((DateTime.UtcNow - sesionDesde.Value).TotalSeconds >= antes)
                            {
                                evS("listo", "Steam listo", est);
                                return R(true, "listo", "", abiertoPorMi);
                            }
                            evS("cargando", "Sesión iniciada: Steam está terminando de arrancar…", est);
                        }
                    }

                    // A cancel ends the delay early with TaskCanceledException. The loop goes on,
                    // and its first check returns "cancelado".
                    try { await Task.Delay(700, miCts.Token); }
                    catch (TaskCanceledException) { /* se sigue comprobando el estado final */ }
                }
            }
            finally
            {
                // Only clear the shared source if it is still ours; a newer call may already have
                // replaced it.
                lock (candado) { if (cts == miCts) cts = null; }
            }
        }

        /// <summary>
        /// Cierre ordenado de Steam (`steam -shutdown`): no mata procesos "a pelo".
        /// </summary>
        private static void CerrarSteam()
        {
            if (CerrarOverride != null) { CerrarOverride(); return; }
            string exe = SteamExe();
            if (exe == null) return;
            try
            {
                Process.Start(new ProcessStartInfo(exe, "-shutdown")
                    { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception e) { Arranque.Log("steam -shutdown: " + e.Message); }
        }

        /// <summary>Abre una URL cuando Steam haya iniciado sesión (reconexión sin pasar por el botón JUGAR).</summary>
        public static void AbrirCuandoListo(string url)
        {
            if (Estado().TryGetValue("sesion", out object ok) && ok is bool b && b)
            {
                Util.Abrir(url);
                return;
            }
            // Only one background waiter at a time. A URL requested while another is waiting is
            // dropped.
            if (Interlocked.Increment(ref pendientes) > 1)
            {
                Interlocked.Decrement(ref pendientes);
                return;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!B(Estado(), "abierto")) AbrirSteam();
                    var t0 = DateTime.UtcNow;
                    // Polls once a second for up to 180 s. Once a session appears, it waits
                    // another 4 s before opening the URL.
                    while ((DateTime.UtcNow - t0).TotalSeconds < ESPERA_MAX_SEG && !B(Estado(), "sesion"))
                        await Task.Delay(1000);
                    if (B(Estado(), "sesion"))
                    {
                        await Task.Delay(4000);
                        Util.Abrir(url);
                    }
                    else
                        Arranque.Log("Reconexion: Steam sin sesion en 3 min, no se abre " + url);
                }
                catch { }
                finally { Interlocked.Decrement(ref pendientes); }
            });
        }
        private static int pendientes;

        // ── Comandos del menú ───────────────────────────────────────────
        public static async Task<object> Accion(string accion, Dictionary<string, object> d, Action<object> ev)
        {
            switch (accion)
            {
                case "steam.preparar":
                    return await Preparar(d, ev);
                case "steam.abrir":
                {
                    // Solo abrir y dejarlo ahí, sin esperar a la sesión.
                    d["soloAbrir"] = true;
                    return (await Preparar(d, ev));
                }
                case "steam.cancelar":
                    Cancelar(); return true;
                case "steam.reiniciar":
                    PedirReinicio(); return true;
                case "steam.estado":
                    return Estado();
            }
            // Unknown actions return null.
            return null;
        }

        // ── Interfaces COM del shell ───────────────────────────────────────────
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
        private interface IServiceProvider
        {
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object QueryService(ref Guid servicio, ref Guid iid);
        }

        [ComImport]
        [Guid("000214E2-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowser
        {
            /// <summary>
            /// Each placeholder fills one slot of the native vtable ahead of QueryActiveShellView.
            /// The count and order must match the native interface, or the call lands on a
            /// different method.
            /// </summary>
            void _0();
            void _1();
            void _2();
            void _3();
            void _4();
            void _5();
            void _6();
            void _7();
            void _8();
            void _9();
            void _10();
            void _11();
            IShellView QueryActiveShellView();
        }

        [ComImport]
        [Guid("000214E3-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellView
        {
            /// <summary>
            /// Placeholders keep GetItemObject at its native vtable slot. Removing or reordering
            /// them calls another method.
            /// </summary>
            void _0();
            void _1();
            void _2();
            void _3();
            void _4();
            void _5();
            void _6();
            void _7();
            void _8();
            void _9();
            void _10();
            void _11();
            [return: MarshalAs(UnmanagedType.Interface)]
            object GetItemObject(uint que, ref Guid iid);
        }

        [ComImport]
        [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
        [InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IShellWindows
        {
            /// <summary>
            /// With a dual interface the IDispatch slots are added by the runtime. These
            /// placeholders only cover the methods declared before FindWindowSW.
            /// </summary>
            void _0();
            void _1();
            void _2();
            void _3();
            void _4();
            void _5();
            void _6();
            void _7();
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW([MarshalAs(UnmanagedType.Struct)] ref object loc,
                [MarshalAs(UnmanagedType.Struct)] ref object locRaiz, int clase, out int hwnd, int opciones);
        }
    }
}
