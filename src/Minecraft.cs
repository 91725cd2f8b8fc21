/*
 * Installs and launches a modded Minecraft setup. Accion maps command strings to status, install,
 * clipboard, folder and play handlers, and each returns a dictionary with an "ok" entry. Instalar
 * reads a remote JSON manifest and writes the Fabric version file under .minecraft. It then
 * patches that file for direct server join, adds or updates one launcher profile, downloads
 * missing mods into a separate game folder, removes mods dropped since the last run and seeds
 * servers.dat and options.txt. The static fields hechos, total and progreso are written during an
 * install and read by mc.progreso, while ocupado lets only one install run at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRia {
    // Minecraft con el repositorio de mods de DRAVOVAN.
    // Instala el loader Fabric y los mods del manifiesto en una carpeta aparte de la
    // del usuario, crea el perfil en el launcher oficial y lo abre para jugar con un clic.
    //
    // Hay que tener Minecraft Java comprado: sin el launcher oficial instalado
    // todo lo demás no sirve de nada.
    internal static class Minecraft {
        private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        /// <summary>
        /// Launcher data root: the version files and launcher_profiles.json are written here, not
        /// in Juego.
        /// </summary>
        private static readonly string Mc = Path.Combine(AppData, ".minecraft");
        /// <summary>
        /// Separate game directory; the profile's gameDir points here, so mods, options.txt and
        /// servers.dat live apart from the default folder.
        /// </summary>
        private static readonly string Juego = Path.Combine(AppData, ".minecraft-dravovan");
        /// <summary>
        /// Base for the manifest and the server icon; mod files are fetched from each manifest
        /// entry's own url.
        /// </summary>
        private const string BASE = "http://203.0.113.10/minecraft/";
        private const string IP = "203.0.113.10";
        /// <summary>
        /// The part before the '!' matches the package folder name that LauncherTienda checks; the
        /// whole string is opened through shell:AppsFolder.
        /// </summary>
        private const string AUMID = "Microsoft.4297127D64EC6_8wekyb3d8bbwe!Minecraft";

        /// <summary>
        /// Progress for the current install: total is the number of mods to download, and hechos
        /// counts those written; both are reset to 0 at the start of each install.
        /// </summary>
        private static volatile int hechos, total;
        private static volatile string progreso = "";
        /// <summary>
        /// 1 while an install runs, 0 otherwise; swapped with Interlocked in Instalar so a
        /// concurrent second call gets an error instead of racing.
        /// </summary>
        private static int ocupado = 0;

        /// <summary>
        /// Unknown commands yield ok=false. mc.progreso only reads the shared fields, so it can be
        /// polled while an install is awaiting.
        /// </summary>
        public static async Task<object> Accion(string accion, Dictionary<string, object> d) {
            switch (accion) {
                case "mc.local":  return await Task.Run(() => Local());
                case "mc.progreso": return new Dictionary<string, object> { { "ok", true }, { "activo", ocupado == 1 }, { "texto", progreso }, { "hechos", hechos }, { "total", total } };
                case "mc.instalar": return await Instalar();
                case "mc.copiar": return new Dictionary<string, object> { { "ok", Copiar(IP) } };
                case "mc.carpeta":
                    Directory.CreateDirectory(Juego); Util.Abrir(Juego);
                    return new Dictionary<string, object> { { "ok", true } };
                case "mc.jugar": {
                    var instalacion = await Instalar();
                    var resultado = instalacion as Dictionary<string, object>;
                    // Play continues only when "ok" holds a boolean true; otherwise the install's
                    // own dictionary, with its error and hecho list, is passed back unchanged.
                    if (resultado == null || !(resultado["ok"] is bool) || !(bool)resultado["ok"]) return instalacion;
                    // IP al portapapeles (por si tiene un launcher alternativo) y abrir.
                    var copiado = Copiar(IP);
                    // The IP is copied before this call, so it is already on the clipboard even
                    // when no launcher is found.
                    var abierto = AbrirLauncher();
                    if (abierto == null) {
                        // SIN launcher: no está instalado. Se le manda a por el oficial
                        // (Microsoft Store / Xbox); lo demás ya queda bajado y preparado.
                        return new Dictionary<string, object> { { "ok", false }, { "error", "No encuentro el Minecraft Launcher oficial. Instálalo (Microsoft Store / Xbox) y vuelve a pulsar JUGAR." }, { "tienda", true } };
                    }
                    // abierto is "tienda" or "clasico", and hecho is the list of steps the install
                    // just reported.
                    return new Dictionary<string, object> { { "ok", true }, { "copiado", copiado }, { "abierto", abierto }, { "hecho", resultado["hecho"] } };
                }
                default: return new Dictionary<string, object> { { "ok", false }, { "error", "accion desconocida" } };
            }
        }

        // ------------------------------------------------------------- launcher
        private static string RutaLauncherClasico() {
            // Checks the two fixed install paths in order and returns the first that exists, or
            // null.
            foreach (var p in new[] {
                @"C:\Program Files (x86)\Minecraft Launcher\MinecraftLauncher.exe",
                @"C:\Program Files\Minecraft Launcher\MinecraftLauncher.exe" })
                if (File.Exists(p)) return p;
            return null;
        }

        /// <summary>
        /// True if Minecraft.exe is under XboxGames on any fixed drive, or if the package folder
        /// exists; any exception, such as from a drive that is not ready, counts as not installed.
        /// </summary>
        private static bool LauncherTienda() {
            // El de Microsoft Store vive en un paquete y no tiene MinecraftLauncher.exe.
            try {
                foreach (var d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed))
                    if (File.Exists(Path.Combine(d.Name, "XboxGames", "Minecraft Launcher", "Content", "Minecraft.exe"))) return true;
                var paquete = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                           "Packages", "Microsoft.4297127D64EC6_8wekyb3d8bbwe");
                return Directory.Exists(paquete);
            } catch { return false; }
        }

        private static string AbrirLauncher() {
            // When both launchers are present, the Store one wins; null means neither was found.
            if (LauncherTienda()) { Util.Abrir("shell:AppsFolder\\" + AUMID); return "tienda"; }
            var clasico = RutaLauncherClasico();
            if (clasico != null) { Util.Abrir(clasico); return "clasico"; }
            return null;
        }

        // ------------------------------------------------------------ manifiesto
        private static Dictionary<string, object> Manifiesto() {
            // The tick count makes each request URL unique, which keeps caches from returning an
            // older manifest.
            using (var req = new HttpRequestMessage(HttpMethod.Get, BASE + "mods.json?t=" + DateTime.UtcNow.Ticks)) {
                req.Headers.TryAddWithoutValidation("User-Agent", "MISANIA-RUSH");
                // Blocks on .Result, so callers run it through Task.Run; a non-success status
                // throws, which Local turns into an "error" entry and Instalar into an ok=false
                // result.
                var r = Util.Http.SendAsync(req).Result;
                r.EnsureSuccessStatusCode();
                return Util.Json.Deserialize<Dictionary<string, object>>(r.Content.ReadAsStringAsync().Result);
            }
        }

        private static IEnumerable<Dictionary<string, object>> Mods(Dictionary<string, object> m) {
            // Expects "mods" to come back as an ArrayList of dictionaries; a missing key or other
            // shape throws, and the callers catch it.
            return ((ArrayList)m["mods"]).Cast<Dictionary<string, object>>();
        }

        /// <summary>
        /// Example: fabric_loader "0.15.0" and minecraft "1.20.1" give
        /// "fabric-loader-0.15.0-1.20.1", which also names the folder and the .json/.jar files
        /// under versions.
        /// </summary>
        private static string IdVersion(Dictionary<string, object> m) {
            // El id con el que Fabric registra la versión. Tiene que coincidir con el
            // perfil, que lo guarda en launcher_profiles.json.
            return "fabric-loader-" + m["fabric_loader"] + "-" + m["minecraft"];
        }

        /// <summary>
        /// Status check that writes nothing. launcher and carpeta are filled before the manifest
        /// fetch, so they are still returned when the fetch fails.
        /// </summary>
        private static object Local() {
            var r = new Dictionary<string, object> { { "ok", true }, { "launcher", LauncherTienda() || RutaLauncherClasico() != null }, { "carpeta", Juego } };
            try {
                var m = Manifiesto();
                var id = IdVersion(m);
                r["version"] = m["minecraft"];
                // Needs both the Fabric version JSON and the "misania" key in
                // launcher_profiles.json.
                r["perfil"] = File.Exists(Path.Combine(Mc, "versions", id, id + ".json")) && PerfilExiste();

                int faltan = 0, mods = 0;
                foreach (var mod in Mods(m)) {
                    mods++;
                    var f = new FileInfo(RutaJuego(Convert.ToString(mod["carpeta"]), Convert.ToString(mod["fichero"])));
                    // Only the size is compared; the sha1 is checked only right after a download.
                    if (!f.Exists || f.Length != Convert.ToInt64(mod["tamano"])) faltan++;
                }
                r["mods"] = mods; r["faltan"] = faltan;
                // Installed means the profile is ready and no mod file is missing or of the wrong
                // size.
                r["instalado"] = (bool)r["perfil"] && faltan == 0;
            } catch (Exception ex) { r["error"] = ex.Message; }
            return r;
        }

        // Ruta dentro de la carpeta del juego; lo que se salga de ella no se acepta.
        private static string RutaJuego(params string[] partes) {
            // The root gets exactly one trailing separator, so a sibling such as
            // "...\.minecraft-dravovanX\a" fails the prefix test.
            var raiz = Path.GetFullPath(Juego).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, and Combine lets a rooted part replace Juego;
            // both kinds of escape end up outside raiz and throw.
            var ruta = Path.GetFullPath(Path.Combine(new[] { Juego }.Concat(partes).ToArray()));
            if (!ruta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ruta fuera de la carpeta del juego");
            return ruta;
        }

        private static bool PerfilExiste() {
            try {
                var f = Path.Combine(Mc, "launcher_profiles.json");
                // A plain text search for the quoted key, not a JSON parse; any read error counts
                // as missing.
                return File.Exists(f) && File.ReadAllText(f).Contains("\"misania\"");
            } catch { return false; }
        }

        // --------------------------------------------------------- instalación
        private static async Task<object> Instalar() {
            // Only the caller that swaps 0 to 1 proceeds; the finally at the end puts 0 back even
            // on failure.
            if (Interlocked.CompareExchange(ref ocupado, 1, 0) != 0)
                return new Dictionary<string, object> { { "ok", false }, { "error", "Ya se está instalando, espera un momento." } };

            // Human-readable lines of what changed; returned on success and on error alike.
            var hecho = new List<string>();
            try {
                progreso = "Leyendo la lista de mods…";
                hechos = 0;
                total = 0;
                var m = await Task.Run(() => Manifiesto());
                var mc = Convert.ToString(m["minecraft"]);
                var id = IdVersion(m);
                var versiones = Path.Combine(Mc, "versions", id);

                // 1) Fabric: el loader. Se pide la receta a Fabric y se escribe tal cual.
                if (!File.Exists(Path.Combine(versiones, id + ".json"))) {
                    progreso = "Instalando Fabric " + m["fabric_loader"] + " para Minecraft " + mc + "…";
                    // Skipped when the version file exists; a new loader or game version in the
                    // manifest gives a new id, and so a fresh file.
                    var receta = await Util.Http.GetStringAsync("https://meta.fabricmc.net/v2/versions/loader/"
                          + mc + "/" + m["fabric_loader"] + "/profile/json");
                    Directory.CreateDirectory(versiones);
                    // Written as UTF-8 without a byte-order mark.
                    File.WriteAllText(Path.Combine(versiones, id + ".json"), receta, new UTF8Encoding(false));
                    // El launcher exige un .jar en la carpeta de versiones aunque el
                    // perfil use el del padre: 0 bytes.
                    if (!File.Exists(Path.Combine(versiones, id + ".jar")))
                        File.WriteAllBytes(Path.Combine(versiones, id + ".jar"), new byte[0]);
                    hecho.Add("Fabric " + m["fabric_loader"] + " instalado");
                }

                // 2) Entrada directa al servidor: se añade --quickPlayMultiplayer a los
                //    argumentos de juego de la versión, si no estaba ya.
                var json = Path.Combine(versiones, id + ".json");
                // Read back whether the file was just written or already existed, so the join flag
                // is applied in both cases.
                var rec = Util.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(json));
                if (!rec.ContainsKey("arguments") || !(rec["arguments"] is Dictionary<string, object>))
                    rec["arguments"] = new Dictionary<string, object>();
                var arg = (Dictionary<string, object>)rec["arguments"];
                // A missing or non-object "arguments", or a missing "game" list, is replaced by an
                // empty one so the flag can still be added.
                var game = arg.ContainsKey("game") && arg["game"] is ArrayList ? (ArrayList)arg["game"] : new ArrayList();
                // Only the flag itself is looked for, so reruns do not add it twice and leave the
                // file untouched.
                if (!game.Contains("--quickPlayMultiplayer")) {
                    // Flag and value are two consecutive list items, host:port with the port fixed
                    // at 25565.
                    game.Add("--quickPlayMultiplayer"); game.Add(IP + ":25565");
                    arg["game"] = game;
                    File.WriteAllText(json, Util.Json.Serialize(rec), new UTF8Encoding(false));
                    hecho.Add("Entrada directa al servidor activada");
                }

                // 3) El perfil de lanzamiento con el nombre de siempre.
                byte[] icono = null; try { icono = await Util.Http.GetByteArrayAsync(BASE + "server-icon.png"); } catch {}
                // The icon is optional: any download failure leaves icono null, and Perfil then
                // keeps whatever icon the profile had.
                Perfil(id, icono);

                // 4) Los mods. Solo se baja lo que falte o cambie de tamaño, y lo bajado
                //    se comprueba con el sha1 del manifiesto. 4 a la vez.
                Directory.CreateDirectory(Juego);
                var lista = Mods(m).ToList();
                // Same size test as Local, so both agree on what is missing.
                var faltan = lista.Where(x => {
                    var f = new FileInfo(RutaJuego(Convert.ToString(x["carpeta"]), Convert.ToString(x["fichero"])));
                    return !f.Exists || f.Length != Convert.ToInt64(x["tamano"]);
                }).ToList();
                // Set before any download starts, so a poll can show, for example, 2 of 7.
                total = faltan.Count;

                // At most four downloads at once; each Bajar waits here first and releases in
                // finally, so a failed mod frees its slot.
                var sem = new SemaphoreSlim(4);
                var errores = new List<string>();
                // Downloads one mod into memory and writes it only after the SHA-1 matches. A
                // mismatch leaves any existing file untouched. Errors are collected under a lock
                // instead of thrown, so one failure does not stop the others.
                async Task Bajar(Dictionary<string, object> x) {
                    await sem.WaitAsync();
                    try {
                        var nombre = Convert.ToString(x["nombre"]);
                        progreso = "Descargando " + nombre + "…";
                        using (var req = new HttpRequestMessage(HttpMethod.Get, Convert.ToString(x["url"]))) {
                            req.Headers.TryAddWithoutValidation("User-Agent", "MISANIA-RUSH (MeldeRia)");
                            var r = await Util.Http.SendAsync(req); r.EnsureSuccessStatusCode();
                            var bytes = await r.Content.ReadAsByteArrayAsync();
                            using (var sha = SHA1.Create()) {
                                // BitConverter gives "A1-B2-..."; removing dashes and lowercasing
                                // gives "a1b2...", which is compared with the manifest value, also
                                // lowercased.
                                var h = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                                if (h != Convert.ToString(x["sha1"]).ToLowerInvariant()) throw new Exception("sha1 distinto");
                            }
                            // Both paths go through RutaJuego, so carpeta and fichero from the
                            // manifest cannot point outside the game folder.
                            var carpeta = RutaJuego(Convert.ToString(x["carpeta"]));
                            var destino = RutaJuego(Convert.ToString(x["carpeta"]), Convert.ToString(x["fichero"]));
                            Directory.CreateDirectory(carpeta);
                            File.WriteAllBytes(destino, bytes);
                        }
                        // Interlocked, since up to four downloads finish concurrently.
                        Interlocked.Increment(ref hechos);
                    } catch (Exception ex) { lock (errores) errores.Add(Convert.ToString(x["nombre"]) + " (" + ex.Message + ")"); }
                    finally { sem.Release(); }
                }
                // Bajar catches its own exceptions, so WhenAll always waits for every download and
                // never faults.
                await Task.WhenAll(faltan.Select(Bajar));
                // Example: 5 missing and 1 error report "4 mod(s) descargados".
                if (faltan.Count > 0) hecho.Add((faltan.Count - errores.Count) + " mod(s) descargados");

                // 5) Lo que sobre de antes se quita (mods retirados de DRAVOVAN). La lista
                //    de lo puesto queda en dravovan_mods.txt.
                var registro = Path.Combine(Juego, "dravovan_mods.txt");
                // Keys are "carpeta/fichero" with a forward slash, such as "mods/x.jar", compared
                // case-insensitively with the registry lines.
                var nuevos = new HashSet<string>(lista.Select(x => Convert.ToString(x["carpeta"]) + "/" + Convert.ToString(x["fichero"])), StringComparer.OrdinalIgnoreCase);
                if (File.Exists(registro)) {
                    foreach (var linea in File.ReadAllLines(registro)) {
                        // A previous entry no longer in the manifest is deleted. Its slashes
                        // become backslashes, it still passes through RutaJuego, and a failure
                        // skips it silently.
                        if (linea.Length > 0 && !nuevos.Contains(linea)) {
                            try { File.Delete(RutaJuego(linea.Replace('/', '\\'))); hecho.Add("Quitado " + Path.GetFileName(linea)); } catch {}
                        }
                    }
                }
                // Rewritten with the whole current manifest, including mods whose download failed
                // in this run.
                File.WriteAllLines(registro, nuevos);

                // 6) El servidor en el listado y, si aún no hay, unas opciones iniciales.
                ServersDat(Path.Combine(Juego, "servers.dat"));
                var opciones = Path.Combine(Juego, "options.txt");
                // Only written when absent, so the player's later settings survive reruns.
                if (!File.Exists(opciones))
                    File.WriteAllText(opciones, "lang:es_es\nrenderDistance:12\nsimulationDistance:8\nskipMultiplayerWarning:true\njoinedFirstServer:true\nonboardAccessibility:false\ntutorialStep:none\nmaxFps:144\nenableVsync:false\n", new UTF8Encoding(false));

                var estado = errores.Count == 0 ? "Listo" : "Con errores";
                progreso = estado;
                // At most five failed names are listed; hecho is still returned so the caller sees
                // what did get done.
                if (errores.Count > 0) return new Dictionary<string, object> { { "ok", false }, { "error", "No se pudieron bajar: " + string.Join(", ", errores.Take(5)) + ". Vuelve a pulsar para reintentar." }, { "hecho", hecho } };
                if (hecho.Count == 0) hecho.Add("Todo al día (" + lista.Count + " ficheros)");
                return new Dictionary<string, object> { { "ok", true }, { "hecho", hecho }, { "perfil", "DRAVOVAN (mods)" } };
            } catch (Exception ex) {
                // Any exception, including an unreadable launcher_profiles.json from Perfil, ends
                // the install here, and later steps such as the mod downloads do not run.
                progreso = "Error";
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message }, { "hecho", hecho } };
            } finally { Interlocked.Exchange(ref ocupado, 0); }
        }

        private static void Perfil(string id, byte[] icono) {
            var ruta = Path.Combine(Mc, "launcher_profiles.json");
            Directory.CreateDirectory(Mc);
            // Solo se toca el perfil del juego: si launcher_profiles no existe se crea
            // con el mínimo, y si existe se abre y se devuelve entero con el nuestro
            // añadido/actualizado. Así se preserva el resto de perfiles y de opciones; si no se
            // puede leer, no se toca.
            Dictionary<string, object> lp = null;
            if (File.Exists(ruta))
                try { lp = Util.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ruta)); }
                catch (Exception ex) { throw new InvalidDataException("launcher_profiles.json ilegible: " + ex.Message); }
            // When there is no file, a minimal structure with version 3 is created.
            if (lp == null) lp = new Dictionary<string, object> { { "profiles", new Dictionary<string, object>() }, { "settings", new Dictionary<string, object>() }, { "version", 3 } };
            if (!lp.ContainsKey("profiles") || !(lp["profiles"] is Dictionary<string, object>)) lp["profiles"] = new Dictionary<string, object>();
            var profiles = (Dictionary<string, object>)lp["profiles"];

            var ahora = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // "misania" is the key PerfilExiste searches for; an entry that is not an object is
            // replaced by a new one.
            var p = profiles.ContainsKey("misania") ? profiles["misania"] as Dictionary<string, object> : null;
            // created is set only when the entry is made, while lastUsed is refreshed on every
            // run.
            if (p == null) { p = new Dictionary<string, object> { { "created", ahora } }; profiles["misania"] = p; }
            p["name"] = "DRAVOVAN (mods)"; p["type"] = "custom"; p["lastVersionId"] = id;
            p["gameDir"] = Juego;
            p["lastUsed"] = ahora;
            // javaArgs is only set when absent, so a player's own memory settings are kept.
            if (!p.ContainsKey("javaArgs")) p["javaArgs"] = "-Xmx4G -Xms1G -XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=200 -XX:+UnlockExperimentalVMOptions -XX:+DisableExplicitGC";
            // The PNG is embedded as a base64 data URI.
            if (icono != null) p["icon"] = "data:image/png;base64," + Convert.ToBase64String(icono);

            // The backup is made only once, so it keeps the file as it was before the first run.
            if (File.Exists(ruta) && !File.Exists(ruta + ".antes-misania")) File.Copy(ruta, ruta + ".antes-misania");
            File.WriteAllText(ruta, Util.Json.Serialize(lp), new UTF8Encoding(false));
        }

        // El servidor en el listado. No se toca si ya está.
        private static void ServersDat(string f) {
            // Any failure here is swallowed, so the install still succeeds without the server
            // entry.
            try {
                // The server counts as present if the bytes, decoded as UTF-8, contain the IP text
                // anywhere.
                if (File.Exists(f) && Encoding.UTF8.GetString(File.ReadAllBytes(f)).Contains(IP)) return;
                // The new file holds only this server, so other saved servers are kept only in
                // this one-time backup.
                if (File.Exists(f) && !File.Exists(f + ".antes-misania")) File.Copy(f, f + ".antes-misania");
                using (var ms = new MemoryStream()) {
                    Action<byte> w = v => ms.WriteByte(v);
                    // Two-byte big-endian length, then the UTF-8 bytes; "ip" becomes 00 02 69 70.
                    Action<string> ws = t => { var b = Encoding.UTF8.GetBytes(t); w((byte)(b.Length >> 8)); w((byte)b.Length); ms.Write(b, 0, b.Length); };
                    // Four bytes, big-endian; 1 becomes 00 00 00 01.
                    Action<int> wi = v => { w((byte)(v >> 24)); w((byte)(v >> 16)); w((byte)(v >> 8)); w((byte)v); };
                    // Writes an unnamed root holding a list "servers" with a count of one, then
                    // the single entry.
                    w(10); ws(""); w(9); ws("servers"); w(10); wi(1);
                    w(8); ws("name"); ws("Minecraft DRAVOVAN");
                    w(8); ws("ip"); ws(IP);
                    w(1); ws("acceptTextures"); w(1);
                    // Two closing bytes: one ends the entry, one ends the root.
                    w(0); w(0);
                    File.WriteAllBytes(f, ms.ToArray());
                }
            } catch {}
        }

        // Copiar en un hilo STA aparte, sin romper nada por excepción.
        private static bool Copiar(string texto) {
            // The clipboard needs an STA thread. The call waits at most 3 seconds and returns
            // false if setting the text failed or has not finished by then.
            var ok = false;
            var t = new Thread(() => { try { System.Windows.Forms.Clipboard.SetText(texto); ok = true; } catch {} });
            t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join(3000);
            return ok;
        }
    }
}
