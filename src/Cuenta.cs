/*
 * Links this installation to a player account on a remote web service and keeps that link alive.
 * Iniciar takes the host window, a state callback and an event sink. It loads the DPAPI-encrypted
 * token from the data folder and starts three timers: a sync every quarter hour, a one-off sync
 * six seconds after start, and a watcher for download requests left on disk. Accion is the entry
 * point for bridge commands; linking asks the server for a code and polls until it is confirmed,
 * then saves the token and syncs the installed inventory together with any queued favourites.
 * Launch links are parsed into small JSON request files, which later reads consume and discard
 * once they are over five minutes old.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MeldeRia {
    /// <summary>Cliente que enlaza el kit instalado con la cuenta de MISANIA RUSH (Steam).
    /// El token se guarda cifrado con DPAPI en la carpeta de datos. La UI lo consulta y
    /// actúa por el puente local (cta.estado / cta.codigo / cta.desvincular / cta.sincronizar...).</summary>
    internal static class Cuenta {
        public const string WEB = "https://cuenta-club.example";
        private const string API = "https://cuenta-club.example/cuenta-api/";
        /// <summary>
        /// Identifier filter for inventory keys, car ids from launch links and download ids: 1 to
        /// 100 letters, digits, dots, underscores or hyphens. For example, "car_01.v2" passes,
        /// while an id containing a slash or a space is dropped.
        /// </summary>
        private static readonly Regex RE_ID =
            new Regex("^[A-Za-z0-9._\\-]{1,100}$");
        // Entropía fija del DPAPI: es un ancla para reconocer el fichero con el MISMO usuario.
        // No es un secreto; la protección del fichero es la del usuario actual.
        private static readonly byte[] ENTROPIA = System.Text.Encoding.UTF8.GetBytes("MISANIA RUSH cuenta v1");

        /// <summary>Raíz de datos efectiva: si se fija, sustituye a la carpeta de datos normal.</summary>
        public static string DatosOverride;
        /// <summary>
        /// Every path below is recomputed from this on each access, so setting DatosOverride later
        /// redirects cuenta.dat and the request files at once.
        /// </summary>
        private static string Datos { get { return DatosOverride ?? Util.Datos; } }
        private static string Fichero { get { return Path.Combine(Datos, "cuenta.dat"); } }
        private static string FichPeticion { get { return Path.Combine(Datos, "peticion.json"); } }

        private static HttpClient http;
        /// <summary>
        /// Created on first use and reused for every account call. The 20-second timeout applies to
        /// all of those calls, and the TLS 1.2 flag is added to the process-wide setting before the
        /// first client exists.
        /// </summary>
        private static HttpClient Http {
            get {
                if (http == null) {
                    // OR-ing keeps whatever protocols were already enabled. A failure here is
                    // ignored, so the client is still created.
                    try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch {}
                    http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("MISANIA-RUSH/" + Arranque.VERSION);
                }
                return http;
            }
        }

        private static Form ventana;
        /// <summary>
        /// Supplied by the host. Sincronizar calls it for the current inventory snapshot, and while
        /// it is null no sync runs.
        /// </summary>
        private static Func<Dictionary<string, object>> estadoFn;
        /// <summary>
        /// Sink for events pushed to the UI; Evento does nothing while it is null.
        /// </summary>
        private static Action<object> enviar;
        private static System.Windows.Forms.Timer reloj, vigilaPeticion;
        /// <summary>
        /// Holds token, steamid, nombre and avatar; every call that sends a token reads it from
        /// here.
        /// </summary>
        private static Dictionary<string, object> datos;            // null si no hay cuenta
        /// <summary>
        /// Esperar compares this with its own id to know whether it is still the current poll, so
        /// setting it to null or to a newer id stops an older loop.
        /// </summary>
        private static string sondeo;                               // id del sondeo en curso
        private static DateTime sondeoCaduca;
        private static DateTime ultimaSync = DateTime.MinValue;
        private static string ultimoError = null;
        private static Dictionary<string, object> ajustesLocales;   // cambiados en LR y pendientes de enviar
        private static DateTime manifiestoLeido = DateTime.MinValue;
        /// <summary>
        /// Download-list ids, reused for five minutes after manifiestoLeido.
        /// </summary>
        private static HashSet<string> idsManifiesto;
        /// <summary>
        /// Last write time already announced, so the watcher fires once per new write of the
        /// request file.
        /// </summary>
        private static DateTime peticionAvisada = DateTime.MinValue;
        /// <summary>
        /// Stops overlapping timer ticks or bridge calls from running two inventory syncs at once;
        /// the second caller just gets the current state.
        /// </summary>
        private static bool sincronizando;

        // --- arranque ---
        public static void Iniciar(Form f, Func<Dictionary<string, object>> estado, Action<object> env) {
            // A second call does nothing because the main timer already exists, so timers are
            // never duplicated.
            if (reloj != null) return;
            ventana = f; estadoFn = estado; enviar = env;
            datos = Cargar();
            // Registrar el protocolo misania://. Solo lo hace el kit instalado en la carpeta de
            // datos; un ejemplar suelto no toca el registro.
            try { RegistrarProtocolo(); } catch (Exception ex) { Arranque.Log("Cuenta protocolo: " + ex.Message); }
            // cada 15 min mientras LR esté abierto
            reloj = new System.Windows.Forms.Timer { Interval = 900000 };
            // If a tick arrives while a sync is still running, the sincronizando flag makes that
            // call return the state at once.
            reloj.Tick += async delegate { await Sincronizar(); };
            reloj.Start();
            // y otra a los 6 s del arranque
            System.Windows.Forms.Timer primera = new System.Windows.Forms.Timer { Interval = 6000 };
            // The timer stops and disposes itself on its first tick, so this startup sync runs
            // once.
            primera.Tick += async delegate { primera.Stop(); primera.Dispose(); await Sincronizar(); };
            primera.Start();
            // La petición puede llegar con LR ya abierto: miramos cada segundo y medio si ha
            // aparecido, y se la mostramos.
            vigilaPeticion = new System.Windows.Forms.Timer { Interval = 1500 };
            // Errors reading the file timestamp are swallowed so the timer keeps running.
            vigilaPeticion.Tick += delegate {
                try {
                    // Comparing with the last announced write time, not just checking that the
                    // file exists, means a rewritten file is announced again and an unchanged one
                    // is not. Only LeerPeticion deletes the file.
                    if (File.Exists(FichPeticion) && File.GetLastWriteTimeUtc(FichPeticion) != peticionAvisada) {
                        peticionAvisada = File.GetLastWriteTimeUtc(FichPeticion);
                        AvisarPeticion();
                    }
                } catch {}
            };
            vigilaPeticion.Start();
        }

        // --- acciones del puente ---
        public static async Task<object> Accion(string accion, Dictionary<string, object> d) {
            // Unknown action names return null, which the bridge can tell apart from the
            // dictionaries and booleans that known actions return.
            switch (accion) {
                case "cta.estado":    return Estado();
                case "cta.codigo":    return await PedirCodigo();
                // Clearing sondeo is enough to cancel, because Esperar checks it before and after
                // each delay and exits when it no longer matches.
                case "cta.cancelar":  sondeo = null; return true;
                case "cta.abrirWeb":  Util.Abrir(WEB + "/vincular"); return true;
                case "cta.abrirPerfil": Util.Abrir(WEB + "/perfil"); return true;
                case "cta.desvincular": return await Desvincular();
                case "cta.sincronizar": return await Sincronizar();
                case "cta.perfil": return await Perfil();
                // A missing key is sent as null, and the timestamp is Unix seconds measured from
                // the UTC epoch. Each call replaces any favourites already queued instead of
                // merging with them.
                case "cta.ajustes":
                    // Los favoritos del piloto (servidor y coche) se guardan ya y salen cuando se
                    // sincroniza; quedan encolados por si no hay red en ese momento.
                    ajustesLocales = new Dictionary<string, object> { { "servidor_fav", d.ContainsKey("servidor_fav") ? d["servidor_fav"] : null }, { "coche_fav", d.ContainsKey("coche_fav") ? d["coche_fav"] : null }, { "t", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds } };
                    // If this sync fails, ajustesLocales stays set and goes out with the next
                    // successful sync.
                    return await Sincronizar();
                case "cta.pedido":  return await LeerPeticion();
                case "cta.admin":       return await Admin(d);
                case "cta.tv":          return await Tv(d);
                default: return null;
            }
        }

        /// <summary>
        /// Snapshot the UI polls. It reads datos without reloading the file, while steamLocal and
        /// piloto re-read the registry and config on every call. esperando is true only while a
        /// code is pending and before its shortened expiry; ultimaSync is local time as HH:mm, such
        /// as 14:05, or null before the first success.
        /// </summary>
        private static Dictionary<string, object> Estado() {
            return new Dictionary<string, object> {
                { "vinculado", datos != null },
                { "steamid", datos != null ? datos["steamid"] : null },
                { "nombre", datos != null ? datos["nombre"] : null },
                { "avatar", datos != null ? datos["avatar"] : null },
                { "steamLocal", SteamIdLocal() },
                { "piloto", PilotoLocal() },
                { "esperando", sondeo != null && DateTime.Now < sondeoCaduca },
                { "ultimaSync", ultimaSync == DateTime.MinValue ? null : ultimaSync.ToString("HH:mm") },
                { "error", ultimoError },
                { "web", WEB + "/vincular" }
            };
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be decrypted for the current Windows user,
        /// fails to parse or has no token key. The reason is logged in every case except a missing
        /// file.
        /// </summary>
        private static Dictionary<string, object> Cargar() {
            try {
                if (!File.Exists(Fichero)) return null;
                byte[] claro = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(Fichero), ENTROPIA, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var d = Util.Json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(claro));
                return d != null && d.ContainsKey("token") ? d : null;
            } catch (Exception e) {
                Arranque.Log("Cuenta: no se pudo leer cuenta.dat: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Passing null deletes the file; this is how unlinking and revocation clear the token.
        /// </summary>
        private static void Guardar(Dictionary<string, object> d) {
            Directory.CreateDirectory(Datos);
            if (d == null) {
                try { File.Delete(Fichero); } catch {}
                return;
            }
            byte[] cifrado = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Util.Json.Serialize(d)), ENTROPIA, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // The data is written to a .tmp file and then moved into place, so an interrupted
            // write leaves either the previous cuenta.dat or no file, never a truncated one.
            string tmp = Fichero + ".tmp";
            File.WriteAllBytes(tmp, cifrado);
            if (File.Exists(Fichero)) File.Delete(Fichero);
            File.Move(tmp, Fichero);
        }

        /// <summary>SteamID de la cuenta de Steam de este PC (la más reciente de loginusers.vdf).</summary>
        public static string SteamIdLocal() {
            // Reads the client install path from the registry, then scans each account block in
            // loginusers.vdf. The first block flagged MostRecent wins; failing that,
            // Juegos.SteamIdActivo is tried, and then the first account listed. Any exception
            // gives null.
            try {
                RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam");
                string steam = k == null ? null : k.GetValue("SteamPath") as string;
                if (string.IsNullOrEmpty(steam)) return null;
                // The registry value may use forward slashes, so they become backslashes before
                // the path is joined.
                string vdf = Path.Combine(steam.Replace('/', '\\'), "config\\loginusers.vdf");
                if (!File.Exists(vdf)) return null;
                string primero = null;
                // Group 1 is the 17-digit account id and group 2 the body of its block; [^{}]*
                // keeps each match inside one flat block.
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"(7656119\\d{10})\"\\s*\\{([^{}]*)\\}")) {
                    if (primero == null) primero = m.Groups[1].Value;
                    if (Regex.IsMatch(m.Groups[2].Value, "\"MostRecent\"\\s*\"1\"", RegexOptions.IgnoreCase)) return m.Groups[1].Value;
                }
                return Juegos.SteamIdActivo() ?? primero;
            } catch { return null; }
        }

        /// <summary>Nombre del piloto configurado en race.ini (2 a 40 caracteres) o null.</summary>
        public static string PilotoLocal() {
            // Uses Principal.CfgDir when it is set, otherwise a folder under Documents. After
            // trimming, a name shorter than 2 or longer than 40 characters, such as a single
            // letter, counts as no name.
            try {
                string cfg = Principal.CfgDir ?? Util.Documentos("Assetto Corsa\\cfg");
                string nombre = Util.LeerIni(Path.Combine(cfg, "race.ini"), "CAR_0", "DRIVER_NAME");
                nombre = (nombre ?? "").Trim();
                return nombre.Length >= 2 && nombre.Length <= 40 ? nombre : null;
            } catch { return null; }
        }

        /// <summary>Vista TV: consultas y peticiones de cámara al servidor.</summary>
        private static async Task<object> Tv(Dictionary<string, object> d) {
            // Falls back to the saved file when nothing is held in memory, so this works even
            // before a link event in this session.
            if (datos == null) datos = Cargar();
            // g turns a missing key into null and any present value into its string form.
            Func<string, object> g = k => d.ContainsKey(k) ? Convert.ToString(d[k]) : null;
            string accion = Convert.ToString(d.ContainsKey("accion") ? d["accion"] : "");
            if (datos == null) return new Dictionary<string, object> { { "sesion", false } };
            try {
                Dictionary<string, object> r;
                if (accion == "yo") r = await Llamar(HttpMethod.Get, "tv/yo", null, true);
                else if (accion == "pedir") r = await Llamar(HttpMethod.Post, "tv/pedir",
                    new Dictionary<string, object> { { "cam", g("cam") }, { "piloto", g("piloto") }, { "larga", d.ContainsKey("larga") && Convert.ToBoolean(d["larga"]) } }, true);
                else if (accion == "enviar") r = await Llamar(HttpMethod.Post, "tv/enviar",
                    new Dictionary<string, object> { { "cam", g("cam") }, { "piloto", g("piloto") } }, true);
                else return new Dictionary<string, object> { { "error", "acción desconocida" } };
                // The internal _status marker is removed so the view gets only the server's
                // fields; non-200 replies are passed through unchanged.
                r.Remove("_status");
                return r;
            } catch (Exception e) {
                // Llamar no lanza por estados HTTP; aquí solo llega un error de red.
                return new Dictionary<string, object> { { "error", "sin conexión con el servidor: " + e.Message } };
            }
        }

        /// <summary>SteamID de la cuenta enlazada en este kit, o null.</summary>
        public static string SteamIdVinculado() {
            // Loads the saved token lazily; an account without a steamid key reads as unlinked
            // here.
            if (datos == null) datos = Cargar();
            if (datos == null || !datos.ContainsKey("steamid")) return null;
            return Convert.ToString(datos["steamid"]);
        }

        // --- consola de servidores ---
        private static readonly Regex RE_ADMIN =
            new Regex("^(servicios|acciones|servicio|aplicar|config|config\\?servidor=[a-z0-9_]{1,20}|log\\?servidor=[a-z0-9_]{1,20}|carga|carga\\?servidor=[a-z0-9_]{1,20}|usuarios)$");
        private static HttpClient httpAdmin;
        private static HttpClient HttpAdmin {
            get {
                // Separate client with a three-minute timeout for the admin console. Reading Http
                // first guarantees the TLS 1.2 flag is set before this client is created.
                if (httpAdmin == null) { var _ = Http; httpAdmin = new HttpClient { Timeout = TimeSpan.FromMinutes(3) }; httpAdmin.DefaultRequestHeaders.UserAgent.ParseAdd("MISANIA-RUSH/" + Arranque.VERSION); }
                return httpAdmin;
            }
        }

        /// <summary>Consola de servidores: llama a /api/admin/{ruta} con el token del piloto.
        /// Solo se admiten las rutas de la lista blanca.</summary>
        public static async Task<object> Admin(Dictionary<string, object> d) {
            // When no account is linked, a 401-shaped reply is built locally and no request is
            // sent.
            if (datos == null) datos = Cargar();
            if (datos == null) return new Dictionary<string, object> { { "_status", 401 }, { "error", "Enlaza tu cuenta de Steam" } };
            string ruta = Convert.ToString(d.ContainsKey("ruta") ? d["ruta"] : "");
            // The whitelist is anchored and allows only fixed route names or one servidor
            // parameter of 1 to 20 lowercase letters, digits or underscores. For example,
            // log?servidor=main_1 passes and log?servidor=Main gets a local 400.
            if (!RE_ADMIN.IsMatch(ruta)) return new Dictionary<string, object> { { "_status", 400 }, { "error", "ruta no permitida" } };
            // A non-null cuerpo makes the call a POST with that object as JSON; otherwise the call
            // is a GET.
            bool conCuerpo = d.ContainsKey("cuerpo") && d["cuerpo"] != null;
            try {
                using (var req = new HttpRequestMessage(conCuerpo ? HttpMethod.Post : HttpMethod.Get, WEB + "/api/admin/" + ruta)) {
                    if (conCuerpo) req.Content = new StringContent(Util.Json.Serialize(d["cuerpo"]), System.Text.Encoding.UTF8, "application/json");
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Convert.ToString(datos["token"]));
                    req.Headers.Add("X-Requested-With", "LR");
                    // aplicar y carga tardan más: les damos margen.
                    int seg = (ruta == "aplicar" || ruta == "carga") ? 170 : 70;
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(seg)))
                    using (var resp = await HttpAdmin.SendAsync(req, cts.Token)) {
                        string txt = await resp.Content.ReadAsStringAsync();
                        Dictionary<string, object> r = null;
                        // A non-JSON body becomes an error dictionary, and the real HTTP status is
                        // then attached as _status. A _status of 0 below marks a network failure
                        // or a timeout.
                        try { r = Util.Json.Deserialize<Dictionary<string, object>>(txt); } catch {}
                        if (r == null) r = new Dictionary<string, object> { { "error", "respuesta no valida" } };
                        r["_status"] = (int)resp.StatusCode;
                        return r;
                    }
                }
            } catch (Exception e) {
                return new Dictionary<string, object> { { "_status", 0 }, { "error", "sin conexión: " + e.Message } };
            }
        }

        // --- API de cuenta del piloto ---

        /// <summary>Llamada JSON a la API (dispositivo o lectura pública). Los errores HTTP
        /// se devuelven igual, con "_status": solo se lanza por fallo de red.</summary>
        public static async Task<Dictionary<string, object>> LlamarDispositivo(HttpMethod m, string ruta, object cuerpo) {
            // Requires a linked account; without one, it answers with a local 401 instead of
            // calling the server.
            if (datos == null) datos = Cargar();
            if (datos == null) return new Dictionary<string, object> { { "_status", 401 }, { "error", "Enlaza primero tu cuenta de Steam (Ajustes → Cuenta de Steam)" } };
            return await Llamar(m, ruta, cuerpo, true);
        }
        /// <summary>
        /// Sends no Authorization header, so it can be used before linking.
        /// </summary>
        public static async Task<Dictionary<string, object>> LlamarPublico(HttpMethod m, string ruta, object cuerpo) {
            return await Llamar(m, ruta, cuerpo, false);
        }
        /// <summary>¿Hay cuenta enlazada en este kit?</summary>
        public static bool Enlazada() {
            if (datos == null) datos = Cargar();
            return datos != null;
        }

        /// <summary>
        /// Returns a dictionary whose _status is the HTTP code; non-JSON or empty bodies become an
        /// otherwise empty dictionary. Only network errors and timeouts throw. conToken reads
        /// datos, so callers check that it is non-null first.
        /// </summary>
        private static async Task<Dictionary<string, object>> Llamar(HttpMethod m, string ruta, object cuerpo, bool conToken) {
            using (var req = new HttpRequestMessage(m, API + ruta)) {
                if (cuerpo != null) req.Content = new StringContent(Util.Json.Serialize(cuerpo), System.Text.Encoding.UTF8, "application/json");
                if (conToken) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Convert.ToString(datos["token"]));
                using (var resp = await Http.SendAsync(req)) {
                    string txt = await resp.Content.ReadAsStringAsync();
                    Dictionary<string, object> r = null;
                    try { r = Util.Json.Deserialize<Dictionary<string, object>>(txt); } catch {}
                    if (r == null) r = new Dictionary<string, object>();
                    r["_status"] = (int)resp.StatusCode;
                    return r;
                }
            }
        }

        // --- enlazado por código: se pide un código al servidor y se espera a que el piloto
        //     lo confirme en la web ---
        private static async Task<object> PedirCodigo() {
            try {
                // The locally detected account id is sent as a hint, or null when none is found.
                var r = await Llamar(HttpMethod.Post, "disp/codigo", new Dictionary<string, object>{ { "steamid_propuesto", SteamIdLocal() } }, false);
                if ((int)r["_status"] != 200) return new Dictionary<string, object> { { "ok", false }, { "error", r.ContainsKey("error") ? r["error"] : "no se pudo pedir el código" } };
                sondeo = Convert.ToString(r["sondeo"]);
                // The expiry is set five seconds early so polling stops before the server drops
                // the code; for example, caduca_en 300 gives a deadline 295 s from now.
                sondeoCaduca = DateTime.Now.AddSeconds(Convert.ToInt32(r["caduca_en"]) - 5);
                // Polling runs in the background; the discarded task lets this call hand the code
                // to the UI straight away.
                _ = Esperar(sondeo);
                return new Dictionary<string, object> { { "ok", true }, { "codigo", r["codigo"] }, { "url", WEB + "/vincular" }, { "caduca_en", r["caduca_en"] } };
            } catch (Exception e) {
                return new Dictionary<string, object> { { "ok", false }, { "error", "sin conexión con el servidor: " + e.Message } };
            }
        }

        private static async Task Esperar(string miSondeo) {
            // Se pregunta cada 3 s hasta que el código se confirme, caduque o se cancele.
            while (sondeo == miSondeo && DateTime.Now < sondeoCaduca) {
                await Task.Delay(3000);
                // Checked again after the delay, because a cancel or a new code may have arrived
                // during those 3 s.
                if (sondeo != miSondeo) return;
                // Network errors are swallowed, and the loop simply tries again after the next
                // delay.
                try {
                    var r = await Llamar(HttpMethod.Post, "disp/esperar", new Dictionary<string, object>{ { "sondeo", miSondeo }, { "launcher", Arranque.VERSION }, { "nombre", "MISANIA RUSH" } }, false);
                    string estado = r.ContainsKey("estado") ? Convert.ToString(r["estado"]) : "";
                    if (estado == "esperando") continue;   // sigue esperando
                    // Any answer other than esperando ends polling. ok stores the token, announces
                    // the link and syncs; anything else is reported as expired.
                    sondeo = null;
                    if (estado == "ok") {
                        datos = new Dictionary<string, object> { { "token", r["token"] }, { "steamid", r["steamid"] }, { "nombre", r["nombre"] }, { "avatar", r["avatar"] } };
                        Guardar(datos);
                        Evento("cta.vinculado", Estado());
                        await Sincronizar();
                    } else {
                        Evento("cta.caducado", null);
                    }
                    return;
                } catch {}
            }
            // Reached on expiry. The check avoids a stale expiry event after a cancel or a newer
            // code has taken over.
            if (sondeo == miSondeo) { sondeo = null; Evento("cta.caducado", null); }
        }

        private static async Task<object> Desvincular() {
            // When a token exists, the server is told first; the local file is deleted and the
            // sync time reset even if that call fails.
            try { if (datos != null) await Llamar(HttpMethod.Post, "disp/desvincular", new Dictionary<string, object>(), true); } catch {} // si falla, borramos igual
            datos = null; Guardar(null); ultimaSync = DateTime.MinValue;
            return Estado();
        }

        /// <summary>Recoge el perfil del piloto. Si el servidor rechaza el token, la cuenta
        /// se da por desvinculada aquí.</summary>
        private static async Task<object> Perfil() {
            // Returns null when unlinked or on network errors. A 401 also revokes the local link
            // before null is returned.
            if (datos == null) return null;
            try {
                var r = await Llamar(HttpMethod.Get, "disp/perfil", null, true);
                if ((int)r["_status"] == 401) { Revocado(); return null; }
                return r;
            } catch { return null; }
        }

        /// <summary>
        /// Shared by profile and sync: clears memory and the file, then pushes the unlinked state
        /// to the UI.
        /// </summary>
        private static void Revocado() {
            datos = null; Guardar(null);
            Evento("cta.revocado", Estado());
        }

        // --- sincronización de inventario: se envía junto con los ajustes pendientes ---
        public static void TrasDescargar() { Sincronizar(); }

        /// <summary>
        /// Returns the current state on every path, so callers can render the result directly.
        /// </summary>
        public static async Task<object> Sincronizar() {
            // Skips the sync while unlinked, before Iniciar has supplied estadoFn, or while
            // another sync is running.
            if (datos == null || estadoFn == null || sincronizando) return Estado();
            sincronizando = true;
            try {
                Dictionary<string, object> estado = estadoFn();
                // A missing or non-positive manifiesto count means the download list isn't loaded,
                // so nothing is sent; the message stays until a later sync succeeds.
                if (estado == null || !estado.ContainsKey("manifiesto") || Convert.ToInt32(estado["manifiesto"]) <= 0) {
                    ultimoError = "sin lista de descargas"; return Estado();
                }
                var items = new Dictionary<string, object>();
                // Keys that fail RE_ID are dropped, and a null value is sent as an empty string;
                // for example, car_a mapped to null is sent as car_a with "".
                var inst = estado.ContainsKey("instalados") ? estado["instalados"] as System.Collections.IDictionary : null;
                if (inst != null) foreach (System.Collections.DictionaryEntry e in inst) {
                    string k = Convert.ToString(e.Key); if (RE_ID.IsMatch(k)) items[k] = Convert.ToString(e.Value ?? "");
                }
                // csp defaults to 0 and cm to false when the snapshot lacks them.
                var cuerpo = new Dictionary<string, object> {
                    { "items", items },
                    { "csp", estado.ContainsKey("csp") ? estado["csp"] : 0 },
                    { "cm", estado.ContainsKey("cm") && Convert.ToBoolean(estado["cm"]) },
                    { "launcher", Arranque.VERSION },
                    { "piloto", PilotoLocal() }
                };
                if (ajustesLocales != null) cuerpo["ajustes"] = ajustesLocales; // favoritos pendientes
                var r = await Llamar(HttpMethod.Post, "disp/inventario", cuerpo, true);
                int st = (int)r["_status"];
                if (st == 401) { Revocado(); return Estado(); }
                // Errors other than 401 keep the pending favourites for the next attempt.
                if (st != 200) { ultimoError = r.ContainsKey("error") ? Convert.ToString(r["error"]) : ("error " + st); return Estado(); }
                ultimaSync = DateTime.Now; ultimoError = null;
                // Cleared only after a 200 reply; the server's own copy of the favourites is
                // forwarded with the event.
                ajustesLocales = null; // ya enviados al servidor
                Evento("cta.sincronizado", new Dictionary<string, object> { { "estado", Estado() }, { "ajustes", r.ContainsKey("ajustes") ? r["ajustes"] : null } });
            } catch (Exception e) { ultimoError = "sin conexión: " + e.Message; }
            finally { sincronizando = false; }
            return Estado();
        }

        // --- protocolo misania:// ---
        private static void RegistrarProtocolo() {
            string exe = Application.ExecutablePath;
            // Each registry value is compared before it is written, so repeated launches change
            // nothing when the values already match.
            if (!exe.StartsWith(Path.Combine(Util.Datos, "app") + "\\", StringComparison.OrdinalIgnoreCase)) return;
            // %1 receives the full link, which GuardarPeticion picks out of the arguments on the
            // next launch.
            string orden = "\"" + exe + "\" \"%1\"";
            using (RegistryKey clase = Registry.CurrentUser.CreateSubKey("Software\\Classes\\misania")) {
                if (clase.GetValue("") as string != "URL:MISANIA RUSH") clase.SetValue("", "URL:MISANIA RUSH");
                if (clase.GetValue("URL Protocol") == null) clase.SetValue("URL Protocol", "");
                using (RegistryKey icono = clase.CreateSubKey("DefaultIcon")) {
                    if (icono.GetValue("") as string != "\"" + exe + "\",0") icono.SetValue("", "\"" + exe + "\",0");
                }
                using (RegistryKey comando = clase.CreateSubKey("shell\\open\\command")) {
                    if (comando.GetValue("") as string != orden) comando.SetValue("", orden);
                }
            }
        }

        /// <summary>Guarda la petición con la que se ha abierto el programa: jugar/abrir en
        /// peticion_jugar.json y descargar en peticion.json, con su fecha.</summary>
        public static void GuardarPeticion(string[] args) {
            // Any failure is swallowed, so a malformed link simply leaves no request file.
            try {
                // Only the first argument that starts with the scheme is considered.
                string url = args.FirstOrDefault(x => x.StartsWith("misania:", StringComparison.OrdinalIgnoreCase));
                if (url == null) return;
                // Query strings are limited to 300 characters from a restricted set. jugar or
                // abrir links go to their own file and return; anything else is tried as a
                // download link.
                Match m = Regex.Match(url, "^misania://(jugar|abrir)/?\\?([A-Za-z0-9._%=&\\-]{0,300})/?$", RegexOptions.IgnoreCase);
                if (m.Success) {
                    // The timestamp is round-trip ISO 8601 UTC, which lets the readers reject
                    // requests older than five minutes.
                    var p = new Dictionary<string, object> { { "accion", m.Groups[1].Value.ToLowerInvariant() }, { "t", DateTime.UtcNow.ToString("o") } };
                    foreach (string par in m.Groups[2].Value.Split('&')) {
                        string[] kv = par.Split('=');
                        // Pairs without exactly one '=' are skipped, and only servidor, coche and
                        // vista are kept, each after its own pattern check. For example,
                        // ?servidor=s1&coche=a%2Fb keeps servidor s1 and drops coche, because the
                        // decoded a/b fails RE_ID.
                        if (kv.Length != 2) continue;
                        string v = Uri.UnescapeDataString(kv[1]);
                        if (kv[0] == "servidor" && Regex.IsMatch(v, "^[a-z0-9_]{1,30}$")) p["servidor"] = v;
                        else if (kv[0] == "coche" && RE_ID.IsMatch(v)) p["coche"] = v;
                        else if (kv[0] == "vista" && Regex.IsMatch(v, "^[a-z]{1,20}$")) p["vista"] = v;
                    }
                    Directory.CreateDirectory(Datos);
                    File.WriteAllText(Path.Combine(Datos, "peticion_jugar.json"), Util.Json.Serialize(p));
                    return;
                }
                List<string> ids = ParsearPeticion(url);
                if (ids == null) return;
                Directory.CreateDirectory(Datos);
                File.WriteAllText(FichPeticion, Util.Json.Serialize(new Dictionary<string, object> { { "ids", ids }, { "t", DateTime.UtcNow.ToString("o") } }));
            } catch {}
        }

        /// <summary>Ids de una URL misania://descargar?ids=a,b,c (1 a 200 ids válidos) o null.</summary>
        public static List<string> ParsearPeticion(string url) {
            // Inputs over 8000 characters are rejected before the regex runs.
            if (url == null || url.Length > 8000) return null;
            Match m = Regex.Match(url, "^misania://descargar/?\\?ids=([A-Za-z0-9._%,\\-]*)/?$", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            // Decoding happens after the match, so an encoded %2C also splits ids. Blanks are
            // dropped and duplicates removed; for example, "a,,b,a" gives [a, b].
            List<string> ids = Uri.UnescapeDataString(m.Groups[1].Value).Split(',').Select(x => x.Trim()).Where(x => x != "").Distinct().ToList();
            // An empty list, more than 200 ids or any single invalid id rejects the whole link.
            if (ids.Count == 0 || ids.Count > 200 || ids.Any(x => !RE_ID.IsMatch(x))) return null;
            return ids;
        }

        /// <summary>
        /// Restores a minimised window before activating it, then tells the UI a download request
        /// is waiting; errors from the window do not block the event.
        /// </summary>
        private static void AvisarPeticion() {
            try {
                if (ventana != null) {
                    if (ventana.WindowState == FormWindowState.Minimized) ventana.WindowState = FormWindowState.Normal;
                    ventana.Activate();
                }
            } catch {}
            Evento("cta.pedido", null);
        }

        /// <summary>Petición de jugar/abrir pendiente; se consume y se descarta si tiene más de 5 minutos.</summary>
        public static object LeerPeticionJugar() {
            // The file is deleted as soon as it has been read, even when it failed to parse, so
            // each request is acted on once.
            string fich = Path.Combine(Datos, "peticion_jugar.json");
            if (!File.Exists(fich)) return null;
            Dictionary<string, object> p = null;
            try { p = Util.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(fich)); } catch {}
            try { File.Delete(fich); } catch {}
            DateTime t;
            // A missing or unparsable time, or one more than 5 minutes old, gives null.
            if (p == null || !p.ContainsKey("t") || !DateTime.TryParse(Convert.ToString(p["t"]), null, System.Globalization.DateTimeStyles.RoundtripKind, out t)
                || (DateTime.UtcNow - t.ToUniversalTime()).TotalMinutes > 5) return null;
            return p;
        }

        /// <summary>Petición de descarga dejada por misania://descargar. Se consume, se descarta si
        /// tiene más de 5 minutos y sus ids se validan contra la lista de descargas del club.</summary>
        private static async Task<object> LeerPeticion() {
            if (!File.Exists(FichPeticion)) return null;
            Dictionary<string, object> p = null;
            try { p = Util.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(FichPeticion)); } catch {}
            // Deleted before validation, so a stale or malformed request is discarded rather than
            // retried.
            try { File.Delete(FichPeticion); } catch {}
            if (p == null || !p.ContainsKey("ids")) return null;
            DateTime t;
            if (!p.ContainsKey("t") || !DateTime.TryParse(Convert.ToString(p["t"]), null, System.Globalization.DateTimeStyles.RoundtripKind, out t)
                || (DateTime.UtcNow - t.ToUniversalTime()).TotalMinutes > 5) return null;
            // Ids are checked against RE_ID again on read, and those that fail are dropped
            // silently rather than counted as rejected.
            List<string> pedidos = ((System.Collections.ArrayList)p["ids"]).Cast<object>().Select(Convert.ToString).Where(x => RE_ID.IsMatch(x)).ToList();
            var man = await IdsManifiesto();
            // Without a download list, no id is accepted.
            if (man == null) return new Dictionary<string, object> { { "ids", new string[0] }, { "error", "no se pudo leer la lista de descargas" } };
            // Only ids present in the club's download list survive; rechazados counts the others.
            // For example, asking for 3 ids with 1 unknown gives 2 ids and rechazados 1.
            List<string> validos = pedidos.Where(x => man.Contains(x)).ToList();
            return new Dictionary<string, object> {
                { "ids", validos },
                { "rechazados", pedidos.Count - validos.Count } };
        }

        private static async Task<HashSet<string>> IdsManifiesto() {
            // Serves the cached set for five minutes. On failure, the previous set is returned,
            // which is null if none was ever read.
            if (idsManifiesto != null && (DateTime.Now - manifiestoLeido).TotalMinutes < 5) return idsManifiesto;
            try {
                string txt = await Util.Http.GetStringAsync("http://203.0.113.10/descargas/manifiesto.json");
                var m = Util.Json.Deserialize<Dictionary<string, object>>(txt);
                HashSet<string> ids = new HashSet<string>();
                // Entries that are not objects or have no id are skipped.
                foreach (var it in (System.Collections.ArrayList)m["items"]) { var dd = it as Dictionary<string, object>; if (dd != null && dd.ContainsKey("id")) ids.Add(Convert.ToString(dd["id"])); }
                idsManifiesto = ids; manifiestoLeido = DateTime.Now;
                return ids;
            } catch { return idsManifiesto; }
        }

        private static void Evento(string ev, object d) {
            // Every event goes out under the same fixed id with its name and payload. Errors from
            // the sink are swallowed so a UI failure cannot break syncing or polling.
            try { if (enviar != null) enviar(new Dictionary<string, object> { { "id", "k0" }, { "evento", ev }, { "datos", d } }); } catch {}
        }
    }
}
