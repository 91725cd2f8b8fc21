/*
 * Runs the launcher's game-side work: it reads and saves settings, fetches a download manifest and
 * the car lists of five servers, reports game and PC state, installs packages, edits the graphics
 * ini files and starts the game on a chosen server. Config is loaded in the constructor and saved
 * whole by GuardarConfig. manifiesto is replaced by CargarManifiesto. cochesServidores is filled
 * by Preparar and read by ArreglarLogos, QuitarMarcasDLC and Fichas-adjacent logo work, so
 * Preparar must run before them or they see an empty set. Work that cannot be done while the game
 * runs is parked in the Config keys "instalarPendiente" and "perfilPendiente", and
 * InstalarPendientes and AplicarPerfilPendiente pick it up later. Most public methods report back
 * as dictionaries built by Ok and Error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MeldeRia
{
    internal class Motor
    {
        // Build minima de Custom Shaders Patch para jugar
        private const int CSP_MINIMO = 3424;
        /// <summary>
        /// Opened in the browser, and quoted in the error text, when the installed shader patch
        /// build is missing or below CSP_MINIMO.
        /// </summary>
        private const string CSP_WEB = "https://acstuff.club/patch/";

        /// <summary>
        /// A JSON list of the user's own servers under roaming AppData. LeerMisServidores reads it
        /// and GuardarMisServidores overwrites it whole.
        /// </summary>
        private static readonly string MisServ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MISANIA RUSH\\servidores.json");

        /// <summary>
        /// A static semaphore of size one, so it is shared by every Motor. Jugar takes it with
        /// Wait(0), which makes a second concurrent launch fail at once instead of queueing behind
        /// the first.
        /// </summary>
        private static readonly SemaphoreSlim jugando = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only after a launch succeeds. JugarUnaVez refuses a new launch within 25 seconds of
        /// it. MinValue lets the first launch pass.
        /// </summary>
        private static DateTime ultimoLanzamiento = DateTime.MinValue;

        // Features que se mandan si el servidor no publica las suyas
        private const string FEATURES_DEFECTO =
            "SPECTATING_AWARE,LOWER_CLIENTS_SENDING_RATE,EMOJI,SLOT_INDEX,CLIENT_MESSAGES,CLIENT_UDP_MESSAGES,CUSTOM_UPDATE,STEAM_TICKET,WEATHERFX_V1";

        // ======================================================================
        // Estado publico
        // ======================================================================
        public string Ac = Util.BuscarAC();
        /// <summary>
        /// Settings loaded from cfgPath. It also holds the pending-work keys. Estado hands this
        /// same dictionary object out under "config".
        /// </summary>
        public Dictionary<string, object> Config = new Dictionary<string, object>();
        /// <summary>
        /// Holds the normalized manifest entries. It is empty until a CargarManifiesto call
        /// succeeds, and a failed reload keeps the previous list.
        /// </summary>
        private List<Dictionary<string, object>> manifiesto = new List<Dictionary<string, object>>();
        /// <summary>
        /// Car ids collected from the servers' details. The set collapses duplicates across servers
        /// and is only ever added to here.
        /// </summary>
        private HashSet<string> cochesServidores = new HashSet<string>();
        /// <summary>
        /// gpu and ram are probed lazily by Estado and then cached. Null or 0 means not probed yet.
        /// </summary>
        private string gpu;
        /// <summary>
        /// Filled by Preparar from Util.VersionNueva and passed through by Estado as
        /// "actualizacionLauncher".
        /// </summary>
        private string versionNueva;
        private long ram;
        private readonly string cfgPath = Path.Combine(Util.Datos, "config.json");
        /// <summary>
        /// Guard flag for InstalarPendientes, so overlapping calls return at once.
        /// </summary>
        public bool instalandoPendiente = false;

        /// <summary>
        /// Any read or parse failure leaves Config as the empty dictionary. A saved "ac" folder
        /// replaces the auto-detected one only if acs.exe exists inside it.
        /// </summary>
        public Motor()
        {
            try { if (File.Exists(cfgPath)) Config = Util.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfgPath)); }
            catch { }
            if (Config.ContainsKey("ac") && File.Exists(Path.Combine(Convert.ToString(Config["ac"]), "acs.exe")))
                Ac = Convert.ToString(Config["ac"]);
        }

        /// <summary>
        /// Returns the parsed JSON, or an empty array when the file is missing or does not parse.
        /// </summary>
        public static object LeerMisServidores()
        {
            try { if (File.Exists(MisServ)) return Util.Json.DeserializeObject(File.ReadAllText(MisServ)); }
            catch { }
            return new object[0];
        }
        /// <summary>
        /// A null list is saved as an empty JSON array. Unlike GuardarConfig, write errors are not
        /// caught here and reach the caller.
        /// </summary>
        public static object GuardarMisServidores(object lista)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MisServ));
            File.WriteAllText(MisServ, Util.Json.Serialize(lista ?? new object[0]));
            return true;
        }

        /// <summary>
        /// Returns null unless the host is 1 to 100 letters, digits, dots or hyphens and the port
        /// is between 1 and 65535. It then tries /api/details and /INFO in that order, and the
        /// first body that downloads and parses wins.
        /// </summary>
        public static async Task<object> Detalles(string ip, int http)
        {
            if (!Regex.IsMatch(ip ?? "", "^[A-Za-z0-9.\\-]{1,100}$") || http < 1 || http > 65535) return null;
            foreach (string ruta in new[] { "/api/details", "/INFO" })
            {
                try
                {
                    // Each attempt uses its own client with a 4-second timeout. Any failure,
                    // timeout included, falls through to the next path, and null comes back after
                    // both fail.
                    using (var c = new HttpClient())
                    {
                        c.Timeout = TimeSpan.FromSeconds(4);
                        string j = await c.GetStringAsync("http://" + ip + ":" + http + ruta);
                        return Util.Json.DeserializeObject(j);
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Merges the given keys into Config, overwriting existing ones, then writes the whole of
        /// Config. Callers pass an empty dictionary after Config.Remove just to persist the
        /// removal. Write errors are swallowed, so memory and disk can drift apart.
        /// </summary>
        public void GuardarConfig(Dictionary<string, object> d)
        {
            foreach (var kv in d) Config[kv.Key] = kv.Value;
            try { Directory.CreateDirectory(Util.Datos); File.WriteAllText(cfgPath, Util.Json.Serialize(Config)); }
            catch { }
        }

        // ======================================================================
        // Preparacion: version nueva del launcher, manifiesto y coches de los
        // servidores
        // ======================================================================
        public async Task Preparar()
        {
            versionNueva = await Util.VersionNueva();
            // Up to three manifest loads, 1.5 s apart, stopping as soon as the list is non-empty.
            // A server answer with no valid items also counts as a failure and is retried.
            for (int i = 0; i < 3 && manifiesto.Count == 0; i++)
            {
                await CargarManifiesto();
                if (manifiesto.Count == 0) await Task.Delay(1500);
            }
            // Each of these ports has a details document under its own /srv/<port>/ path. Its
            // "cars" array is added to cochesServidores, and a server that fails or lacks "cars"
            // is skipped.
            foreach (int p in new[] { 8081, 8082, 8083, 8084, 8085 })
            {
                try
                {
                    var d = Util.Json.Deserialize<Dictionary<string, object>>(await Util.Http.GetStringAsync("http://203.0.113.10/srv/" + p + "/api/details"));
                    foreach (object c in (ArrayList)d["cars"]) cochesServidores.Add(Convert.ToString(c));
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a fresh list and assigns it only when the whole download and parse succeed.
        /// Entries that are not objects, or that Normalizar rejects, are dropped one by one.
        /// </summary>
        private async Task CargarManifiesto()
        {
            try
            {
                var d = Util.Json.Deserialize<Dictionary<string, object>>(await Util.Http.GetStringAsync("http://203.0.113.10/descargas/manifiesto.json"));
                var list = new List<Dictionary<string, object>>();
                foreach (object o in (ArrayList)d["items"])
                {
                    var it = o as Dictionary<string, object>;
                    var n = it == null ? null : Normalizar(it);
                    if (n != null) list.Add(n);
                }
                manifiesto = list;
            }
            catch { }
        }

        // Valida un elemento del manifiesto y rellena los campos que falten
        private static Dictionary<string, object> Normalizar(Dictionary<string, object> it)
        {
            // N reads a key as trimmed text, giving "" when the key is missing or null.
            Func<string, string> N = k => (it.ContainsKey(k) && it[k] != null) ? Convert.ToString(it[k]).Trim() : "";
            string id = N("id"), url = N("url"), sha = N("sha256");
            // Rejects entries with no id or url, with a sha256 that is not 64 characters, or with
            // an id that is not a valid file name. The id later becomes the temp zip name.
            if (id == "" || url == "" || sha.Length != 64 ||
                id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            string tipo = N("tipo").ToLowerInvariant();
            // Example: "Track" or "tracks" becomes "tracks", "car" becomes "cars", and anything
            // else becomes "otro".
            tipo = (tipo == "track" || tipo == "tracks") ? "tracks" : (tipo == "car" || tipo == "cars") ? "cars" : "otro";
            string dest = N("destino").Replace('\\', '/').Trim('/');
            // Tracks and cars always go to content/tracks or content/cars, whatever "destino"
            // says. Only "otro" keeps its own destino, e.g. "\apps\python\" becomes "apps/python".
            // An empty destino makes dest "", which the next check rejects.
            if (tipo != "otro" || dest == "") dest = tipo == "otro" ? "" : "content/" + tipo;
            // The destination must stay relative to the game folder: no "..", no rooted path and
            // no drive colon.
            if (dest == "" || dest.Contains("..") || Path.IsPathRooted(dest) || dest.Contains(":")) return null;
            string carpeta = N("carpeta_zip");
            // Falls back to the id when carpeta_zip is empty or contains "..", a slash, a
            // backslash or a colon. This folder under the destination is where the version marker
            // lives.
            if (carpeta == "" || carpeta.Contains("..") || carpeta.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) carpeta = id;
            long tam = 0;
            // The size comes from the first of these keys that parses to a non-zero number, and
            // unparseable values are ignored. If none does, tam stays 0 and download progress
            // reports a total of 0.
            foreach (string t in new[] { "tam", "tamano", "tamaño", "size" })
                if (tam == 0 && it.ContainsKey(t)) { try { tam = Convert.ToInt64(it[t]); } catch { } }
            // Copying the original keeps any extra fields the manifest carries, and the normalized
            // values then overwrite theirs.
            var o = new Dictionary<string, object>(it);
            o["id"] = id; o["url"] = url; o["sha256"] = sha.ToLowerInvariant();
            o["tipo"] = tipo; o["destino"] = dest; o["carpeta_zip"] = carpeta; o["tam"] = tam;
            // Without a version, the first 12 characters of the lowercased hash are used. A
            // package whose file changes therefore gets a new version string in Estado.
            if (N("version") == "") o["version"] = sha.Substring(0, 12).ToLowerInvariant();
            if (N("nombre") == "") o["nombre"] = id;
            // Always present and lowercased, "" when absent. EnUso treats "" as belonging to every
            // known server except "misania".
            o["servidor"] = N("servidor").ToLowerInvariant();
            return o;
        }
        /// <summary>
        /// Base is the game folder plus destino with slashes turned into backslashes, and Dir adds
        /// carpeta_zip. Example: destino "content/cars" with carpeta "abc" gives
        /// &lt;Ac&gt;\content\cars\abc.
        /// </summary>
        private string Base(Dictionary<string, object> it) { return Path.Combine(Ac, Convert.ToString(it["destino"]).Replace('/', '\\')); }
        private string Dir(Dictionary<string, object> it) { return Path.Combine(Base(it), Convert.ToString(it["carpeta_zip"])); }

        // ======================================================================
        // Estado: version, AC, RAM, versiones instaladas, coches y pistas
        // ======================================================================
        public Dictionary<string, object> Estado()
        {
            // Builds a fresh snapshot on every call. Only gpu and ram are cached between calls.
            var o = new Dictionary<string, object>();
            o["version"] = Arranque.VERSION;
            o["ac"] = Ac ?? "";
            o["config"] = Config;
            // Uses the Steam id and persona name when found. The display name otherwise falls back
            // to the Windows user name, and the id to "".
            var su = SteamUsuario(); o["nombrePc"] = su.Item2 ?? Environment.UserName; o["steamid"] = su.Item1 ?? "";
            string race = Util.Documentos("Assetto Corsa\\cfg\\race.ini");
            // The pilot name is REMOTE NAME, else CAR_0 DRIVER_NAME, else "".
            o["pilotoRace"] = Util.LeerIni(race, "REMOTE", "NAME") ?? Util.LeerIni(race, "CAR_0", "DRIVER_NAME") ?? "";
            if (gpu == null) gpu = Util.Gpu();
            if (ram == 0) ram = Util.RamMb();
            o["gpu"] = gpu; o["ram"] = ram;
            o["recomendado"] = Util.RecomendadoPc(gpu, ram);
            o["perfilPendiente"] = Config.ContainsKey("perfilPendiente") ? Config["perfilPendiente"] : null;
            // ¿Existe el manejador de links acmanager:// (Content Manager)?
            using (var k = Registry.CurrentUser.OpenSubKey("Software\\Classes\\acmanager\\shell\\open\\command")) o["cm"] = k != null;
            // Both update fields are passed through as given: the launcher's own from Preparar and
            // the content one from Actualizador.
            o["actualizacionLauncher"] = versionNueva;
            o["actualizacion"] = Actualizador.Ultima;
            o["reconexionInicio"] = Actualizador.ReconexionActiva();
            // Stays 0 when there is no game folder, no data_manifest.ini or no SHADERS_PATCH_BUILD
            // line. JugarUnaVez reads 0 as "not installed".
            int csp = 0;
            var inst = new Dictionary<string, object>();
            var coches = new List<string>();
            if (Ac != null)
            {
                string dm = Path.Combine(Ac, "extension\\config\\data_manifest.ini");
                // Takes the first SHADERS_PATCH_BUILD=<digits> match in the file as the build
                // number.
                if (File.Exists(dm)) { Match m = Regex.Match(File.ReadAllText(dm), "SHADERS_PATCH_BUILD=(\\d+)"); if (m.Success) csp = int.Parse(m.Groups[1].Value); }
                string carsDir = Path.Combine(Ac, "content\\cars");
                if (Directory.Exists(carsDir))
                {
                    // Solo se ofrecen los coches con data (data.acd o data/) y ui_car.json
                    string[] dirs = Directory.GetDirectories(carsDir);
                    // Splits car folders three ways. Playable with ui_car.json goes to "coches",
                    // playable without it to "cochesIncompletos", and not playable but with
                    // dlc_ui_car.json to "cochesDlc". A folder with neither data nor a DLC marker
                    // is in none of them. The last two keys exist only when the cars folder
                    // exists.
                    coches = dirs.Where(x => CocheJugable(x) && File.Exists(Path.Combine(x, "ui", "ui_car.json")))
                                 .Select(Path.GetFileName).ToList();
                    o["cochesIncompletos"] = dirs.Where(x => CocheJugable(x) && !File.Exists(Path.Combine(x, "ui", "ui_car.json")))
                                                 .Select(Path.GetFileName).ToList();
                    // Coches de DLC oficial sin data: se listan aparte
                    o["cochesDlc"] = dirs.Where(x => !CocheJugable(x) && File.Exists(Path.Combine(x, "ui", "dlc_ui_car.json")))
                                        .Select(Path.GetFileName).ToList();
                }
                // inst maps a manifest id to the text of its .melderia_version marker, or to
                // "sin-version" when the folder exists without one. Ids whose folder is absent are
                // left out.
                foreach (var it in manifiesto)
                {
                    string d = Dir(it);
                    if (Directory.Exists(d))
                    {
                        string vf = Path.Combine(d, ".melderia_version");
                        inst[Convert.ToString(it["id"])] = File.Exists(vf) ? File.ReadAllText(vf).Trim() : "sin-version";
                    }
                }
                string trk = Path.Combine(Ac, "content\\tracks");
                // Every folder under content\tracks is listed, with no check of its contents.
                o["pistas"] = Directory.Exists(trk) ? Directory.GetDirectories(trk).Select(Path.GetFileName).ToList() : new List<string>();
                // Both flags only test whether one specific track folder and one specific car
                // folder exist.
                o["shutoko"] = Directory.Exists(Path.Combine(Ac, "content\\tracks\\shuto_revival_project_beta"));
                o["traficoNoHesi"] = Directory.Exists(Path.Combine(carsDir, "nohesi_traffic_toyota_camry"));
            }
            // The game counts as open when any process named "acs" is running.
            o["juegoAbierto"] = Process.GetProcessesByName("acs").Length > 0;
            o["csp"] = csp;
            o["instalados"] = inst;
            o["coches"] = coches;
            // Only the count of valid entries is reported, and 0 signals that the manifest did not
            // load.
            o["manifiesto"] = manifiesto.Count;
            string fsrIni = Util.Documentos("Assetto Corsa\\cfg\\extension\\graphics_adjustments.ini");
            // Principal.CfgDir, when set, overrides the Documents path, the same choice the CfgDir
            // property makes.
            if (Principal.CfgDir != null) fsrIni = Path.Combine(Principal.CfgDir, "extension\\graphics_adjustments.ini");
            // FSR is reported active only when ACTIVE is exactly "1". Quality defaults to "0.77"
            // when the key is missing.
            o["fsr"] = new Dictionary<string, object> { { "activo", Util.LeerIni(fsrIni, "FSR", "ACTIVE") == "1" },
                                                        { "calidad", Util.LeerIni(fsrIni, "FSR", "QUALITY2") ?? "0.77" } };
            return o;
        }

        /// <summary>
        /// A car is playable when it has either a data.acd file or an unpacked data folder.
        /// </summary>
        public static bool CocheJugable(string dir)
        {
            return File.Exists(Path.Combine(dir, "data.acd")) || Directory.Exists(Path.Combine(dir, "data"));
        }

        // ======================================================================
        // Fichas de coche: estado, badge, ui_car.json y skins (preview, librea
        // y nombre). Las imagenes salen por la URL http://ac.local/...
        // ======================================================================
        public Dictionary<string, object> Fichas(IEnumerable<string> ids)
        {
            // Returns an empty map when the game folder is unknown.
            var salida = new Dictionary<string, object>();
            if (Ac == null) return salida;
            Func<string, string> uri = p => "http://ac.local/" + p.Substring(Ac.Length + 1).Replace('\\', '/');
            // Distinct means a repeated id is processed once.
            foreach (string id in ids.Distinct())
            {
                // Ids that could escape the cars folder are skipped silently, as are ids with no
                // folder. Neither gets an entry in the result.
                if (string.IsNullOrEmpty(id) || id.Contains("..") || id.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) continue;
                string dir = Path.Combine(Ac, "content", "cars", id);
                if (!Directory.Exists(dir)) continue;
                var f = new Dictionary<string, object>();
                bool jug = CocheJugable(dir);
                string ui = Path.Combine(dir, "ui");
                // Same classification as Estado: playable is "instalado", else a DLC marker gives
                // "dlc", else "incompleto".
                f["estado"] = jug ? "instalado" : (File.Exists(Path.Combine(ui, "dlc_ui_car.json")) ? "dlc" : "incompleto");
                // ui\badge.png is preferred over logo.png, and a car with neither gets no "badge"
                // key.
                foreach (string bf in new[] { Path.Combine(ui, "badge.png"), Path.Combine(dir, "logo.png") })
                    if (File.Exists(bf)) { f["badge"] = uri(bf); break; }
                foreach (string uf in new[] { "ui_car.json", "dlc_ui_car.json" })
                {
                    string uj = Path.Combine(ui, uf);
                    if (!File.Exists(uj)) continue;
                    // Control characters 0x00 to 0x1F, raw newlines and tabs included, become
                    // spaces, and the text is returned as a string, not parsed. If reading
                    // ui_car.json throws, dlc_ui_car.json is tried next.
                    try { f["ui"] = Regex.Replace(File.ReadAllText(uj), "[\\x00-\\x1f]", " "); break; } catch { }
                }
                var skins = new List<object>();
                string skD = Path.Combine(dir, "skins");
                if (Directory.Exists(skD))
                    foreach (string sk in Directory.GetDirectories(skD).OrderBy(x => x))
                    {
                        // Skins are taken in path order, and each gets an entry even when it has
                        // no preview, livery or name.
                        var s = new Dictionary<string, object> { { "id", Path.GetFileName(sk) } };
                        string pv = Path.Combine(sk, "preview.jpg");
                        if (File.Exists(pv)) s["foto"] = uri(pv);
                        string lb = Path.Combine(sk, "livery.png");
                        if (File.Exists(lb)) s["librea"] = uri(lb);
                        string js = Path.Combine(sk, "ui_skin.json");
                        if (File.Exists(js))
                        {
                            try
                            {
                                // The skin name is pulled with a regex rather than a JSON parse,
                                // so a value holding an escaped quote is cut at that quote. Blank
                                // names are ignored.
                                Match nm = Regex.Match(File.ReadAllText(js), "\"skinname\"\\s*:\\s*\"([^\"]*)\"");
                                if (nm.Success && nm.Groups[1].Value.Trim() != "") s["nombre"] = nm.Groups[1].Value.Trim();
                            }
                            catch { }
                        }
                        skins.Add(s);
                        // Stops at 40 skins per car.
                        if (skins.Count >= 40) break; // tope por si un mod trae cientos de skins
                    }
                f["skins"] = skins;
                salida[id] = f;
            }
            return salida;
        }

        // ======================================================================
        // Logos de los coches de los servidores: si falta el badge
        // (ui/badge.png) se copia logo.png o el badge de un coche de la misma
        // marca; si falta logo.png se copia el badge. Solo con el juego cerrado.
        // ======================================================================
        public void ArreglarLogos()
        {
            // Does nothing while the game process runs or when the game folder is unknown.
            if (Ac == null || Process.GetProcessesByName("acs").Length > 0) return;
            string carsDir = Path.Combine(Ac, "content", "cars");
            if (!Directory.Exists(carsDir)) return;
            // Reads the lowercased "brand" from ui_car.json. It gives null when the file is
            // missing or unreadable or has no brand.
            Func<string, string> marca = dir =>
            {
                try
                {
                    Match m = Regex.Match(File.ReadAllText(Path.Combine(dir, "ui", "ui_car.json")), "\"brand\"\\s*:\\s*\"([^\"]+)\"");
                    return m.Success ? m.Groups[1].Value.Trim().ToLowerInvariant() : null;
                }
                catch { return null; }
            };
            // The brand index is built lazily, only the first time a server car has neither a
            // badge nor a logo. For each brand it keeps the first car, in directory order, that
            // has a badge.
            Dictionary<string, string> indice = null;
            foreach (string id in cochesServidores)
            {
                try
                {
                    string dir = Path.Combine(carsDir, id);
                    // Only installed, playable server cars are touched.
                    if (!Directory.Exists(dir) || !CocheJugable(dir)) continue;
                    string badge = Path.Combine(dir, "ui", "badge.png");
                    string logo = Path.Combine(dir, "logo.png");
                    if (!File.Exists(badge))
                    {
                        // File.Copy without overwrite. The badge was just checked to be absent.
                        if (File.Exists(logo)) File.Copy(logo, badge);
                        else
                        {
                            if (indice == null)
                            {
                                indice = new Dictionary<string, string>();
                                foreach (string otro in Directory.GetDirectories(carsDir))
                                {
                                    var bi = Path.Combine(otro, "ui", "badge.png");
                                    var ma = File.Exists(bi) ? marca(otro) : null;
                                    if (ma != null && !indice.ContainsKey(ma)) indice[ma] = bi;
                                }
                            }
                            string b = marca(dir);
                            if (b != null && indice.ContainsKey(b))
                            {
                                // The ui folder may not exist on a car that had no badge, so it is
                                // created first.
                                Directory.CreateDirectory(Path.GetDirectoryName(badge));
                                File.Copy(indice[b], badge);
                                Arranque.Log("logo: badge de la marca para " + id);
                            }
                        }
                    }
                    // Runs after the badge step, so a car that had neither file ends with both,
                    // copied from a same-brand badge. Example: only logo.png present gives badge
                    // from logo; only badge present gives logo from badge. An error on one car is
                    // logged and the loop moves on.
                    if (!File.Exists(logo) && File.Exists(badge)) { File.Copy(badge, logo); Arranque.Log("logo: logo.png anadido a " + id); }
                }
                catch (Exception ex) { Arranque.Log("logo " + id + ": " + ex.Message); }
            }
        }

        // ======================================================================
        // URL local de la primera preview.jpg de las skins de cada coche
        // ======================================================================
        public Dictionary<string, object> Previews(IEnumerable<string> ids)
        {
            // Returns the full Estado snapshot with an added "previews" map.
            var o = Estado();
            var map = new Dictionary<string, object>();
            if (Ac != null)
            {
                foreach (string id in ids)
                {
                    string skD = Path.Combine(Ac, "content", "cars", id, "skins");
                    if (!Directory.Exists(skD)) continue;
                    // Takes the first skin folder, in GetDirectories order, that has a
                    // preview.jpg. Cars without one get no entry.
                    string f = Directory.GetDirectories(skD).Select(s => Path.Combine(s, "preview.jpg")).FirstOrDefault(File.Exists);
                    if (f != null) map[id] = "http://ac.local/" + f.Substring(Ac.Length + 1).Replace('\\', '/');
                }
            }
            o["previews"] = map;
            return o;
        }

        // ======================================================================
        // Instalacion: descarga, sha256 y extraccion en la carpeta del juego
        // ======================================================================
        private bool PuedeEscribir()
        {
            // Probes write access by creating and deleting a file in content. It also returns
            // false when content does not exist.
            try { string p = Path.Combine(Ac, "content", ".melderia_prueba"); File.WriteAllText(p, "ok"); File.Delete(p); return true; }
            catch { return false; }
        }

        /// <summary>
        /// If the probe fails, it warns the user and runs this same executable with "--permisos
        /// &lt;content path&gt;" through the runas verb, then waits for it. A refused prompt throws
        /// and gives false. Otherwise the answer is a second probe.
        /// </summary>
        private bool AsegurarPermisos()
        {
            if (PuedeEscribir()) return true;
            System.Windows.Forms.MessageBox.Show("Windows va a pedir permiso de administrador UNA sola vez para poder instalar en la carpeta del juego.", "MISANIA RUSH");
            try
            {
                var p = Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, "--permisos \"" + Path.Combine(Ac, "content") + "\"") { Verb = "runas", UseShellExecute = true });
                p.WaitForExit();
            }
            catch { return false; }
            return PuedeEscribir();
        }

        /// <summary>
        /// Reloads the manifest first, so the ids are matched against the current list.
        /// </summary>
        public async Task<Dictionary<string, object>> Instalar(List<string> ids, Action<Dictionary<string, object>> evento)
        {
            if (Ac == null) return Estado();
            await CargarManifiesto();
            // While the game runs, ids that are in use per EnUso, or not in the manifest, get a
            // "pendiente" event. They are added to the saved pending list and dropped from this
            // run. If nothing is left, no download happens.
            if (Controles.JuegoAbierto())
            {
                var enUso = EnUso();
                var pends = ids.Where(id => { var x = manifiesto.FirstOrDefault(m => Convert.ToString(m["id"]) == id); return x == null || enUso(x); }).ToList();
                foreach (string i in pends) evento(new Dictionary<string, object> { { "id", i }, { "fase", "pendiente" }, { "error", "en uso por el juego: se instala al cerrarlo" } });
                if (pends.Count > 0)
                {
                    // Merges with the saved list. Example: saved "a,b" and pends [b,c] give
                    // "a,b,c".
                    var guardada = Config.ContainsKey("instalarPendiente") ? new List<string>(Convert.ToString(Config["instalarPendiente"]).Split(',').Where(x => x != "")) : new List<string>();
                    GuardarConfig(new Dictionary<string, object> { { "instalarPendiente", string.Join(",", guardada.Concat(pends).Distinct()) } });
                }
                ids = ids.Except(pends).ToList();
                if (ids.Count == 0) return Estado();
            }
            // Without write access, a single error event with an empty id is sent and nothing is
            // installed.
            if (!AsegurarPermisos()) { evento(new Dictionary<string, object> { { "id", "" }, { "fase", "error" }, { "error", "sin permiso" } }); return Estado(); }
            foreach (string id in ids)
            {
                var it = manifiesto.FirstOrDefault(x => Convert.ToString(x["id"]) == id);
                if (it == null) { evento(new Dictionary<string, object> { { "id", id }, { "fase", "error" }, { "error", "no está en la lista de descargas" } }); continue; }
                long tam = Convert.ToInt64(it["tam"]);
                bool ok = false;
                // Up to three attempts per package. A 3-second wait follows every failed attempt,
                // the last one included.
                for (int intento = 1; intento <= 3 && !ok; intento++)
                {
                    try
                    {
                        string tmp = Path.Combine(Path.GetTempPath(), "MeldeRia");
                        Directory.CreateDirectory(tmp);
                        // The zip goes to %TEMP%\MeldeRia\<id>.zip. File.Create truncates it on
                        // each attempt.
                        string zip = Path.Combine(tmp, id + ".zip");
                        // ResponseHeadersRead lets the body be streamed to disk instead of
                        // buffered. A non-success status throws and counts as a failed attempt.
                        using (HttpResponseMessage resp = await Util.Http.GetAsync(Convert.ToString(it["url"]), HttpCompletionOption.ResponseHeadersRead))
                        {
                            resp.EnsureSuccessStatusCode();
                            using (Stream ents = await resp.Content.ReadAsStreamAsync())
                            using (FileStream so = File.Create(zip))
                            {
                                byte[] buf = new byte[65536];
                                long hecho = 0; int lee; DateTime u = DateTime.MinValue;
                                while ((lee = await ents.ReadAsync(buf, 0, buf.Length)) > 0)
                                {
                                    await so.WriteAsync(buf, 0, lee);
                                    hecho += lee;
                                    // Progress events are throttled to one per 200 ms. Since u
                                    // starts at MinValue, the first chunk always reports. "total"
                                    // is the manifest size, which may be 0.
                                    if ((DateTime.Now - u).TotalMilliseconds > 200)
                                    {
                                        u = DateTime.Now;
                                        evento(new Dictionary<string, object> { { "id", id }, { "fase", "bajando" }, { "hecho", hecho }, { "total", tam } });
                                    }
                                }
                            }
                        }
                        evento(new Dictionary<string, object> { { "id", id }, { "fase", "comprobando" } });
                        string hash = await Task.Run(() => Util.Sha256(zip));
                        // The hash is compared case-insensitively. A mismatch throws, so the next
                        // attempt downloads the file again.
                        if (!string.Equals(hash, Convert.ToString(it["sha256"]), StringComparison.OrdinalIgnoreCase))
                            throw new Exception("archivo dañado, se repite");
                        evento(new Dictionary<string, object> { { "id", id }, { "fase", "instalando" } });
                        // Extraction goes into the parent destination, not into Dir. Dir is then
                        // created in case the archive did not produce it, and the version marker
                        // that Estado reads is written there.
                        string destino = Base(it);
                        Directory.CreateDirectory(destino);
                        await Task.Run(() => Util.Extraer(zip, destino));
                        Directory.CreateDirectory(Dir(it));
                        File.WriteAllText(Path.Combine(Dir(it), ".melderia_version"), Convert.ToString(it["version"]));
                        // The zip is deleted only after a successful install.
                        try { File.Delete(zip); } catch { }
                        ok = true;
                        evento(new Dictionary<string, object> { { "id", id }, { "fase", "hecho" } });
                    }
                    catch (Exception ex)
                    {
                        evento(new Dictionary<string, object> { { "id", id }, { "fase", "error" }, { "error", ex.Message } });
                    }
                    if (!ok) await Task.Delay(3000);
                }
            }
            // Runs after every package, whatever the outcome, and returns a fresh Estado snapshot.
            QuitarMarcasDLC();
            return Estado();
        }

        // Descarga en segundo plano el perfil de volante G29, quita las marcas de
        // DLC y arregla los logos
        public void InstalarExtras()
        {
            // The controller profile download runs fire-and-forget and overwrites any existing
            // file, with errors ignored. The marker and logo work below runs on the caller's
            // thread meanwhile.
            Task.Run(async () =>
            {
                try
                {
                    string cfgDir = Util.Documentos("Assetto Corsa\\cfg\\controllers\\savedsetups");
                    Directory.CreateDirectory(cfgDir);
                    string fg = Path.Combine(cfgDir, "MeldeRia_G29.ini");
                    byte[] bytes = await Util.Http.GetByteArrayAsync("http://203.0.113.10/descargas/MeldeRia_G29.ini");
                    File.WriteAllBytes(fg, bytes);
                }
                catch { }
            });
            QuitarMarcasDLC();
            ArreglarLogos();
        }

        // Desactiva dlc_ui_car.json en los coches de los servidores que no son
        // oficiales (ks_*)
        private void QuitarMarcasDLC()
        {
            if (Ac == null) return;
            // Renames each non "ks_" server car's dlc_ui_car.json to add ".alderix-off". Estado
            // and Fichas then stop treating that car as DLC. A failed rename, e.g. when the
            // renamed file already exists, is ignored.
            foreach (var id in cochesServidores.Where(c => !c.StartsWith("ks_")))
            {
                string cDir = Path.Combine(Ac, "content", "cars", id);
                string mark = Path.Combine(cDir, "ui", "dlc_ui_car.json");
                try { if (File.Exists(mark)) File.Move(mark, mark + ".alderix-off"); } catch { }
            }
        }

        /// <summary>
        /// The game config folder: Principal.CfgDir when set, else Documents\Assetto Corsa\cfg.
        /// </summary>
        private string CfgDir { get { return Principal.CfgDir ?? Util.Documentos("Assetto Corsa\\cfg"); } }

        // ======================================================================
        // Perfiles graficos y postprocesado
        // ======================================================================
        public Dictionary<string, object> Perfil(string nombre)
        {
            // Needs an existing video.ini. While the game runs, it only stores the profile name as
            // pending and returns ok with "pendiente".
            try
            {
                string ruta = Path.Combine(CfgDir, "video.ini");
                if (!File.Exists(ruta)) return Error("no encuentro video.ini (abre el juego una vez)");
                if (Controles.JuegoAbierto())
                {
                    // Con el juego abierto se guarda pendiente y se aplica al cerrarlo
                    GuardarConfig(new Dictionary<string, object> { { "perfilPendiente", nombre } });
                    var r = Ok();
                    r["pendiente"] = true;
                    r["msg"] = "Assetto Corsa está abierto: el perfil " + nombre + " se aplica en cuanto lo cierres";
                    return r;
                }
                // The backup is made once, on the first profile applied. Later profiles never
                // overwrite it, so Restaurar returns to the pre-launcher settings.
                if (!File.Exists(ruta + ".bak-melderia")) File.Copy(ruta, ruta + ".bak-melderia");
                Util.EscribirIni(ruta, Util.Perfil(nombre));
                // This profile also writes each Util.CspPocos file that already exists in the
                // config folder, backing each one up once the same way.
                if (nombre == "Pocos recursos")
                {
                    foreach (var kv in Util.CspPocos)
                    {
                        string f = Path.Combine(CfgDir, kv.Key);
                        if (File.Exists(f))
                        {
                            if (!File.Exists(f + ".bak-melderia")) File.Copy(f, f + ".bak-melderia");
                            Util.EscribirIni(f, kv.Value);
                        }
                    }
                }
                // Clears a pending profile once one has been applied, so AplicarPerfilPendiente
                // does not apply it again.
                if (Config.ContainsKey("perfilPendiente"))
                {
                    Config.Remove("perfilPendiente");
                    GuardarConfig(new Dictionary<string, object>());
                }
                return Ok();
            }
            catch (Exception ex) { return Error(ex.Message); }
        }

        // Decide si un paquete del manifiesto lo usa el servidor de race.ini:
        // por la pista o el coche, o por el campo "servidor" del paquete
        private Func<Dictionary<string, object>, bool> EnUso()
        {
            // Reads race.ini once and returns a predicate that reuses those values for every
            // package. The HTTP port picks the server name, e.g. 8083 gives "shutoko", and any
            // other port gives "?".
            string race = Util.Documentos("Assetto Corsa\\cfg\\race.ini");
            string sp = Util.LeerIni(race, "REMOTE", "SERVER_HTTP_PORT") ?? "";
            string pista = (Util.LeerIni(race, "RACE", "TRACK") ?? "").ToLowerInvariant();
            string coche = (Util.LeerIni(race, "RACE", "MODEL") ?? Util.LeerIni(race, "CAR_0", "MODEL") ?? "").ToLowerInvariant();
            string srv = sp == "8081" ? "barcelona" : sp == "8082" ? "tossa" : sp == "8083" ? "shutoko" : sp == "8084" ? "misania" : sp == "8085" ? "gtav" : "?";
            return it =>
            {
                string id = Convert.ToString(it["id"]).ToLowerInvariant();
                string sv = it.ContainsKey("servidor") ? Convert.ToString(it["servidor"]).ToLowerInvariant() : "";
                if (id == pista || id == coche) return true;
                if (srv == "?") return true;
                if (sv == srv || sv == "todos") return true;
                if (sv == "" && srv != "misania") return true;
                return false;
            };
        }

        /// <summary>
        /// async void, so every exception is caught inside. It does nothing while another run is
        /// active, while nothing is pending or while the game is open.
        /// </summary>
        public async void InstalarPendientes()
        {
            if (instalandoPendiente || !Config.ContainsKey("instalarPendiente") || Controles.JuegoAbierto()) return;
            instalandoPendiente = true;
            try
            {
                var ids = new List<string>(Convert.ToString(Config["instalarPendiente"]).Split(',').Where(x => x != ""));
                // The pending key is removed and saved before installing. Ids that then fail are
                // not requeued, unless Instalar itself requeues them because the game reopened.
                // Progress events are discarded.
                Config.Remove("instalarPendiente");
                GuardarConfig(new Dictionary<string, object>());
                if (ids.Count == 0) return;
                Arranque.Log("instalando lo pendiente al cerrar el juego: " + string.Join(",", ids));
                await Instalar(ids, e => { });
            }
            catch (Exception ex) { Arranque.Log("pendientes: " + ex.Message); }
            finally { instalandoPendiente = false; }
        }

        // Aplica el perfil guardado como pendiente cuando el juego ya esta cerrado
        public void AplicarPerfilPendiente()
        {
            // Applies a profile only when one is pending and the game is closed. Perfil clears the
            // key on success, and errors are swallowed.
            try
            {
                if (!Config.ContainsKey("perfilPendiente") || Controles.JuegoAbierto()) return;
                string nombre = Convert.ToString(Config["perfilPendiente"]);
                Perfil(nombre);
                Arranque.Log("perfil grafico pendiente aplicado: " + nombre);
            }
            catch { }
        }

        /// <summary>
        /// Requires the video.ini backup and a closed game. The backups are copied over the live
        /// files and kept, so restoring can be repeated.
        /// </summary>
        public Dictionary<string, object> Restaurar()
        {
            string ruta = Path.Combine(CfgDir, "video.ini");
            if (!File.Exists(ruta + ".bak-melderia")) return Error("no hay copia: todavía no has aplicado ningún perfil");
            if (Controles.JuegoAbierto()) return Error("Cierra Assetto Corsa para restaurar tus ajustes");
            try
            {
                File.Copy(ruta + ".bak-melderia", ruta, true);
                // Each low-resources CSP file is restored only if its backup exists, and a pending
                // profile is dropped.
                foreach (string f in Util.CspPocos.Keys)
                {
                    string d = Path.Combine(CfgDir, f);
                    if (File.Exists(d + ".bak-melderia")) File.Copy(d + ".bak-melderia", d, true);
                }
                if (Config.ContainsKey("perfilPendiente")) { Config.Remove("perfilPendiente"); GuardarConfig(new Dictionary<string, object>()); }
                return Ok();
            }
            catch (Exception ex) { return Error(ex.Message); }
        }

        /// <summary>
        /// Writes the FSR section with the given quality as is, a fixed sharpen of 0.5 and
        /// OLD_IMPLEMENTATION 0, creating the extension folder if needed.
        /// </summary>
        public Dictionary<string, object> Fsr(bool activo, string calidad)
        {
            try
            {
                string gai = Path.Combine(CfgDir, "extension\\graphics_adjustments.ini");
                Directory.CreateDirectory(Path.GetDirectoryName(gai));
                Util.EscribirIni(gai, new Dictionary<string, Dictionary<string, string>> { { "FSR", new Dictionary<string, string> { { "ACTIVE", activo ? "1" : "0" }, { "OLD_IMPLEMENTATION", "0" }, { "QUALITY2", calidad }, { "SHARPEN2", "0.5" } } } });
                // Con FSR activo se asegura el postprocesado en video.ini
                if (activo)
                {
                    string vi = Path.Combine(CfgDir, "video.ini");
                    // When FSR is turned on, post-processing and FXAA are switched on in
                    // video.ini, after a one-time backup. Turning FSR off leaves video.ini as it
                    // is.
                    if (File.Exists(vi)) { if (!File.Exists(vi + ".bak-melderia")) File.Copy(vi, vi + ".bak-melderia"); Util.EscribirIni(vi, new Dictionary<string, Dictionary<string, string>> { { "POST_PROCESS", new Dictionary<string, string> { { "ENABLED", "1" }, { "FXAA", "1" } } } }); }
                }
                return Ok();
            }
            catch (Exception ex) { return Error(ex.Message); }
        }

        /// <summary>
        /// Asks Juegos for the active Steam id first, with its name. Otherwise it reads
        /// loginusers.vdf from the registry's SteamPath and returns the 17-digit id of the block
        /// whose MostRecent is "1", with its PersonaName. It gives (null, null) when nothing is
        /// found or anything throws.
        /// </summary>
        private Tuple<string, string> SteamUsuario()
        {
            try { string steamid = Juegos.SteamIdActivo(); if (steamid != null) return Tuple.Create(steamid, Juegos.NombreSteam(steamid)); } catch { }
            try
            {
                var rk = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam");
                string steam = rk == null ? null : ((rk.GetValue("SteamPath") as string) ?? "").Replace('/', '\\');
                string au = Path.Combine(steam, "config\\loginusers.vdf");
                if (!File.Exists(au)) return Tuple.Create<string, string>(null, null);
                string t = File.ReadAllText(au);
                foreach (Match m in Regex.Matches(t, "\"(\\d{17})\"\\s*\\{([^}]*)\\}"))
                {
                    if (Regex.IsMatch(m.Groups[2].Value, "\"MostRecent\"\\s*\"1\""))
                    {
                        Match pn = Regex.Match(m.Groups[2].Value, "\"PersonaName\"\\s*\"([^\"]*)\"");
                        return Tuple.Create(m.Groups[1].Value, pn.Success ? pn.Groups[1].Value : null);
                    }
                }
            }
            catch { }
            return Tuple.Create<string, string>(null, null);
        }

        // ======================================================================
        // Jugar: comprueba Steam, coche y CSP, escribe race.ini con el servidor
        // elegido y abre acs.exe
        // ======================================================================
        public async Task<Dictionary<string, object>> Jugar(Dictionary<string, object> d)
        {
            // Wait(0) never blocks: a concurrent call gets an error, and the slot is released even
            // when the launch throws.
            if (!jugando.Wait(0)) return Error("ya se está abriendo el juego");
            try { return await JugarUnaVez(d); }
            finally { jugando.Release(); }
        }

        private async Task<Dictionary<string, object>> JugarUnaVez(Dictionary<string, object> d)
        {
            // The checks run in this order: game folder, game not running, 25-second cooldown,
            // Steam session, Steam elevation conflict (unless "steamIgnorar" is set), car, shader
            // build. The first one that fails decides the error.
            if (Ac == null) return Error("no encuentro Assetto Corsa");
            if (Process.GetProcessesByName("acs").Length > 0) return Error("Assetto Corsa ya está abierto");
            if ((DateTime.UtcNow - ultimoLanzamiento).TotalSeconds < 25) return Error("el juego ya se está abriendo: espera unos segundos");
            var steam = SteamListo.Estado();
            bool steamIgnorar = d.ContainsKey("steamIgnorar") && Convert.ToBoolean(d["steamIgnorar"]);
            // Steam errors carry "steam" = true, and the conflict case also "conflicto", so the
            // caller can tell them apart from other errors.
            if (!Convert.ToBoolean(steam["sesion"])) { var es = Error(Convert.ToBoolean(steam["abierto"]) ? "inicia sesión en Steam para jugar" : "Steam no está abierto: ábrelo e inicia sesión"); es["steam"] = true; return es; }
            if (Convert.ToBoolean(steam["conflicto"]) && !steamIgnorar)
            {
                var es = Error("Steam está abierto como administrador y MISANIA RUSH no: reinicia Steam"); es["steam"] = true; es["conflicto"] = true; return es;
            }

            string coche = Convert.ToString(d["coche"]), cDir = Path.Combine(Ac, "content", "cars", coche);
            if (!Directory.Exists(cDir) || !CocheJugable(cDir))
                return Error(File.Exists(Path.Combine(cDir, "ui", "dlc_ui_car.json")) ? "ese coche es de un DLC oficial que no tienes" : "no tienes ese coche instalado");
            string skD = Path.Combine(cDir, "skins");
            // Uses the first skin folder in directory order, or "" when there is none.
            string skin = !Directory.Exists(skD) ? "" : (Directory.GetDirectories(skD).Select(Path.GetFileName).FirstOrDefault() ?? "");
            var su = SteamUsuario();
            string nombre = Convert.ToString(d.ContainsKey("nombre") ? d["nombre"] : "");
            // Name order: the request's "nombre", then the Steam persona name, then the Windows
            // user name.
            if (string.IsNullOrWhiteSpace(nombre)) nombre = su.Item2 ?? Environment.UserName;
            // The GUID is the Steam id, else the REMOTE GUID left in the previous race.ini, else
            // "".
            string guid = su.Item1 ?? (Util.LeerIni(Util.Documentos("Assetto Corsa\\cfg\\race.ini"), "REMOTE", "GUID") ?? "");
            // Builds a full Estado snapshot just to read the shader build. Below CSP_MINIMO the
            // download page opens and the message depends on whether the build is 0.
            int csp = Convert.ToInt32(Estado()["csp"]);
            if (csp < CSP_MINIMO)
            {
                Util.Abrir(CSP_WEB);
                return Error(csp == 0
                    ? "no tienes Custom Shaders Patch. Instala CSP 0.2.8 o más nuevo (te abro la página: " + CSP_WEB + ") o instálalo desde Content Manager > Ajustes > Custom Shaders Patch."
                    : "tu Custom Shaders Patch es viejo (build " + csp + "). Necesitas la 0.2.8 o más nueva: actualízalo en Content Manager > Ajustes > Custom Shaders Patch o en " + CSP_WEB);
            }
            // Features are fetched before race.ini is written. The process check is repeated
            // because the game may have started during that await.
            string funciones = await FuncionesServidor(Convert.ToString(d["ip"]), Convert.ToString(d["http"]));
            if (Process.GetProcessesByName("acs").Length > 0) return Error("Assetto Corsa ya está abierto");

            string race = Util.Documentos("Assetto Corsa\\cfg\\race.ini");
            var ini = new Dictionary<string, Dictionary<string, string>>();
            // Writes a one-car online session to race.ini, with REMOTE active and the restart,
            // benchmark and replay modes switched off.
            ini["RACE"] = new Dictionary<string, string> { { "TRACK", Convert.ToString(d["track"]) }, { "CONFIG_TRACK", Convert.ToString(d["layout"]) }, { "MODEL", coche }, { "MODEL_CONFIG", "" }, { "SKIN", skin }, { "CARS", "1" } };
            ini["CAR_0"] = new Dictionary<string, string> { { "MODEL", coche }, { "MODEL_CONFIG", "" }, { "SKIN", skin }, { "DRIVER_NAME", nombre }, { "SETUP", "" } };
            ini["REMOTE"] = new Dictionary<string, string>
            {
                { "ACTIVE", "1" }, { "SERVER_IP", Convert.ToString(d["ip"]) }, { "SERVER_PORT", Convert.ToString(d["tcp"]) },
                { "SERVER_HTTP_PORT", Convert.ToString(d["http"]) }, { "SERVER_NAME", "MISANIA RUSH | " + Convert.ToString(d["servidor"]) },
                { "NAME", nombre }, { "TEAM", "" }, { "GUID", guid }, { "PASSWORD", "" }, { "REQUESTED_CAR", coche }, { "__CM_EXTENDED", "0" }, { "__FEATURES", funciones }
            };
            ini["RESTART"] = new Dictionary<string, string> { { "ACTIVE", "0" } };
            ini["BENCHMARK"] = new Dictionary<string, string> { { "ACTIVE", "0" } };
            ini["REPLAY"] = new Dictionary<string, string> { { "ACTIVE", "0" } };
            Util.EscribirIni(race, ini);
            string appid = Path.Combine(Ac, "steam_appid.txt");
            // The file is written only if it is absent, and failures are ignored.
            try { if (!File.Exists(appid)) File.WriteAllText(appid, "244210"); } catch { }
            string exeJuego = Path.Combine(Ac, "acs.exe");
            // Depending on SteamListo, the game is started through SteamListo.Ejecutar, whose
            // false result becomes an error, or directly with the shell from the game folder.
            if (SteamListo.LanzarSinElevar())
            {
                if (!SteamListo.Ejecutar(exeJuego, "", Ac))
                    return Error("MISANIA RUSH está abierto como administrador y no puedo abrir el juego sin elevar: cierra el launcher y ábrelo normal (sin «Ejecutar como administrador»)");
            }
            else
            {
                try { Process.Start(new ProcessStartInfo(exeJuego) { WorkingDirectory = Ac, UseShellExecute = true }); }
                catch (Exception ex) { return Error(ex.Message); }
            }
            // Set only after a successful start, so failed launches do not trigger the 25-second
            // cooldown.
            ultimoLanzamiento = DateTime.UtcNow;
            return Ok();
        }

        // Features que publica el servidor en /api/details; si no las publica,
        // las de por defecto
        private async Task<string> FuncionesServidor(string ip, string http)
        {
            // Tries the server's own details URL, and for one specific host also a /srv/<port>
            // path on port 80. Each try has 6 seconds.
            var urls = new List<string> { "http://" + ip + ":" + http + "/api/details" };
            if (ip == "203.0.113.10") urls.Add("http://203.0.113.10/srv/" + http + "/api/details");
            foreach (string url in urls)
            {
                try
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
                    using (HttpResponseMessage resp = await Util.Http.GetAsync(url, cts.Token))
                    {
                        if (!resp.IsSuccessStatusCode) continue;
                        var d = Util.Json.Deserialize<Dictionary<string, object>>(await resp.Content.ReadAsStringAsync());
                        object feats;
                        // A non-success status, a missing or non-list "features", or a list with
                        // no non-blank entries moves on to the next URL. After all fail,
                        // FEATURES_DEFECTO is used. Example: ["A", "", "B"] gives "A,B".
                        if (d != null && d.TryGetValue("features", out feats) && feats is IEnumerable && !(feats is string))
                        {
                            var f = ((IEnumerable)feats).Cast<object>().Select(x => Convert.ToString(x)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                            if (f.Count > 0) return string.Join(",", f);
                        }
                    }
                }
                catch { }
            }
            return FEATURES_DEFECTO;
        }

        /// <summary>
        /// Success result: "ok" = true. Callers add extra keys such as "pendiente" or "msg".
        /// </summary>
        private static Dictionary<string, object> Ok()
        {
            return new Dictionary<string, object> { { "ok", true } };
        }

        /// <summary>
        /// Failure result: "ok" = false with the message under "error".
        /// </summary>
        private static Dictionary<string, object> Error(string e)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", e } };
        }
    }
}
