// Juegos: mini-lanzador. Guarda la lista de juegos en juegos.json, muestra si
// están abiertos y su carátula, y arranca cada uno con su propio lanzador.
//
// Solo responde al dueño: cuenta vinculada, Steam de este PC y dispositivo
// confirmado por el servidor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MeldeRia
{
    static class Juegos
    {
        // La única cuenta de Steam a la que se le ofrecen los juegos.
        private const string DUENO = "76561198000000001";
        // Carpeta de los datos. En producción %APPDATA%\MISANIA RUSH; el arnés
        // de pruebas la cambia para no tocar los juegos de quien prueba.
        public static string DirOverride = null;
        private static string Dir
        {
            get { return DirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MISANIA RUSH"); }
        }
        private static string Fichero { get { return Path.Combine(Dir, "juegos.json"); } }
        private static string Caratulas { get { return Path.Combine(Dir, "caratulas"); } }
        // Se cachea la respuesta del servidor durante 30 min.
        private static bool? confirmado = null;
        private static DateTime confirmadoEn = DateTime.MinValue;
        // Freno al hablar con el servidor: como mucho una vez cada 2 min; hasta
        // entonces se contesta lo último aprendido.
        private static DateTime ultimoIntento = DateTime.MinValue;
        /// <summary>
        /// One client with a 12-second timeout is shared by every cover download.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

        // ---- estado para el launcher ----
        public static async Task<object> Accion(Form f, string accion, Dictionary<string, object> d)
        {
            // Every action, including opening the folder, is refused unless the owner check
            // passes.
            var permitido = await Permitido();
            if (!permitido.Item1)
                return new Dictionary<string, object> { { "permitido", false }, { "motivo", permitido.Item2 } };
            switch (accion)
            {
                // Covers are included unless the request explicitly sends caratulas=false.
                case "jue.estado": return await Estado(!d.ContainsKey("caratulas") || Convert.ToBoolean(d["caratulas"]));
                case "jue.lanzar": return Lanzar(Convert.ToString(d.ContainsKey("id") ? d["id"] : ""));
                case "jue.anadir": return Anadir(f);
                case "jue.quitar": return Quitar(Convert.ToString(d.ContainsKey("id") ? d["id"] : ""));
                case "jue.carpeta":
                    Util.Abrir(Dir);
                    return true;
            }
            // Unknown actions return null.
            return null;
        }

        // Cuál es el Steam DE ESTE PC.
        //
        // El override existe por el mismo motivo que DirOverride: el arnés
        // necesita mirar como quien no es el dueño.
        public static Func<string> SteamLocalOverride = null;
        // Qué cuenta vinculada se mira. Con override no se pregunta al servidor.
        public static Func<string> VinculadoOverride = null;
        const ulong STEAM64_BASE = 76561197960265728UL;

        static string SteamLocal()
        {
            return SteamLocalOverride != null ? SteamLocalOverride() : SteamIdActivo();
        }

        public static string SteamIdActivo()
        {
            // 1) La cuenta activa en el registro. Solo vale mientras el cliente
            //    está abierto.
            try
            {
                object u;
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess")) u = k == null ? null : k.GetValue("ActiveUser");
                // ActiveUser holds the 32-bit account number. Adding STEAM64_BASE turns it into a
                // SteamID64, so 1 gives 76561197960265729. The (uint) cast makes a DWORD above
                // int.MaxValue, which arrives as a negative int, count as unsigned. Zero means no
                // one is logged in, so the file is checked instead.
                if (u is int && (int)u != 0) return (STEAM64_BASE + (uint)(int)u).ToString();
            }
            catch { }

            // 2) La cuenta marcada con MostRecent en loginusers.vdf.
            // 3) Si solo una recuerda entrar sola (AutoLogin), ésa.
            // 4) Si no, la de timestamp más reciente.
            var bloques = BloquesVdf();
            Func<string, string, bool> tiene = (b, k) =>
                Regex.IsMatch(b, "\"" + k + "\"\\s*\"1\"", RegexOptions.IgnoreCase);
            string id = bloques.Where(x => tiene(x.Value, "MostRecent")).Select(x => x.Key).FirstOrDefault();
            if (id != null) return id;
            var autologin = bloques.Where(x => tiene(x.Value, "AutoLogin")).Select(x => x.Key).ToList();
            // If several accounts have AutoLogin set, the choice falls through to the timestamp.
            if (autologin.Count == 1) return autologin[0];
            // A block without a timestamp sorts last. An empty file list gives null.
            return bloques.OrderByDescending(x =>
            {
                var m = Regex.Match(x.Value, "\"timestamp\"\\s*\"(\\d+)\"", RegexOptions.IgnoreCase);
                return m.Success ? long.Parse(m.Groups[1].Value) : 0L;
            }).Select(x => x.Key).FirstOrDefault();
        }

        // Bloques del .vdf como (SteamID64, texto del bloque), por orden de
        // aparición.
        public static List<KeyValuePair<string, string>> BloquesVdf()
        {
            var bloques = new List<KeyValuePair<string, string>>();
            try
            {
                string steam;
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) steam = k == null ? null : k.GetValue("SteamPath") as string;
                if (string.IsNullOrEmpty(steam)) return bloques;
                string vdf = Path.Combine(steam.Replace('/', '\\'), @"config\loginusers.vdf");
                if (!File.Exists(vdf)) return bloques;
                // Only flat blocks keyed by a 17-digit id starting with 7656119 are matched. A
                // block with nested braces is skipped.
                foreach (Match b in Regex.Matches(File.ReadAllText(vdf), @"""(7656119\d{10})""\s*\{([^{}]*)\}"))
                    bloques.Add(new KeyValuePair<string, string>(b.Groups[1].Value, b.Groups[2].Value));
            }
            catch { }
            return bloques;
        }

        // Nombre con el que el cliente guarda esa SteamID64 en PersonaName.
        public static string NombreSteam(string steamid)
        {
            // When the id is absent, the default pair has a null Value.
            string bloque = BloquesVdf().FirstOrDefault(x => x.Key == steamid).Value;
            if (bloque == null) return null;
            Match n = Regex.Match(bloque, "\"PersonaName\"\\s*\"([^\"]*)\"");
            return (n != null && n.Success) ? n.Groups[1].Value : null;
        }

        // Manda quien tiene la cuenta vinculada y el Steam de este equipo es esa
        // cuenta; además el servidor ha de confirmar que el dispositivo es suyo.
        // Sin respuesta del servidor se mantiene lo último aprendido.
        static async Task<Tuple<bool, string>> Permitido()
        {
            string vinc = VinculadoOverride != null ? VinculadoOverride() : Cuenta.SteamIdVinculado();
            // The linked account is checked before local Steam, so "cuenta" takes priority as the
            // reason.
            if (vinc != DUENO) return Tuple.Create(false, "cuenta");
            if (SteamLocal() != DUENO) return Tuple.Create(false, "steam");
            // With the override set, the server is never asked.
            if (VinculadoOverride != null) return Tuple.Create(true, "");

            // Denials are cached for 30 minutes just like approvals.
            if (confirmado.HasValue && (DateTime.UtcNow - confirmadoEn).TotalMinutes < 30)
                return Tuple.Create(confirmado.Value, confirmado.Value ? "" : "servidor");
            // While paused, a device the server has never answered for (null) counts as denied.
            if ((DateTime.UtcNow - ultimoIntento).TotalMinutes < 2)
            {
                bool ultimo = confirmado ?? false;
                return Tuple.Create(ultimo, ultimo ? "" : "servidor");
            }
            // The time is stamped before the call, so a failed or slow request also starts the
            // 2-minute pause.
            ultimoIntento = DateTime.UtcNow;

            try
            {
                var r = await Cuenta.LlamarDispositivo(HttpMethod.Get, "disp/yo", null);
                // A missing _status counts as 0. Any status other than 200, 401 or 403, and any
                // exception, leaves confirmado and confirmadoEn as they were. The last answer is
                // kept and retried once the 2-minute pause is over.
                int status = r.ContainsKey("_status") ? Convert.ToInt32(r["_status"]) : 0;
                if (status == 200)
                {
                    // A 200 grants access only if the server reports this same SteamID64. Any
                    // other id caches a denial for 30 minutes.
                    confirmado = Convert.ToString(r.ContainsKey("steamid") ? r["steamid"] : "") == DUENO;
                    confirmadoEn = DateTime.UtcNow;
                }
                else if (status == 401 || status == 403)
                {
                    confirmado = false;
                    confirmadoEn = DateTime.UtcNow;
                }
            }
            catch { }

            bool confirmada = confirmado ?? false;
            return Tuple.Create(confirmada, confirmada ? "" : "servidor");
        }

        // ---- lista ----
        // paraGuardar: quien lee para luego guardar no recibe una lista vacía de un juegos.json
        // ilegible, que la guardaría encima de los juegos que tiene.
        static List<Dictionary<string, object>> Leer(bool paraGuardar = false)
        {
            try
            {
                if (File.Exists(Fichero))
                {
                    var lista = Util.Json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Fichero, Encoding.UTF8));
                    // Entries without "id" or "ruta" are dropped from the result but stay in the
                    // file until the next Guardar.
                    if (lista != null) return lista.Where(x => x != null && x.ContainsKey("id") && x.ContainsKey("ruta")).ToList();
                }
            }
            catch (Exception e)
            {
                Arranque.Log("Juegos: juegos.json ilegible: " + e.Message);
                if (paraGuardar) throw new InvalidDataException("juegos.json ilegible: " + e.Message);
                return new List<Dictionary<string, object>>();
            }

            // Primera vez: la lista de fábrica y se guarda.
            var l = Defecto();
            Guardar(l);
            return l;
        }

        // Cada entrada en su línea para que se lea y se pueda editar.
        static void Guardar(List<Dictionary<string, object>> l)
        {
            Directory.CreateDirectory(Dir);
            // Each game is serialized separately so it lands on its own line.
            string j = "[\r\n  " + string.Join(",\r\n  ", l.Select(x => Util.Json.Serialize(x))) + "\r\n]\r\n";
            string t = Fichero + ".tmp";
            // The full text goes to .tmp first, so a failed write leaves the previous juegos.json
            // untouched.
            File.WriteAllText(t, j, new UTF8Encoding(false));
            if (File.Exists(Fichero)) File.Delete(Fichero);
            File.Move(t, Fichero);
        }

        // Un único lanzador de ruta fija, con el perfil de cada juego como
        // argumento. Quien ya tenía la lista guardada conserva la suya: esto solo
        // rige al no existir juegos.json.
        static List<Dictionary<string, object>> Defecto()
        {
            string es = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string cadena = Path.Combine(es, @"AlderixLauncher\ps\Lanzar-Perfil.ps1");
            return new List<Dictionary<string, object>>
            {
                J("tc2", "The Crew 2", "Dell + G29, sonido en la MSI. Pasa los menús y te deja en el coche (online).", cadena, new[] { "-Perfil", "tc2-dell" }, "TheCrew2", "646910"),
                J("ats", "American Truck Simulator", "Dell sin bordes, G29 configurado en el perfil, 900 grados, eje absoluto.", cadena, new[] { "-Perfil", "ats-dell" }, "amtrucks", "270880"),
                J("ets2", "Euro Truck Simulator 2", "Dell sin bordes, G29 completo en todos los perfiles, sonido a los Corsair.", cadena, new[] { "-Perfil", "ets2-dell" }, "eurotrucks2", "227300"),
            };
        }

        static Dictionary<string, object> J(string id, string nombre, string desc, string ruta, string[] args, string proceso, string appid)
        {
            return new Dictionary<string, object> {
                { "id", id }, { "nombre", nombre }, { "desc", desc }, { "ruta", ruta },
                { "args", args }, { "proceso", proceso }, { "steam_appid", appid },
                { "caratula", "" } };
        }

        static async Task<object> Estado(bool conCaratulas)
        {
            var l = Leer();
            var res = new List<object>();
            foreach (var j in l)
            {
                string proceso = Convert.ToString(j.ContainsKey("proceso") ? j["proceso"] : "");
                bool abierto = false;
                if (proceso != "")
                {
                    // GetProcessesByName wants the name without ".exe". A lookup error reads as
                    // "not open".
                    try { abierto = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(proceso)).Length > 0; }
                    catch { }
                }
                string ruta = Convert.ToString(j["ruta"]);
                res.Add(new Dictionary<string, object> {
                    { "id", j["id"] },
                    { "nombre", j.ContainsKey("nombre") ? j["nombre"] : j["id"] },
                    { "desc", j.ContainsKey("desc") ? j["desc"] : "" },
                    { "abierto", abierto },
                    { "existe", File.Exists(ruta) || Regex.IsMatch(ruta, @"^[a-z]+://", RegexOptions.IgnoreCase) },
                    { "caratula", conCaratulas ? await Caratula(j) : null } });
            }
            return new Dictionary<string, object> { { "permitido", true }, { "juegos", res } };
        }

        // Carátula en data:URL. Manda la propia del juego (campo "caratula") si
        // existe, si no el póster 600×900 de Steam ya cacheado, y si no se baja.
        // Se cachea en la carpeta caratulas.
        static async Task<string> Caratula(Dictionary<string, object> j)
        {
            try
            {
                // The id is reduced to filename-safe characters. Ids such as "a b" and "a_b" end
                // up sharing one cached cover.
                string id = Regex.Replace(Convert.ToString(j["id"]), @"[^A-Za-z0-9_-]", "_");
                string propia = Convert.ToString(j.ContainsKey("caratula") ? j["caratula"] : "");
                string f = null;
                if (propia != "" && File.Exists(propia)) f = propia;
                else
                {
                    string appid = Convert.ToString(j.ContainsKey("steam_appid") ? j["steam_appid"] : "");
                    // The cache is keyed by id, not appid. Changing steam_appid keeps the old
                    // cover until this file is deleted.
                    string cache = Path.Combine(Caratulas, id + ".jpg");
                    if (File.Exists(cache)) f = cache;
                    else if (Regex.IsMatch(appid, @"^\d{1,9}$"))
                    {
                        var urls = new[] { "https://cdn.cloudflare.steamstatic.com/steam/apps/" + appid + "/library_600x900.jpg",
                                           "https://cdn.cloudflare.steamstatic.com/steam/apps/" + appid + "/header.jpg" };
                        foreach (var u in urls)
                        {
                            try
                            {
                                byte[] d = await Http.GetByteArrayAsync(u);
                                // A download is kept only if it is over 1000 bytes, under 3 MiB
                                // and starts with the JPEG marker FF D8. Otherwise the header
                                // image is tried next.
                                if (d.Length > 1000 && d.Length < 3 * 1024 * 1024 && d[0] == 0xFF && d[1] == 0xD8)
                                {
                                    Directory.CreateDirectory(Caratulas);
                                    File.WriteAllBytes(cache, d);
                                    f = cache;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                }
                if (f == null) return "";
                byte[] b = File.ReadAllBytes(f);
                // The 3 MiB cap applies to a game's own cover as well.
                if (b.Length > 3 * 1024 * 1024) return "";
                string ext = Path.GetExtension(f).ToLowerInvariant();
                // Any extension other than .png or .webp is labelled as JPEG.
                string mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : "image/jpeg";
                return "data:" + mime + ";base64," + Convert.ToBase64String(b);
            }
            catch { return ""; }
        }

        // Las rutas con espacios van entre comillas.
        static string Q(string a)
        {
            a = a ?? "";
            // A value made only of these characters is left bare. Anything else, including an
            // empty string, is quoted and its inner quotes get a backslash. For example, C:\x.exe
            // stays as it is, and My Game becomes "My Game".
            if (a != "" && Regex.IsMatch(a, @"^[A-Za-z0-9_\-.:\\/]+$")) return a;
            return "\"" + a.Replace("\"", "\\\"") + "\"";
        }

        public static ProcessStartInfo ComoLanzar(Dictionary<string, object> j)
        {
            string ruta = Convert.ToString(j["ruta"]);
            // "args" is used only when it is a list. A plain string is ignored and the game starts
            // without arguments.
            var args = j.ContainsKey("args") && j["args"] is IEnumerable && !(j["args"] is string)
                ? ((IEnumerable)j["args"]).Cast<object>().Select(Convert.ToString).ToList()
                : new List<string>();
            string resto = string.Join(" ", args.Select(Q));
            string ext = Path.GetExtension(ruta).ToLowerInvariant();
            // If the file is missing, as with a URL, the working folder falls back to Documents.
            string dir = File.Exists(ruta) ? Path.GetDirectoryName(ruta) : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);

            if (ext == ".ps1")
                return new ProcessStartInfo(Path.Combine(sys, @"WindowsPowerShell\v1.0\powershell.exe"),
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Q(ruta) + " " + resto)
                    { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = dir };
            if (ext == ".vbs")
                return new ProcessStartInfo(Path.Combine(sys, "wscript.exe"), Q(ruta) + " " + resto)
                    { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir };
            if (ext == ".bat" || ext == ".cmd")
                return new ProcessStartInfo(Path.Combine(sys, "cmd.exe"), "/c \"" + Q(ruta) + " " + resto + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = dir };
            // .exe suelto o acceso directo: lo abre la shell.
            return new ProcessStartInfo(ruta, resto) { UseShellExecute = true, WorkingDirectory = dir };
        }

        static object Lanzar(string id)
        {
            var l = Leer();
            // With duplicate ids, only the first entry is launched.
            var j = l.FirstOrDefault(x => Convert.ToString(x["id"]) == id);
            if (j == null) return Error("ese juego no está en tu lista");
            string ruta = Convert.ToString(j["ruta"]);
            if (!File.Exists(ruta) && !Regex.IsMatch(ruta, @"^[a-z]+://", RegexOptions.IgnoreCase))
                return Error("no encuentro el lanzador: " + ruta);
            string proceso = Convert.ToString(j.ContainsKey("proceso") ? j["proceso"] : "");
            // If the process lookup fails, the launch goes ahead anyway.
            try { if (proceso != "" && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(proceso)).Length > 0) return Error("ya está abierto"); }
            catch { }
            try
            {
                Process.Start(ComoLanzar(j));
                Arranque.Log("Juegos: lanzado " + id);
                return new Dictionary<string, object> { { "ok", true } };
            }
            catch (Exception e) { return Error(e.Message); }
        }

        // ---- añadir a mano ----
        static object Anadir(Form f)
        {
            using (var d = new OpenFileDialog { Title = "Elige el juego o su lanzador (.exe, acceso directo, .ps1, .vbs, .bat)",
                Filter = "Juegos y lanzadores|*.exe;*.lnk;*.url;*.ps1;*.vbs;*.bat;*.cmd|Todos|*.*",
                DereferenceLinks = false })   // queremos el .lnk, no lo que apunta
            {
                if (d.ShowDialog(f) != DialogResult.OK) return new Dictionary<string, object> { { "ok", false } };
                var l = Leer(true);
                string nombre = Path.GetFileNameWithoutExtension(d.FileName);
                string ext = Path.GetExtension(d.FileName).ToLowerInvariant();
                l.Add(new Dictionary<string, object> {
                    { "id", "p" + DateTime.Now.Ticks.ToString("x") }, { "nombre", nombre }, { "desc", "Añadido a mano" },
                    { "ruta", d.FileName }, { "args", new string[] { } },
                    { "proceso", ext == ".exe" ? Path.GetFileNameWithoutExtension(d.FileName) : "" },
                    { "steam_appid", "" }, { "caratula", "" } });
                Guardar(l);
                return new Dictionary<string, object> { { "ok", true }, { "nombre", nombre } };
            }
        }

        static object Quitar(string id)
        {
            var l = Leer();
            // Every entry with that id is removed. The file is rewritten only if something
            // matched.
            int quitados = l.RemoveAll(x => Convert.ToString(x["id"]) == id);
            if (quitados > 0) Guardar(l);
            return new Dictionary<string, object> { { "ok", quitados > 0 } };
        }

        static Dictionary<string, object> Error(string t)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", t } };
        }
    }
}
