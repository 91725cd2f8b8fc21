/*
 * Game telemetry is shared through a background thread: it polls a named shared-memory block
 * written by a game plugin, parses the JSON it holds, and posts it with a random id and token to a
 * remote HTTP API. The last reply, last error and send count are kept under a single lock. Iniciar
 * has to run first, because it loads or creates online.json and starts the thread once; Accion
 * calls it on every request, so any UI action also starts it. Accion dispatches the "lon.*"
 * requests: status, config edits, route queries, and installing or removing the plugin DLL in each
 * supported game's Steam folder. Game folders are found through the Steam registry key and
 * libraryfolders.vdf, and a plugin counts as up to date when its SHA-256 matches the embedded
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace MeldeRia
{
    /// MISANIA ONLINE.
    /// Un hilo en segundo plano lee la memoria compartida que escribe el plugin,
    /// la manda a la nube y trae de vuelta los jugadores.
    public static class MisaniaOnline
    {
        /// <summary>
        /// When set, BytesDll returns these bytes instead of the embedded resource, so installs and
        /// the "actualizado" check both use them.
        /// </summary>
        public static Func<byte[]> DllOverride;   // tests: bytes del plugin

        /// <summary>
        /// Endpoint names such as "estado", "salir" and "ruta" are appended directly, so this base
        /// must end with a slash.
        /// </summary>
        public static string Api = "http://203.0.113.10/lon-api/";
        /// <summary>
        /// Sent unchanged as "launcher" in every status post.
        /// </summary>
        public static string VersionLauncher = "";
        /// <summary>
        /// Holds online.json; Guardar creates the folder when it is missing.
        /// </summary>
        public static string CarpetaDatos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MISANIA RUSH");
        /// <summary>
        /// Must match the mapping name the plugin creates; the "Local\\" prefix puts it in the
        /// current session's namespace.
        /// </summary>
        public static string NombreMemoria = "Local\\MisaniaOnline";

        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576 characters, the limit for both serializing and deserializing.
        /// </summary>
        private static readonly JavaScriptSerializer Json =
            new JavaScriptSerializer { MaxJsonLength = 1 << 20 };
        /// <summary>
        /// Each request gives up after 8 s, before Bucle's 10 s wait on Enviar runs out.
        /// </summary>
        private static readonly HttpClient Http =
            new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Guards cfg, the last telemetry, reply and error, the sequence tracking and the send
        /// counter, which the loop thread and callers of Accion or Estado all share.
        /// </summary>
        private static readonly object candado = new object();

        /// <summary>
        /// Stays null until Cargar runs; Cfg returns the defaults while it is null.
        /// </summary>
        private static Dictionary<string, object> cfg;
        /// <summary>
        /// Last successful server reply, exposed as "servidor" by Estado.
        /// </summary>
        private static Dictionary<string, object> ultimaRespuesta;
        /// <summary>
        /// Null while the mapping is missing, invalid or unreadable.
        /// </summary>
        private static Dictionary<string, object> ultimaTelemetria;
        private static Thread hilo;
        private static string ultimoError = "";
        /// <summary>
        /// The loop compares against this to pace sends; Accion resets it to MinValue to force a
        /// send on the next tick.
        /// </summary>
        private static DateTime ultimoEnvio = DateTime.MinValue;
        /// <summary>
        /// Time of the last 2xx reply with a JSON body; Estado reports "conectado" within 15 s of
        /// it, and Ruta resends telemetry first once it is older than 30 s.
        /// </summary>
        private static DateTime ultimoOk = DateTime.MinValue;
        /// <summary>
        /// Starts at -1, so the first even sequence read always counts as a change and sets
        /// seqCambio.
        /// </summary>
        private static int seqAnterior = -1;
        private static DateTime seqCambio = DateTime.MinValue;
        /// <summary>
        /// Counts every response received, successful or not; requests that throw are not counted.
        /// </summary>
        private static int enviados = 0;

        /// Juegos soportados: id steam, carpeta del juego, proceso, plugin.
        internal static readonly Dictionary<string, string[]> JUEGOS = new Dictionary<string, string[]>
        {
            { "ets2", new[] { "227300", "Euro Truck Simulator 2",  "eurotrucks2", "eut2" } },
            { "ats",  new[] { "270880", "American Truck Simulator", "amtrucks",   "ats"  } },
        };

        /// <summary>
        /// The lock plus the null check make this idempotent even when callers race. Cargar runs
        /// before the thread starts, so the loop posts the loaded or newly generated identity.
        /// </summary>
        public static void Iniciar()
        {
            lock (candado)
            {
                if (hilo != null) return;
                Cargar();
                // Background, so the thread does not keep the process alive at exit.
                hilo = new Thread(Bucle) { IsBackground = true, Name = "MisaniaOnline" };
                hilo.Start();
            }
        }

        // ==================== el hilo que lee y manda ====================

        private static void Bucle()
        {
            // Ticks every 500 ms. Because of that tick, the actual send spacing is 2 to 2.5 s
            // while telemetry is present and 5 to 5.5 s while it is not.
            while (true)
            {
                try
                {
                    var t = LeerTelemetria();
                    lock (candado) ultimaTelemetria = t;
                    bool activo = Convert.ToBoolean(Cfg("activo", true));
                    // Example: telemetry present and the last send 1.6 s ago gives no send; on the
                    // next tick, 2.1 s have passed and it sends.
                    double cada = t != null ? 2.0 : 5.0;   // juego cerrado: sondeo lento
                    if (activo && (DateTime.UtcNow - ultimoEnvio).TotalSeconds >= cada)
                    {
                        // Stamped before sending, so a slow or failing request still waits a full
                        // interval before the next try.
                        ultimoEnvio = DateTime.UtcNow;
                        // If the post outlives the 10 s wait, the loop moves on and the task still
                        // updates state when it finishes; Enviar catches its own exceptions.
                        Enviar(t).Wait(10000);
                    }
                }
                catch (Exception e) { lock (candado) ultimoError = e.Message; }
                Thread.Sleep(500);
            }
        }

        /// El plugin escribe con el protocolo seqlock. Leemos hasta clavar un
        /// seq par y quieto, y anotamos cuanto lleva la telemetria sin cambiar.
        public static Dictionary<string, object> LeerTelemetria()
        {
            try
            {
                // The view covers a 16-byte header plus up to 8192 payload bytes. OpenExisting
                // throws FileNotFoundException when no plugin has created the mapping, which
                // returns null below.
                using (var mmf = MemoryMappedFile.OpenExisting(NombreMemoria, MemoryMappedFileRights.Read))
                using (var v = mmf.CreateViewAccessor(0, 8192 + 16, MemoryMappedFileAccess.Read))
                {
                    // Header check: the first int must be the expected signature and the second
                    // the layout version 1, otherwise the block is ignored.
                    if (v.ReadInt32(0) != 0x4E4F4C4C || v.ReadInt32(4) != 1) return null;
                    // Up to five attempts. An odd sequence means the writer is mid-update, so it
                    // waits 2 ms; if every attempt fails, the method falls through to null.
                    for (int i = 0; i < 5; i++)
                    {
                        int seq = v.ReadInt32(8);
                        if ((seq & 1) == 1) { Thread.Sleep(2); continue; }
                        int len = v.ReadInt32(12);
                        // A length outside 1..8192 is treated as corrupt and returns null at once
                        // instead of retrying.
                        if (len <= 0 || len > 8192) return null;
                        var buf = new byte[len];
                        v.ReadArray(16, buf, 0, len);
                        // Seqlock check: if the sequence moved during the copy, the buffer may mix
                        // two writes, so it is discarded and read again.
                        if (v.ReadInt32(8) != seq) continue;   // cambio mientras leia
                        // Example: sequence 40 first seen at t=0 and still 40 at t=7 s gives
                        // sin_cambios_s 7.0, showing how long the plugin has not written.
                        lock (candado) if (seq != seqAnterior) { seqAnterior = seq; seqCambio = DateTime.UtcNow; }
                        // JSON that is not an object throws here; the catch below records it as a
                        // telemetry error.
                        var d = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buf));
                        // Overwrites any key of the same name sent by the plugin.
                        d["sin_cambios_s"] = Math.Round((DateTime.UtcNow - seqCambio).TotalSeconds, 1);
                        return d;
                    }
                }
            }
            catch (FileNotFoundException) { /* plugin no cargado */ }
            catch (Exception e) { lock (candado) ultimoError = "telemetria: " + e.Message; }
            return null;
        }

        /// <summary>
        /// With the game closed t is null, and an empty "d" is sent, so the server still receives
        /// the identity, name and room.
        /// </summary>
        private static async Task Enviar(Dictionary<string, object> t)
        {
            var payload = new Dictionary<string, object>
            {
                { "id", Cfg("id", "") },
                { "token", Cfg("token", "") },
                { "nombre", Cfg("nombre", "Camionero") },
                { "sala", Cfg("sala", "misania") },
                { "launcher", VersionLauncher },
                { "d", t ?? new Dictionary<string, object>() },
            };
            try
            {
                using (var cuerpo = new StringContent(Json.Serialize(payload), Encoding.UTF8, "application/json"))
                using (var r = await Http.PostAsync(Api + "estado", cuerpo).ConfigureAwait(false))
                {
                    // The body is read even on error statuses, so the server's own "error" text
                    // can be shown.
                    string txt = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var resp = Json.Deserialize<Dictionary<string, object>>(txt);
                    lock (candado)
                    {
                        enviados++;
                        // Example: a 403 whose body has {"error":"x"} sets the error to "x"; a 500
                        // with a JSON body lacking "error" gives "HTTP 500". A non-JSON body
                        // throws in Deserialize and lands in the catch below instead.
                        if (r.IsSuccessStatusCode && resp != null) { ultimaRespuesta = resp; ultimoOk = DateTime.UtcNow; ultimoError = ""; }
                        else ultimoError = resp != null && resp.ContainsKey("error")
                            ? Convert.ToString(resp["error"]) : "HTTP " + (int)r.StatusCode;
                    }
                }
            }
            catch (Exception e)
            {
                // Timeouts, network failures and unparsable bodies end up here; GetBaseException
                // gives the innermost message.
                lock (candado) ultimoError = "sin conexion con el servidor (" + e.GetBaseException().Message + ")";
            }
        }

        /// <summary>
        /// Asks the server to drop this id; any failure is ignored and the returned task never
        /// faults.
        /// </summary>
        public static async Task Salir()
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    { "id", Cfg("id", "") }, { "token", Cfg("token", "") },
                };
                using (var cuerpo = new StringContent(Json.Serialize(payload), Encoding.UTF8, "application/json"))
                    await Http.PostAsync(Api + "salir", cuerpo).ConfigureAwait(false);
            }
            catch { }
        }

        // ==================== ruta ====================

        private static async Task<object> Ruta(Dictionary<string, object> d)
        {
            // Only identity fields plus the five whitelisted request keys are sent; other keys in
            // d are dropped.
            var payload = new Dictionary<string, object>
            {
                { "id", Cfg("id", "") }, { "token", Cfg("token", "") },
                { "nombre", Cfg("nombre", "Camionero") },
                { "sala", Cfg("sala", "misania") },
            };
            // reenviamos origen/destino/ruta tal cual
            foreach (var k in new[] { "op", "juego", "origen", "destino", "ruta" })
                if (d != null && d.ContainsKey(k)) payload[k] = d[k];
            try
            {
                // si no estamos conectados, mandamos la telemetria para que el
                // servidor pueda situarnos
                if ((DateTime.UtcNow - ultimoOk).TotalSeconds > 30) await Enviar(LeerTelemetria()).ConfigureAwait(false);
                using (var cuerpo = new StringContent(Json.Serialize(payload), Encoding.UTF8, "application/json"))
                using (var r = await Http.PostAsync(Api + "ruta", cuerpo).ConfigureAwait(false))
                {
                    string txt = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var resp = Json.Deserialize<Dictionary<string, object>>(txt);
                    // The server's JSON goes back to the caller as is, including its own ok or
                    // error fields; an empty body yields "HTTP <code>".
                    return resp ?? Error("HTTP " + (int)r.StatusCode);
                }
            }
            catch (Exception e) { return Error("sin conexion con el servidor (" + e.GetBaseException().Message + ")"); }
        }

        // ==================== plugin + configuracion ====================

        private static string RutaCfg { get { return Path.Combine(CarpetaDatos, "online.json"); } }

        /// <summary>
        /// A missing, unreadable or invalid file leaves an empty config, after which a new identity
        /// is generated and saved.
        /// </summary>
        private static void Cargar()
        {
            try
            {
                if (File.Exists(RutaCfg))
                    cfg = Json.Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(RutaCfg, Encoding.UTF8));
            }
            catch { cfg = null; }
            if (cfg == null) cfg = new Dictionary<string, object>();

            bool cambio = false;
            // identidad aleatoria
            if (!Regex.IsMatch(Convert.ToString(Cfg("id", "")), "^[0-9a-f]{32}$"))
            { cfg["id"] = Hex(16); cambio = true; }
            // A token shorter than 24 characters is replaced with 48 hex characters.
            if (Convert.ToString(Cfg("token", "")).Length < 24)
            { cfg["token"] = Hex(24); cambio = true; }
            // el nombre por defecto sale de la cuenta de Steam; si no, del usuario de Windows
            if (string.IsNullOrWhiteSpace(Convert.ToString(Cfg("nombre", ""))))
            { cfg["nombre"] = NombreSteam() ?? Environment.UserName; cambio = true; }
            if (!cfg.ContainsKey("sala")) { cfg["sala"] = "misania"; cambio = true; }
            if (!cfg.ContainsKey("activo")) { cfg["activo"] = true; cambio = true; }
            // The file is written only when a default was filled in.
            if (cambio) Guardar();
        }

        /// <summary>
        /// Writes UTF-8 without a BOM. Errors are swallowed, so a failed save keeps the changes in
        /// memory only.
        /// </summary>
        private static void Guardar()
        {
            try
            {
                Directory.CreateDirectory(CarpetaDatos);
                File.WriteAllText(RutaCfg, Json.Serialize(cfg), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// A key stored with a null value also yields the default. Monitor locks are reentrant, so
        /// calling this inside a lock on candado does not deadlock.
        /// </summary>
        private static object Cfg(string k, object def)
        {
            lock (candado) return cfg != null && cfg.ContainsKey(k) && cfg[k] != null ? cfg[k] : def;
        }

        /// <summary>
        /// Returns twice as many lowercase hex characters as bytes, e.g. 16 bytes give 32
        /// characters.
        /// </summary>
        private static string Hex(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        /// "SteamPath" del registro no dice quien es la cuenta activa (es un dato
        /// de la instalacion). La verdad esta en config/loginusers.vdf: manda la
        /// cuenta con MostRecent=1; si nadie lo tiene, la primera del fichero.
        private static string NombreSteam()
        {
            try
            {
                string steam = SteamPath();
                if (steam == null) return null;
                string vdf = Path.Combine(steam, "config", "loginusers.vdf");
                if (!File.Exists(vdf)) return null;
                string txt = File.ReadAllText(vdf, Encoding.UTF8);
                string porDefecto = null;
                // Matches each account block keyed by a 17-digit id; [^}]* assumes the block holds
                // no nested braces.
                foreach (Match m in Regex.Matches(txt, "\"\\d{17}\"\\s*\\{([^}]*)\\}"))
                {
                    var nombre = Regex.Match(m.Groups[1].Value, "\"PersonaName\"\\s+\"([^\"]*)\"");
                    if (!nombre.Success) continue;
                    // Remembers the first account that has a name as the fallback.
                    if (porDefecto == null) porDefecto = nombre.Groups[1].Value;
                    if (Regex.IsMatch(m.Groups[1].Value, "\"MostRecent\"\\s+\"1\""))
                        return nombre.Groups[1].Value;
                }
                return porDefecto;
            }
            catch { return null; }
        }

        private static string SteamPath()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string p = k == null ? null : Convert.ToString(k.GetValue("SteamPath"));
                    // Normalizes the forward slashes stored in the registry to backslashes.
                    return string.IsNullOrEmpty(p) ? null : p.Replace('/', '\\');
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// j must be a JUEGOS key; any other value makes the indexer throw KeyNotFoundException.
        /// </summary>
        internal static string CarpetaJuego(string j)
        {
            var bibliotecas = new List<string>();
            string steam = SteamPath();
            if (steam != null)
            {
                bibliotecas.Add(steam);
                try
                {
                    string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                            bibliotecas.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                }
                catch { }
            }
            // The case-insensitive Distinct skips a folder that appears both as the Steam root and
            // in the library list.
            foreach (var b in bibliotecas.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string dir = Path.Combine(b, "steamapps", "common", JUEGOS[j][1]);
                // Both the manifest and the folder must exist. For "ets2" that means
                // appmanifest_227300.acf and common\Euro Truck Simulator 2 in the same library.
                if (File.Exists(Path.Combine(b, "steamapps", "appmanifest_" + JUEGOS[j][0] + ".acf"))
                    && Directory.Exists(dir)) return dir;
            }
            return null;
        }

        private static string RutaPlugin(string j)
        {
            string dir = CarpetaJuego(j);
            // Null when the game folder is not found; the path may not exist yet.
            return dir == null ? null
                : Path.Combine(dir, "bin", "win_x64", "plugins", "misania_online.dll");
        }

        internal static bool Abierto(string j)
        {
            // The process name is matched without ".exe"; enumeration errors report the game as
            // closed.
            try { return Process.GetProcessesByName(JUEGOS[j][2]).Length > 0; }
            catch { return false; }
        }

        private static byte[] BytesDll()
        {
            if (DllOverride != null) return DllOverride();
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lon/misania_online.dll"))
            {
                // Null when the assembly has no embedded plugin.
                if (s == null) return null;
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }

        private static string Sha(byte[] b)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        private static Dictionary<string, object> EstadoPlugin(string j)
        {
            string ruta = RutaPlugin(j);
            var r = new Dictionary<string, object>
            {
                { "instalado", false }, { "juegoInstalado", ruta != null },
                { "abierto", Abierto(j) }, { "actualizado", false },
            };
            if (ruta != null && File.Exists(ruta))
            {
                r["instalado"] = true;
                try
                {
                    var dll = BytesDll();
                    // "actualizado" is true when there is no embedded DLL to compare against; read
                    // or hash errors leave it false.
                    r["actualizado"] = dll == null || Sha(File.ReadAllBytes(ruta)) == Sha(dll);
                }
                catch { }
            }
            return r;
        }

        public static Task<object> Accion(string accion, Dictionary<string, object> d)
        {
            Iniciar();
            // The game key defaults to "" when absent, which the install branch rejects.
            string juego = d != null && d.ContainsKey("juego") ? Convert.ToString(d["juego"]) : "";
            switch (accion)
            {
                case "lon.estado":
                    return Task.FromResult<object>(Estado());

                case "lon.config":
                {
                    lock (candado)
                    {
                        if (d.ContainsKey("nombre"))
                        {
                            // Whitespace runs collapse to one space and the ends are trimmed
                            // before the length check. Example: "  a   b  " becomes "a b", 3
                            // characters, which is accepted.
                            string n = Regex.Replace(Convert.ToString(d["nombre"]) ?? "", @"\s+", " ").Trim();
                            if (n.Length < 2 || n.Length > 24)
                                return Task.FromResult<object>(Error("El nombre tiene que tener entre 2 y 24 letras."));
                            cfg["nombre"] = n;
                        }
                        if (d.ContainsKey("sala"))
                        {
                            string s = (Convert.ToString(d["sala"]) ?? "").Trim().ToLowerInvariant();
                            // A blank room reverts to "misania"; input is lowercased before
                            // validation, so "Sala-1" is stored as "sala-1".
                            if (s == "") s = "misania";
                            if (!Regex.IsMatch(s, "^[a-z0-9_-]{1,24}$"))
                                return Task.FromResult<object>(Error("Sala: solo letras, numeros, - y _ (max 24)."));
                            cfg["sala"] = s;
                        }
                        if (d.ContainsKey("activo")) cfg["activo"] = Convert.ToBoolean(d["activo"]);
                        Guardar();
                        // Forces the loop to post the new name or room on its next tick.
                        ultimoEnvio = DateTime.MinValue;   // que mande ya con los datos nuevos
                    }
                    if (!Convert.ToBoolean(Cfg("activo", true)))
                        Task.Run(() => Salir());           // que se nos quite de la lista ya
                    return Task.FromResult<object>(Estado());
                }

                case "lon.ruta":
                    // Returns Ruta's task directly, so the caller awaits the server call.
                    return Ruta(d);

                case "lon.instalar":
                case "lon.quitar":
                {
                    // Checked here because InstalarQuitar and RutaPlugin index JUEGOS and would
                    // throw on an unknown key.
                    if (!JUEGOS.ContainsKey(juego))
                        return Task.FromResult<object>(Error("juego desconocido"));
                    return Task.FromResult<object>(InstalarQuitar(juego, accion == "lon.instalar"));
                }
            }
            return Task.FromResult<object>(Error("accion desconocida"));
        }

        private static object InstalarQuitar(string j, bool instalar)
        {
            string ruta = RutaPlugin(j);
            if (ruta == null) return Error(JUEGOS[j][1] + " no esta instalado en este PC (Steam).");
            // Install and removal are refused while the game's process is running.
            if (Abierto(j)) return Error("Cierra " + JUEGOS[j][1] + " antes (el juego tiene el plugin cargado).");
            try
            {
                if (instalar)
                {
                    byte[] dll = BytesDll();
                    if (dll == null) return Error("Esta version del launcher no trae el plugin.");
                    Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                    // The new bytes go to a .tmp file first. The old file is deleted before the
                    // move, because File.Move throws when the target exists.
                    File.WriteAllBytes(ruta + ".tmp", dll);
                    if (File.Exists(ruta)) File.Delete(ruta);
                    File.Move(ruta + ".tmp", ruta);
                }
                else if (File.Exists(ruta)) File.Delete(ruta);
            }
            catch (UnauthorizedAccessException)
            {
                return Error("Sin permiso para escribir en la carpeta del juego. Abre el launcher como administrador una vez.");
            }
            catch (Exception e) { return Error(e.Message); }
            var r = Estado();
            // Returns the full refreshed state tagged with what was done.
            r["hecho"] = instalar ? "instalado" : "quitado";
            return r;
        }

        public static Dictionary<string, object> Estado()
        {
            var plugins = new Dictionary<string, object>();
            // Plugin checks touch the disk and the process list, so they run before taking the
            // lock.
            foreach (var j in JUEGOS.Keys) plugins[j] = EstadoPlugin(j);
            lock (candado)
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "nombre", Cfg("nombre", "") },
                    { "sala", Cfg("sala", "misania") },
                    { "activo", Cfg("activo", true) },
                    { "idPublico", IdPublico() },
                    { "telemetria", ultimaTelemetria },
                    { "plugins", plugins },
                    { "servidor", ultimaRespuesta },
                    { "conectado", (DateTime.UtcNow - ultimoOk).TotalSeconds < 15 },
                    { "error", ultimoError },
                    { "enviados", enviados },
                };
        }

        /// <summary>
        /// First 10 hex characters of SHA-256 over "pub" plus the id, so the stored id itself is
        /// never reported.
        /// </summary>
        private static string IdPublico()
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("pub" + Convert.ToString(Cfg("id", "")))).Select(x => x.ToString("x2")))
                    .Substring(0, 10);
        }

        /// <summary>
        /// Same ok/error shape the other actions return on failure.
        /// </summary>
        private static Dictionary<string, object> Error(string t)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", t } };
        }
    }
}
