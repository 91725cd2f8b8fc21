/*
 * Installs Content Manager and Custom Shaders Patch for Assetto Corsa and reports install state to
 * a web front end, which calls Accion with an action string. Accion sends status, log and
 * rejection queries straight to their handlers, while the two installs go through Paso, which uses
 * the static ocupado flag to turn away a second install while one is running. Both installs
 * download through Bajar, which resumes a ".part" file with HTTP Range requests across attempts
 * and across calls. Every handler answers with a dictionary keyed "ok", built by Ok or by Mal,
 * which also logs the error. DatosOverride, DocsOverride and SinRegistro let tests redirect
 * folders and skip registry writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MeldeRia
{
    // Asistente de instalación: Content Manager y Custom Shaders Patch.
    internal static class Asistente
    {
        /// <summary>
        /// Zip that InstalarCM downloads through Bajar into Datos\descargas before extracting it
        /// into CmDir.
        /// </summary>
        public const string URL_CM     = "https://acstuff.club/app/latest.zip";
        public const string URL_CSP_WEB = "https://acstuff.club/patch/"; // no hay manifiesto, hay que leer el HTML
        /// <summary>
        /// InstalarCSP returns before any network access when the installed build is at or above
        /// this value: build 3424 is left alone, while 3400, or 0 for no manifest, goes on to
        /// install.
        /// </summary>
        public const int    CSP_MIN    = 3424; // Por debajo se actualiza; por encima no se baja nada.

        // Overrides para las pruebas: rutas de prueba en lugar de las reales.
        public static string DatosOverride;
        public static string DocsOverride;
        /// <summary>
        /// A null override falls back to the real folder, so tests only need to set the override
        /// they want changed.
        /// </summary>
        static string Datos { get { return DatosOverride ?? Util.Datos; } }
        static string Docs { get { return DocsOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal); } }

        /// <summary>
        /// Sibling of the data folder rather than a subfolder: if Datos is "C:\X\App", CmDir is
        /// "C:\X\AcTools Content Manager".
        /// </summary>
        public static string CmDir { get { return Path.Combine(Path.GetDirectoryName(Datos), "AcTools Content Manager"); } }
        /// <summary>
        /// Set and cleared only by Paso; it is a plain static bool with no lock.
        /// </summary>
        static bool ocupado;
        public static bool SinRegistro; // solo pruebas: no escribe en el registro

        // El registro de lo que se hizo durante la instalación.
        public static void Log(string t)
        {
            // Every failure is swallowed, so a locked or unwritable log never interrupts an
            // install step.
            try
            {
                Directory.CreateDirectory(Datos);
                // UTF-8 without a byte order mark, one timestamped line per call, appended to the
                // same file that Estado reports as "log".
                File.AppendAllText(Path.Combine(Datos, "instalacion.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + t + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Takes alternating key/value arguments after "ok"=true; a trailing key without a value is
        /// dropped and a repeated key keeps its last value, e.g. Ok("a",1,"b") yields
        /// {ok:true,a:1}.
        /// </summary>
        static Dictionary<string, object> Ok(params object[] kv) { var d = new Dictionary<string, object> { { "ok", true } }; for (var i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
        /// <summary>
        /// Logs the error before returning it, so every failed action leaves an "ERROR" line in the
        /// install log.
        /// </summary>
        static Dictionary<string, object> Mal(string e) { Log("ERROR " + e); return new Dictionary<string, object> { { "ok", false }, { "error", e } }; }

        // Punto de entrada desde la web: cada acción devuelve {ok,...} o {ok:false,error}.
        public static async Task<object> Accion(Form dueno, string ac, string accion, Dictionary<string, object> d, Action<object> progreso)
        {
            // Only the two install actions go through Paso; "asi.log" answers a bare true, and
            // "asi.rechazo" treats a missing "desde" as 0, which turns off the log-age filter in
            // Rechazo.
            switch (accion)
            {
                case "asi.estado": return Estado(ac);
                case "asi.log": Log("web: " + (d.ContainsKey("t") ? d["t"] : "")); return true;
                case "asi.cm": return await Paso("Content Manager", async () => await InstalarCM(progreso));
                case "asi.csp": return await Paso("Custom Shaders Patch", async () => await InstalarCSP(ac, progreso));
                case "asi.rechazo": return Rechazo(Convert.ToInt64(d.ContainsKey("desde") ? d["desde"] : 0));
                default: return Mal("accion desconocida " + accion);
            }
        }

        // Un paso a la vez y deja registro de cómo acaba.
        static async Task<object> Paso(string nombre, Func<Task<object>> f)
        {
            // Check-and-set on the shared flag: a second install call made while one is awaiting
            // gets an error result instead of running in parallel.
            if (ocupado) return Mal("Ya hay una instalación en marcha");
            ocupado = true;
            // The result dictionary is serialized into the log, so the log records how each step
            // ended, not only that it started.
            try { Log("== " + nombre + ": empieza"); var r = await f(); Log("== " + nombre + ": " + Util.Json.Serialize(r)); return r; }
            catch (Exception e) { return Mal(nombre + ": " + e.Message); }
            finally { ocupado = false; }
        }

        // ===================== estado =====================

        public static string RutaCM()
        {
            // Prefers the path registered as the acmanager protocol handler; the regex takes the
            // leading quoted part of the command, e.g. "\"C:\CM\Content Manager.exe\" \"%1\""
            // gives C:\CM\Content Manager.exe, and is used only if that file exists.
            if (!SinRegistro)
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\acmanager\shell\open\command"))
                    {
                        var c = k == null ? null : k.GetValue("") as string;
                        var m = c == null ? null : Regex.Match(c, "^\"([^\"]+)\"");
                        if (m != null && m.Success && File.Exists(m.Groups[1].Value)) return m.Groups[1].Value;
                    }
                }
                catch { }
            // Fallback when there is no registry entry, the command is unquoted, or the registered
            // file is missing.
            var exe = Path.Combine(CmDir, "Content Manager.exe");
            return File.Exists(exe) ? exe : null;
        }

        static Dictionary<string, object> Estado(string ac)
        {
            // The game's config counts as present only if both the cfg folder and its video.ini
            // exist.
            var cfg = Path.Combine(Docs, @"Assetto Corsa\cfg");
            var cmRuta = RutaCM();
            bool cmProtocolo = false;
            // Records only that the key exists, not that its command points at a real file; with
            // SinRegistro it stays false.
            if (!SinRegistro) using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\acmanager\shell\open\command")) cmProtocolo = k != null;
            // "escribible" short-circuits to false when ac is null, so no probe file is written in
            // that case.
            return Ok(
                "ac", ac ?? "",
                "cfg", Directory.Exists(cfg) && File.Exists(Path.Combine(cfg, "video.ini")),
                "cmRuta", cmRuta ?? "",
                "cmProtocolo", cmProtocolo,
                "g29", VolanteHid.HayG29(),
                "juego", Controles.JuegoAbierto(),
                "escribible", ac != null && Escribible(ac),
                "log", Path.Combine(Datos, "instalacion.log"));
        }

        // El rechazo del servidor: AC escribe en su log "Handshake FAILED"
        // y antes el código que vino.
        static Dictionary<string, object> Rechazo(long desdeMs)
        {
            var log = Path.Combine(Docs, @"Assetto Corsa\logs\log.txt");
            try
            {
                if (!File.Exists(log)) return Ok("rechazo", false);
                // The log's last write time, in Unix milliseconds, is compared with desdeMs; a log
                // untouched since then belongs to an earlier session, and a desdeMs of 0 or less
                // skips this check.
                var tocado = new DateTimeOffset(File.GetLastWriteTimeUtc(log)).ToUnixTimeMilliseconds();
                if (desdeMs > 0 && tocado < desdeMs) return Ok("rechazo", false); // log viejo: de la partida anterior
                // compartido: AC lo tiene abierto escribiendo.
                string texto;
                // FileShare.ReadWrite lets the open succeed while the game still holds the log
                // open for writing.
                using (var f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(f)) texto = r.ReadToEnd();
                // The last failure is used, so only the most recent handshake in the file decides
                // the answer.
                var i = texto.LastIndexOf("Handshake FAILED", StringComparison.OrdinalIgnoreCase);
                // With no failure found, "conectado" is true if either success marker appears
                // anywhere in the log.
                if (i < 0) return Ok("rechazo", false, "conectado", texto.Contains("RECV: 62") || texto.IndexOf("HANDSHAKE OK", StringComparison.OrdinalIgnoreCase) >= 0);
                // Only text before the failure is searched, and the last RECV code there is taken:
                // "RECV: 61 … Handshake FAILED" gives 61, which maps to "rechazado"; no RECV line
                // gives 0 and "otro".
                var recv = Regex.Matches(texto.Substring(0, i), @"RECV:\s*(\d+)");
                var cod = recv.Count > 0 ? int.Parse(recv[recv.Count - 1].Groups[1].Value) : 0;
                var motivo = cod == 69 ? "sin_plaza" : (cod == 59 || cod == 60 || cod == 61) ? "rechazado" : "otro";
                Log("handshake fallido, codigo " + cod + " (" + motivo + ")");
                return Ok("rechazo", true, "codigo", cod, "motivo", motivo);
            }
            catch (Exception e) { return Ok("rechazo", false, "error", e.Message); }
        }

        /// <summary>
        /// Tests writability by writing and then deleting a probe file; any exception from either
        /// step returns false.
        /// </summary>
        static bool Escribible(string dir)
        {
            try
            {
                var p = Path.Combine(dir, ".misania_prueba");
                File.WriteAllText(p, "ok");
                File.Delete(p);
                return true;
            }
            catch { return false; }
        }

        // ===================== descarga robusta =====================

        // Reanuda donde se quedó y reintenta. Devuelve null si fue bien, o el error.
        static async Task<string> Bajar(string url, string destino, Action<object> progreso, string fase)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            // The partial file keeps its name between attempts and between calls, so a later
            // Reintentar resumes from its current length.
            var part = destino + ".part";
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromMinutes(30);
                http.DefaultRequestHeaders.UserAgent.ParseAdd("MISANIA-RUSH/" + Arranque.VERSION);
                // Up to three attempts, each starting from whatever the ".part" file already
                // holds.
                for (var intento = 1; intento <= 3; intento++)
                {
                    // Reanuda donde se quedó aunque sea un intento nuevo.
                    try
                    {
                        var haber = File.Exists(part) ? new FileInfo(part).Length : 0L;
                        using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            if (haber > 0) req.Headers.Range = new RangeHeaderValue(haber, null);
                            using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
                            {
                                // A server that ignores Range answers 200 with the full body, so
                                // haber is reset and the part file is recreated instead of
                                // appended to.
                                if (haber > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent) haber = 0; // el servidor no admite Range
                                resp.EnsureSuccessStatusCode();
                                // Reported total is the remaining length plus what is already on
                                // disk: 40 MB held and a Content-Length of 60 MB gives 100 MB;
                                // with no Content-Length it equals haber.
                                var total = (resp.Content.Headers.ContentLength ?? 0) + haber;
                                long hecho = haber;
                                Log("bajando " + url + (haber > 0 ? " (reanudando en " + haber + ")" : "") + " total " + total);
                                // Append when resuming, Create otherwise, which truncates any
                                // stale part data.
                                using (var en = await resp.Content.ReadAsStreamAsync())
                                using (var sal = new FileStream(part, haber > 0 ? FileMode.Append : FileMode.Create))
                                {
                                    var buf = new byte[81920];
                                    int n; DateTime ult = DateTime.MinValue;
                                    while ((n = await en.ReadAsync(buf, 0, buf.Length)) > 0)
                                    {
                                        sal.Write(buf, 0, n);
                                        hecho += n;
                                        // Progress is throttled to about one report per 150 ms;
                                        // ult starts at MinValue, so the first chunk always
                                        // reports.
                                        if ((DateTime.Now - ult).TotalMilliseconds > 150)
                                        {
                                            ult = DateTime.Now;
                                            progreso(new Dictionary<string, object> { { "fase", fase }, { "hecho", hecho }, { "total", total } });
                                        }
                                    }
                                }
                            }
                        }
                        // The part file is renamed only after the stream has been fully read,
                        // replacing any earlier finished file.
                        if (File.Exists(destino)) File.Delete(destino);
                        File.Move(part, destino);
                        return null;
                    }
                    catch (Exception e)
                    {
                        Log("descarga interrumpida (" + intento + "/3): " + e.Message);
                        // After the third failure the message is returned and the ".part" file is
                        // kept so the next call can resume.
                        if (intento == 3) return "no se pudo descargar: " + e.Message + " (pulsa Reintentar: sigue donde se quedó)";
                    }
                    // The two-second pause runs only after a failed attempt, because success
                    // returns inside the try.
                    await Task.Delay(2000);
                }
                return "no se pudo descargar";
            }
        }

        // ===================== instalar: Content Manager =====================

        static async Task<object> InstalarCM(Action<object> progreso)
        {
            // Primero lo que ya hay: no se reinstala, se registra.
            var existente = RutaCM();
            // An existing install is not downloaded again; Registrar leaves any existing protocol
            // key unchanged.
            if (existente != null) { Registrar(existente); return Ok("ruta", existente, "msg", "Content Manager ya estaba instalado"); }

            var zip = Path.Combine(Datos, @"descargas\ContentManager.zip");
            var err = await Bajar(URL_CM, zip, progreso, "Bajando Content Manager");
            if (err != null) return Mal(err);

            progreso(new Dictionary<string, object> { { "fase", "Descomprimiendo…" } });
            string exe = null;
            using (var z = ZipFile.OpenRead(zip))
            {
                // The first entry named "Content Manager.exe", in any folder, decides which folder
                // of the zip is treated as the install root.
                var raiz = z.Entries.FirstOrDefault(x => x.Name.Equals("Content Manager.exe", StringComparison.OrdinalIgnoreCase));
                if (raiz == null) { File.Delete(zip); return Mal("El zip de Content Manager no trae «Content Manager.exe» (vuelve a intentarlo)"); }
                Directory.CreateDirectory(CmDir);
                // The trailing separator stops the prefix check from accepting a sibling folder
                // whose name merely starts with CmDir's name.
                var dir = Path.GetFullPath(CmDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Entry prefix of the executable: for "cm/Content Manager.exe" it is "cm/", so
                // "cm/x.dll" lands at CmDir\x.dll; entries outside that prefix and folder entries
                // (empty Name) are skipped.
                var carpeta = raiz.FullName.Substring(0, raiz.FullName.Length - raiz.Name.Length);
                foreach (var e in z.Entries)
                {
                    if (!e.FullName.StartsWith(carpeta) || e.Name == "") continue;
                    var destino = Path.GetFullPath(Path.Combine(CmDir, e.FullName.Substring(carpeta.Length)));
                    // Resolved paths outside CmDir, e.g. through "..", are not extracted.
                    if (!destino.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue; // nada fuera de su carpeta
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    e.ExtractToFile(destino, true);
                }
                exe = Path.Combine(CmDir, "Content Manager.exe");
            }
            // The signer name is only logged and returned; it does not stop registration.
            var firma = Firma(exe);
            Log("Content Manager en " + exe + " firma: " + firma);
            Registrar(exe);
            try { File.Delete(zip); } catch { }
            return Ok("ruta", exe, "firma", firma, "msg", "Content Manager instalado. La primera vez que lo abras te pedirá la carpeta de Assetto Corsa.");
        }

        static void Registrar(string exe)
        {
            try
            {
                if (SinRegistro) { Log("(prueba) se registraria acmanager:// -> " + exe); return; }
                // Solo si no hay nada: si CM ya estaba, ya escribió el suyo y pisarlo sería tocar lo que no es nuestro.
                if (Registry.CurrentUser.OpenSubKey(@"Software\Classes\acmanager\shell\open\command") != null) return;
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\acmanager"))
                {
                    k.SetValue("", "URL:Content Manager");
                    k.SetValue("URL Protocol", "");
                    using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", "\"" + exe + "\" \"%1\"");
                }
                Log("protocolo acmanager:// registrado -> " + exe);
            }
            catch (Exception e) { Log("no se pudo registrar acmanager://: " + e.Message); }
        }

        /// <summary>
        /// Returns the simple name of the certificate that signed the file; an unsigned file or any
        /// read error gives "sin firma".
        /// </summary>
        static string Firma(string f)
        {
            try { using (var c = new X509Certificate2(X509Certificate.CreateFromSignedFile(f))) return c.GetNameInfo(X509NameType.SimpleName, false); }
            catch { return "sin firma"; }
        }

        // ===================== instalar: Custom Shaders Patch =====================

        public static int BuildCSP(string ac)
        {
            try
            {
                // A missing manifest or no SHADERS_PATCH_BUILD line returns 0, which InstalarCSP
                // treats as below CSP_MIN.
                var m = Path.Combine(ac, @"extension\config\data_manifest.ini");
                var x = File.Exists(m) ? Regex.Match(File.ReadAllText(m), @"SHADERS_PATCH_BUILD=(\d+)") : Match.Empty;
                return x.Success ? int.Parse(x.Groups[1].Value) : 0;
            }
            catch { return 0; }
        }

        static async Task<object> InstalarCSP(string ac, Action<object> progreso)
        {
            if (ac == null) return Mal("No encuentro Assetto Corsa");
            // Checked before anything is downloaded, and checked again before files are moved.
            if (Controles.JuegoAbierto()) return Mal("Cierra Assetto Corsa: con el juego abierto no se toca nada");
            var build = BuildCSP(ac);
            if (build >= CSP_MIN) return Ok("build", build, "msg", "Custom Shaders Patch ya está al día");

            // Última versión: la lista vive en el HTML de acstuff.club/patch,
            // el enlace marcado "recommended" o, si no, el primero.
            string lista;
            using (var http = new HttpClient())
            {
                // The page request gets 20 seconds; its exceptions reach Paso and come back as an
                // error result.
                http.Timeout = TimeSpan.FromSeconds(20);
                lista = await http.GetStringAsync(URL_CSP_WEB);
            }
            // The link labelled "recommended" is preferred: href="?get=0.2.5" followed by "v0.2.5
            // (recommended" yields "0.2.5".
            var m = Regex.Match(lista, "href=\"\\?get=([0-9.]+)\"[^>]*>\\s*v[0-9.]+\\s*\\(recommended", RegexOptions.IgnoreCase);
            if (!m.Success) m = Regex.Match(lista, "href=\"\\?get=([0-9.]+)\"");
            if (!m.Success) return Mal("No encuentro la descarga en acstuff.club/patch: instálalo desde Content Manager → Settings → Custom Shaders Patch");
            var version = m.Groups[1].Value;

            // Sin permiso de escritura en la carpeta del juego no hay nada
            // que instalar: se pide permiso de administrador, acotado a esto.
            if (!Escribible(ac))
            {
                // Relaunches this executable elevated with "--permisos" and the game folder, waits
                // for it, then probes again; a refused UAC prompt throws, is ignored, and the
                // second probe fails.
                Log("la carpeta del juego no deja escribir: se pide permiso de administrador una vez");
                MessageBox.Show("Windows va a pedir permiso de administrador UNA sola vez para poder instalar en la carpeta de Assetto Corsa.", "MISANIA RUSH");
                try
                {
                    // The runas verb only takes effect through the shell, hence UseShellExecute.
                    var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--permisos \"" + ac + "\"") { Verb = "runas", UseShellExecute = true });
                    p.WaitForExit();
                }
                catch { }
                if (!Escribible(ac)) return Mal("Sin permiso para escribir en la carpeta del juego");
            }

            // The version is part of the file name, so a ".part" file from another version is
            // never resumed into this one.
            var zip = Path.Combine(Datos, "descargas\\csp-" + version + ".zip");
            var err = await Bajar("https://acstuff.club/patch/?get=" + version, zip, progreso, "Bajando Custom Shaders Patch " + version);
            if (err != null) return Mal(err);

            // Se comprueba que el zip es el de CSP y se lee su build.
            int buildZip;
            // The zip is checked for the manifest and a root dwrite.dll before anything in the
            // game folder is touched; a bad zip is deleted so the next try downloads it again.
            using (var z = ZipFile.OpenRead(zip))
            {
                var mani = z.GetEntry("extension/config/data_manifest.ini");
                if (mani == null || z.GetEntry("dwrite.dll") == null) { File.Delete(zip); return Mal("El zip de CSP no es el esperado: reintenta"); }
                using (var r = new StreamReader(mani.Open()))
                {
                    var b = Regex.Match(r.ReadToEnd(), @"SHADERS_PATCH_BUILD=(\d+)");
                    // buildZip is only written to the log; the returned build is read back from
                    // disk.
                    buildZip = b.Success ? int.Parse(b.Groups[1].Value) : 0;
                }
            }

            // Checked again because the download may have taken long enough for the game to be
            // started.
            if (Controles.JuegoAbierto()) return Mal("Se ha abierto Assetto Corsa: ciérralo y reintenta");
            progreso(new Dictionary<string, object> { { "fase", "Instalando CSP " + version + "…" } });
            var sello = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var extDir = Path.Combine(ac, "extension");
            var dll = Path.Combine(ac, "dwrite.dll");
            string copiaExt = null, copiaDll = null;
            // The current extension folder and dwrite.dll are renamed with a timestamp rather than
            // copied, so extraction writes into a clean place and the backups stay after success.
            if (Directory.Exists(extDir)) { copiaExt = extDir + ".bak-rush-" + sello; Directory.Move(extDir, copiaExt); }
            if (File.Exists(dll)) { copiaDll = dll + ".bak-rush-" + sello; File.Move(dll, copiaDll); }
            try { Util.Extraer(zip, ac); }
            catch (Exception e)
            {
                // Se deja como estaba: una instalación a medias de CSP no arranca AC.
                Log("fallo al descomprimir CSP, se vuelve a lo de antes: " + e.Message);
                try
                {
                    // Rollback removes whatever was partly extracted before moving the backups
                    // back, since the renames need the original names to be free.
                    if (Directory.Exists(extDir)) Directory.Delete(extDir, true);
                    if (copiaExt != null) Directory.Move(copiaExt, extDir);
                    if (File.Exists(dll)) File.Delete(dll);
                    if (copiaDll != null) File.Move(copiaDll, dll);
                }
                catch (Exception e2) { Log("no se pudo dejar como estaba (copias: " + (copiaExt ?? "-") + ", " + (copiaDll ?? "-") + "): " + e2.Message); }
                return Mal("No se pudo instalar CSP: " + e.Message);
            }
            try { File.Delete(zip); } catch { }
            Log("CSP " + version + " (build " + buildZip + ") instalado; copia anterior: " + (copiaExt ?? "no habia"));

            // The build is read again from the installed manifest, so the answer reflects what is
            // now on disk.
            return Ok("build", BuildCSP(ac), "version", version, "copia", copiaExt ?? "", "msg", "Custom Shaders Patch " + version + " instalado");
        }
    }
}
