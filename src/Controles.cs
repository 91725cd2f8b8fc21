/*
 * Reads and edits the game's controls.ini and ff_post_process.ini for a host that calls Accion or
 * Nube with an action name and an argument dictionary, and answers with dictionaries. Every write
 * goes through Escribir. While the game process runs, the new text is parked in a pending folder,
 * and a 5-second timer started by Iniciar moves it into the config folder once the game closes,
 * backing up the old file first. Reads go through Ruta, so pending text always wins over the live
 * file. Detected HID devices are matched against TABLA to pick the user's wheel, which
 * AplicarPreset uses to remap a preset's JOY indices. A second timer streams live device state to
 * the host while the owner window is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MeldeRia
{
    /// <summary>
    /// Editor de controles de Assetto Corsa. Escribe <cfg>/controls.ini y
    /// <cfg>/ff_post_process.ini, con dos reglas:
    ///
    ///  1) Si AC está abierto, no se toca lo de dentro del juego: la versión
    ///     nueva se posa en <Datos>/pendiente/ y el vigía de Iniciar la mete en
    ///     <cfg> cuando AC cierra, guardando antes una copia de lo que estaba
    ///     (se conservan las 15 más recientes).
    ///
    ///  2) Al aplicar un preset se llevan sus JOY al volante del usuario. Con
    ///     «mantener mis pedales», en [THROTTLE]/[BRAKES]/[CLUTCH]/[STEER] se
    ///     conservan los JOY/AXLE/MIN/MAX/SCALE del usuario si ya tenía eje, y
    ///     del perfil solo se copia el resto de claves y los botones.
    /// </summary>
    internal static class Controles
    {
        /// <summary>
        /// Name of the built-in profile. CrearPerfilDefecto writes it once if it is missing, and
        /// BorrarPerfil refuses to delete it.
        /// </summary>
        private const string PERFIL_DEF = "MISANIA G29";
        /// <summary>
        /// Prefix that JoyVolante matches against PGUIDn values and that CrearPerfilDefecto writes
        /// as PGUID0. It puts the PID before the VID, the same order JoyVolante builds from a
        /// Modelo.
        /// </summary>
        private const string G29_GUID = "C24F046D";

        /// <summary>
        /// When non-null, these paths replace the config and data folders that Cfg and Datos would
        /// otherwise resolve.
        /// </summary>
        public static string CfgOverride;
        public static string DatosOverride;
        /// <summary>
        /// JuegoPrueba replaces the process check and DetectarPrueba replaces the HID scan, so the
        /// logic can run without the game or any device present.
        /// </summary>
        public static Func<bool> JuegoPrueba;
        public static Func<List<Modelo>> DetectarPrueba;

        /// <summary>
        /// HID handle for the live view. It is created lazily on a tick when the owner form is
        /// active, and disposed when the form loses focus or Parar runs.
        /// </summary>
        private static VolanteHid hid;
        /// <summary>
        /// reloj drives the live view every 33 ms and vigilaPend polls pending files every 5 s.
        /// Both are WinForms timers, so their ticks run on the UI thread and do not overlap the
        /// action handlers there.
        /// </summary>
        private static System.Windows.Forms.Timer reloj;
        private static System.Windows.Forms.Timer vigilaPend;
        /// <summary>
        /// Time of the last ctl.vivo call. The live timer stops itself when this is more than 3
        /// seconds old, so the host must keep calling it to keep the stream running.
        /// </summary>
        private static DateTime ultimoLatido;
        /// <summary>
        /// Host callback captured on every Accion call and used by AplicarPendiente and Mandar to
        /// push events with id 0. It stays null until Accion has run once, and events are silently
        /// skipped until then.
        /// </summary>
        private static Action<object> enviar;
        /// <summary>
        /// Mandar's deduplication state: how many identical ticks have been skipped since the last
        /// send, and the JSON of that send.
        /// </summary>
        private static int vueltasSinEnvio;
        private static string ultimoEnvio = "";

        /// <summary>
        /// The two files treated as a pair by the pending, discard and restore logic.
        /// </summary>
        private static readonly string[] Gestionados = { "controls.ini", "ff_post_process.ini" };

        private static string Cfg
        {
            // Resolution order is the test override, then the folder configured elsewhere in the
            // app, then the cfg folder under the user's Documents.
            get { return CfgOverride ?? Principal.CfgDir ?? Util.Documentos("Assetto Corsa\\cfg"); }
        }

        private static string Datos
        {
            get { return DatosOverride ?? Util.Datos; }
        }

        private static string Pend
        {
            // Staging folder for writes made while the game runs. A file here shadows the live
            // copy in Ruta until the watcher applies it or the user discards it.
            get { return Path.Combine(Datos, "pendiente"); }
        }

        private static string Setups
        {
            // Saved-profile folder inside the config folder. Profiles, imports, cloud downloads
            // and preset copies all land here as *.ini files.
            get { return Path.Combine(Cfg, "controllers\\savedsetups"); }
        }

        public static void Iniciar()
        {
            // Idempotent. Accion calls this on every request, and only the first call creates and
            // starts the timer.
            if (vigilaPend != null) return;
            vigilaPend = new System.Windows.Forms.Timer { Interval = 5000 };
            vigilaPend.Tick += (s, e) =>
            {
                try
                {
                    // Exceptions are logged rather than rethrown, so one failed copy does not stop
                    // the timer. Any staged file that was not deleted is retried on the next tick.
                    AplicarPendiente();
                }
                catch (Exception ex)
                {
                    Arranque.Log("Controles pendiente: " + ex.Message);
                }
            };
            vigilaPend.Start();
        }

        public static bool JuegoAbierto()
        {
            // A process named acs or acs_x86 means the game is open. The check is repeated on
            // every write and in every snapshot rather than cached.
            if (JuegoPrueba != null) return JuegoPrueba();
            return Process.GetProcessesByName("acs").Length > 0 || Process.GetProcessesByName("acs_x86").Length > 0;
        }

        private static bool HayPendiente()
        {
            // True if either managed file is staged, even when the other one is not.
            return Gestionados.Any(f => File.Exists(Path.Combine(Pend, f)));
        }

        private static string AplicarPendiente()
        {
            // Returns without doing anything while the game runs, so staged files wait for a later
            // tick. The returned stamp is null in that case.
            if (!HayPendiente() || JuegoAbierto()) return null;
            // One timestamp serves both files, so their backups share a suffix. Restaurar relies
            // on this to restore ff_post_process.ini together with the matching controls.ini.
            string sello = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            foreach (string f in Gestionados)
            {
                string pend = Path.Combine(Pend, f);
                if (!File.Exists(pend)) continue;
                string real = Path.Combine(Cfg, f);
                // The live file is backed up before it is overwritten. Deleting the staged copy
                // afterwards stops the next tick from applying it a second time.
                Copia(real, sello);
                File.Copy(pend, real, true);
                File.Delete(pend);
            }
            // Tells the host that the staged changes are now live so it can refresh its view.
            if (enviar != null)
                enviar(new Dictionary<string, object> { { "id", 0 }, { "evento", "ctlAplicado" }, { "datos", true } });
            return sello;
        }

        /// <summary>
        /// Single entry point for synchronous actions. It stores the host callback and makes sure
        /// the pending watcher is running before dispatching on the action name. Most branches
        /// return the Leer snapshot, so the host can redraw from one result shape. The profile
        /// actions require d to contain nombre, and a missing key throws.
        /// </summary>
        public static object Accion(Form dueno, string accion, Dictionary<string, object> d, Action<object> enviarEvento)
        {
            enviar = enviarEvento;
            Iniciar();
            switch (accion)
            {
                case "ctl.leer":          return Leer();
                case "ctl.vivo":
                    // A missing on key counts as off, which stops the live stream.
                    Vivo(dueno, d.ContainsKey("on") && Convert.ToBoolean(d["on"]));
                    return true;
                case "ctl.guardar":       return Guardar(d);
                case "ctl.perfiles":      return Perfiles();
                case "ctl.guardarPerfil": return GuardarPerfil(Convert.ToString(d["nombre"]));
                case "ctl.cargarPerfil":  return CargarPerfil(Convert.ToString(d["nombre"]));
                case "ctl.borrarPerfil":  return BorrarPerfil(Convert.ToString(d["nombre"]));
                case "ctl.restaurar":     return Restaurar();
                // Staged files are deleted without a backup, and the live files stay as they were.
                case "ctl.descartar":
                    foreach (string f in Gestionados)
                    {
                        try { File.Delete(Path.Combine(Pend, f)); } catch { }
                    }
                    return Leer();
                case "ctl.exportar":      return Exportar(dueno);
                case "ctl.importar":      return Importar(dueno);
                case "ctl.carpeta":
                    Util.Abrir(Setups);
                    return true;
                default:                  return Error("accion desconocida");
            }
        }

        /// <summary>Nube de presets.</summary>
        public static async Task<object> Nube(string accion, Dictionary<string, object> d)
        {
            switch (accion)
            {
                case "ctl.nubeSubir":      return await SubirDispositivo(d);
                case "ctl.nubePresets":    return await PresetsLista(d);
                case "ctl.nubeAplicar":    return await PresetAplicar(d);
                case "ctl.nubeCompartir":  return await PresetsCompartir(d);
                case "ctl.nubeVotar":
                case "ctl.nubeBorrarPreset":
                    return await PresetsAccion(accion, d);
                case "ctl.nubeBajar":      return await BajarDispositivo(d);
                default:                   return Error("accion desconocida");
            }
        }

        /// <summary>Sube el controls.ini a la nube, ligado al dispositivo.</summary>
        private static async Task<Dictionary<string, object>> SubirDispositivo(Dictionary<string, object> d)
        {
            // Ruta reads the pending copy if one exists, so the upload is the text the game will
            // get next rather than the text it has now.
            string ini = File.Exists(Ruta("controls.ini")) ? File.ReadAllText(Ruta("controls.ini")) : null;
            if (ini == null) return Error("No encuentro controls.ini");
            // The cap is 64 * 1024 = 65,536 bytes counted in UTF-8 bytes, not characters.
            // Downloads, presets and shares use the same limit.
            if (Encoding.UTF8.GetByteCount(ini) > 64 * 1024) return Error("controls.ini pasa de 64 KB");
            var r = await Cuenta.LlamarDispositivo(HttpMethod.Post, "disp/controles",
                new Dictionary<string, object> { { "ini", ini } });
            // Cuenta results carry the HTTP status under _status. Any status other than 200
            // becomes an error that uses the server's message when one is present.
            if ((int)r["_status"] != 200)
                return Error(r.ContainsKey("error") ? Convert.ToString(r["error"]) : "no se pudo subir");
            var o = Leer(); o["msg"] = "✓ Tus controles están en la nube (tu cuenta de Steam)"; return o;
        }

        private static async Task<Dictionary<string, object>> PresetsLista(Dictionary<string, object> d)
        {
            // Con sesión, desde el dispositivo. Sin ella, público.
            Dictionary<string, object> r = Cuenta.Enlazada() ? await Cuenta.LlamarDispositivo(HttpMethod.Get, "presets/lista", null) : null;
            // Falls back to the public endpoint when the account is not linked (r is null) or the
            // device call answers 401, so an expired link still shows the library.
            if (r == null || (int)r["_status"] == 401) r = await Cuenta.LlamarPublico(HttpMethod.Get, "presets/lista", null);
            if ((int)r["_status"] != 200) return Error(r.ContainsKey("error") ? Convert.ToString(r["error"]) : "no se pudo leer la biblioteca");
            // enlazada tells the host which kind of listing it received.
            r["ok"] = true; r["enlazada"] = Cuenta.Enlazada();
            return r;
        }

        private static async Task<Dictionary<string, object>> PresetAplicar(Dictionary<string, object> d)
        {
            // id is required and must convert to an int.
            int id = Convert.ToInt32(d["id"]);
            var r = await Cuenta.LlamarPublico(HttpMethod.Get, "presets/ver?id=" + id, null);
            if ((int)r["_status"] != 200)
                return Error(r.ContainsKey("error") ? Convert.ToString(r["error"]) : "no se pudo traer el preset");
            string ini = Convert.ToString(r["ini"]);
            // The text must be non-empty, at most 64 KB, and contain a [STEER] or [CONTROLLERS]
            // header. This is a quick shape check, not a full parse.
            if (string.IsNullOrEmpty(ini) || Encoding.UTF8.GetByteCount(ini) > 64 * 1024 || (!ini.Contains("[STEER]") && !ini.Contains("[CONTROLLERS]")))
                return Error("Ese preset no es un controls.ini válido");
            bool mantener = d.ContainsKey("mantenerPedales") && Convert.ToBoolean(d["mantenerPedales"]);
            // The preset is applied before its use is reported, and the report is wrapped in an
            // empty catch. A failed report therefore never blocks or undoes the applied preset.
            var res = AplicarPreset(ini, Convert.ToString(r["nombre"]), mantener);
            try
            {
                // El uso se cuenta con sesión desde el dispositivo y, sin ella, en público.
                if (Cuenta.Enlazada()) await Cuenta.LlamarDispositivo(HttpMethod.Post, "presets/uso", new Dictionary<string, object> { { "id", id } });
                else await Cuenta.LlamarPublico(HttpMethod.Post, "presets/uso", new Dictionary<string, object> { { "id", id } });
            }
            catch {}
            return res;
        }

        private static async Task<Dictionary<string, object>> PresetsCompartir(Dictionary<string, object> d)
        {
            // Se comparte sin la sección del launcher ni los __IGUID.
            string ini = File.Exists(Ruta("controls.ini")) ? IniParaCompartir(File.ReadAllText(Ruta("controls.ini"))) : null;
            if (ini == null) return Error("No encuentro controls.ini");
            if (Encoding.UTF8.GetByteCount(ini) > 64 * 1024) return Error("controls.ini pasa de 64 KB");
            // Detection only labels the share. The file's own INPUT_METHOD decides first when it
            // names the gamepad or keyboard method.
            var mejor = Mejor();
            var tmp = Ini.DeTexto(ini);
            tmp.Seccion("HEADER").TryGetValue("INPUT_METHOD", out string im);
            // Example: INPUT_METHOD=KEYBOARD gives family teclado and name Teclado. WHEEL with a
            // detected table device gives that row's family and its brand plus model. WHEEL with
            // nothing detected gives otro and Volante. X360 gives family xbox, and the name is the
            // fixed XInput label unless the detected device is a gamepad.
            string familia = (im ?? "").ToUpperInvariant() == "X360" ? "xbox"
                           : (im ?? "").ToUpperInvariant() == "KEYBOARD" ? "teclado"
                           : (mejor != null ? mejor.Familia : "otro");
            string nom = familia == "teclado" ? "Teclado"
                       : (familia == "xbox" && (mejor == null || mejor.Tipo != "mando")) ? "Mando Xbox (XInput)"
                       : (mejor != null ? mejor.Marca + " " + mejor.Nombre : "Volante");
            // Publishes through the device endpoint, so sharing needs a linked account. The
            // server's actualizado flag chooses between the updated and newly-shared messages.
            var r = await Cuenta.LlamarDispositivo(HttpMethod.Post, "presets/publicar", new Dictionary<string, object> {
                { "ini", ini },
                { "nombre", Convert.ToString(d.ContainsKey("nombre") ? d["nombre"] : "") },
                { "descripcion", Convert.ToString(d.ContainsKey("descripcion") ? d["descripcion"] : "") },
                { "volante", familia },
                { "volante_nombre", nom },
            });
            if ((int)r["_status"] != 200)
                return Error(r.ContainsKey("error") ? Convert.ToString(r["error"]) : "no se pudo compartir");
            return new Dictionary<string, object> {
                { "ok", true }, { "id", r.ContainsKey("id") ? r["id"] : 0 },
                { "msg", r.ContainsKey("actualizado") ? "✓ Actualizada tu configuración compartida" : "✓ Compartida en la biblioteca: ya la pueden usar los demás" } };
        }

        /// <summary>voto / borrar un preset compartido.</summary>
        private static async Task<Dictionary<string, object>> PresetsAccion(string accion, Dictionary<string, object> d)
        {
            // id is required. Both votes and deletions send it as an int.
            var body = new Dictionary<string, object> { { "id", Convert.ToInt32(d["id"]) } };
            // The vote is sent as 1 or 0, and a missing voto counts as 0.
            if (accion == "ctl.nubeVotar") body["voto"] = (d.ContainsKey("voto") && Convert.ToBoolean(d["voto"])) ? 1 : 0;
            var r = await Cuenta.LlamarDispositivo(HttpMethod.Post, accion == "ctl.nubeVotar" ? "presets/votar" : "presets/borrar", body);
            if ((int)r["_status"] != 200)
                return Error(r.ContainsKey("error") ? Convert.ToString(r["error"]) : "no se pudo");
            // The server's own fields pass through to the host, minus the internal status key.
            r.Remove("_status"); r["ok"] = true; return r;
        }

        private static async Task<Dictionary<string, object>> BajarDispositivo(Dictionary<string, object> d)
        {
            var r = await Cuenta.LlamarDispositivo(HttpMethod.Get, "disp/controles", null);
            if ((int)r["_status"] != 200)
                return Error(r.ContainsKey("error") ? Convert.ToString(r["error"]) : "no se pudo traer");
            string ini = Convert.ToString(r["ini"]);
            if (string.IsNullOrEmpty(ini) || Encoding.UTF8.GetByteCount(ini) > 64 * 1024 || (!ini.Contains("[STEER]") && !ini.Contains("[CONTROLLERS]")))
                return Error("Lo que hay en la nube no es un controls.ini válido");
            // Va a la biblioteca con copia antes (Escribir) y queda como perfil suelto.
            Directory.CreateDirectory(Setups);
            // The cloud text is also saved as a fixed-name profile, overwriting any earlier one.
            // Escribir then backs up and replaces controls.ini, or stages it while the game runs.
            File.WriteAllText(Path.Combine(Setups, "Nube Steam.ini"), ini, new UTF8Encoding(false));
            Escribir("controls.ini", ini);
            var o = Leer();
            // The game check is repeated here, so the message matches whichever path Escribir just
            // took.
            o["msg"] = JuegoAbierto() ? "Controles de la nube preparados: se aplican al cerrar el juego"
                                      : "✓ Controles traídos de la nube (copia de los tuyos guardada)";
            return o;
        }

        /// <summary>
        /// The path every reader should use: the staged copy when one exists, otherwise the live
        /// file. This way edits and the UI always build on the newest text.
        /// </summary>
        private static string Ruta(string f)
        {
            string pend = Path.Combine(Pend, f);
            return File.Exists(pend) ? pend : Path.Combine(Cfg, f);
        }

        /// <summary>
        /// Builds the snapshot that most actions return. It holds both files as section maps, the
        /// wheel's JOY slot, game and pending status, the backup count, the profiles, and the
        /// detected devices. ok reflects only whether the live controls.ini exists, not the staged
        /// one.
        /// </summary>
        private static Dictionary<string, object> Leer()
        {
            var ctl = Ini.Cargar(Ruta("controls.ini"));
            var ff = Ini.Cargar(Ruta("ff_post_process.ini"));
            // Runs here so the profile list in this snapshot already includes the default profile
            // the first time.
            CrearPerfilDefecto();
            var secsCtl = new Dictionary<string, object>();
            foreach (string s in ctl.Secciones()) secsCtl[s] = ctl.Seccion(s);
            var secsFf = new Dictionary<string, object>();
            foreach (string s in ff.Secciones()) secsFf[s] = ff.Seccion(s);
            var lista = Detectar();
            var mejor = Mejor(lista);
            return new Dictionary<string, object> {
                { "ok", File.Exists(Path.Combine(Cfg, "controls.ini")) },
                { "cfg", Cfg },
                { "ini", secsCtl },
                { "ff", secsFf },
                { "joy", JoyVolante(ctl, mejor) },
                { "juego", JuegoAbierto() },
                { "pendiente", HayPendiente() },
                { "copias", Copias().Count },
                { "perfiles", Perfiles() },
                { "dispositivo", mejor == null ? null : mejor.Dic() },
                { "dispositivos", lista.Select(x => (object)x.Dic()).ToList() } };
        }

        /// <summary>
        /// Lookup without a Modelo. JoyVolante then skips both the device GUID match and the STEER
        /// fallback, and only tests the G29_GUID prefix or a CON name containing G29.
        /// </summary>
        private static int JoyG29(Ini ini)
        {
            return JoyVolante(ini, null);
        }

        /// <summary>
        /// Returns the CONTROLLERS slot from 0 to 7 that holds the user's wheel, or -1. It tries,
        /// in order, a PGUID starting with the wheel's PID+VID, then the built-in prefix or name,
        /// then, for a detected wheel, STEER's JOY if that slot has a CONn entry. Example: Vid 046D
        /// and Pid C262 give C262046D, which matches PGUID2=C262046D-... and returns 2.
        /// </summary>
        private static int JoyVolante(Ini ini, Modelo m)
        {
            var con = ini.Seccion("CONTROLLERS");
            // Only wheel-type models get a GUID. A gamepad model falls straight through to the
            // name test.
            string guid = m != null && m.Tipo == "volante" ? (m.Pid + m.Vid).ToUpperInvariant() : null;
            if (guid != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    con.TryGetValue("PGUID" + i, out string pg);
                    if ((pg ?? "").ToUpperInvariant().StartsWith(guid)) return i;
                }
            }
            for (int i = 0; i < 8; i++)
            {
                con.TryGetValue("CON" + i, out string nom);
                con.TryGetValue("PGUID" + i, out string pg);
                if ((pg ?? "").ToUpperInvariant().StartsWith(G29_GUID) || (nom ?? "").ToUpperInvariant().Contains("G29")) return i;
            }
            // The last resort trusts the existing steering binding, but only for a detected wheel
            // and only when the slot it names is declared.
            if (guid != null && ini.Seccion("STEER").TryGetValue("JOY", out string joy) && int.TryParse(joy, out int n) && n >= 0 && con.ContainsKey("CON" + n))
                return n;
            return -1;
        }

        /// <summary>
        /// Looks up TABLA by exact VID and PID first, then by VID alone on a row whose PID is *; a
        /// wildcard hit is marked not Conocido. A device with no row is kept only when uso is 4 (a
        /// 900-degree volante) or 5 (a gamepad). Any other uso returns null, so the device is
        /// ignored.
        /// </summary>
        public static Modelo Identificar(string vid, string pid, int uso)
        {
            vid = (vid ?? "").ToUpperInvariant();
            pid = (pid ?? "").ToUpperInvariant();
            // Both sides are compared in upper case, and TABLA stores upper-case hex, so
            // lower-case input still matches.
            string[] fila = TABLA.FirstOrDefault(t => t[0] == vid && t[1] == pid)
                         ?? TABLA.FirstOrDefault(t => t[0] == vid && t[1] == "*");
            if (fila != null)
            {
                return new Modelo
                {
                    Vid = vid, Pid = pid, Marca = fila[2], Nombre = fila[3], Familia = fila[4], Preset = fila[5],
                    Tipo = fila[6], Grados = int.Parse(fila[7]), Conocido = fila[1] != "*"
                };
            }
            if (uso != 4 && uso != 5) return null;
            bool mando = uso == 5;
            return new Modelo
            {
                Vid = vid, Pid = pid, Marca = "Desconocido",
                Nombre = (mando ? "mando" : "volante/joystick") + " " + vid + ":" + pid,
                Familia = mando ? "xbox" : "otro", Preset = mando ? "xbox" : "", Tipo = mando ? "mando" : "volante",
                Grados = mando ? 0 : 900, Conocido = false
            };
        }

        public static List<Modelo> Detectar()
        {
            // The test hook bypasses the HID scan completely.
            if (DetectarPrueba != null) return DetectarPrueba();
            var lista = new List<Modelo>();
            foreach (var dispositivo in VolanteHid.Lista())
            {
                // Each device's Item1 must contain VID_xxxx&PID_xxxx, and entries without it are
                // skipped. Repeated VID/PID pairs are dropped, so each pair appears once in the
                // list.
                var mt = RE_VIDPID.Match(dispositivo.Item1);
                if (!mt.Success) continue;
                var m = Identificar(mt.Groups[1].Value, mt.Groups[2].Value, dispositivo.Item2);
                if (m != null && !lista.Any(o => o.Vid == m.Vid && o.Pid == m.Pid)) lista.Add(m);
            }
            return lista;
        }

        /// <summary>
        /// Ranking score: 4 for a volante and 2 for anything else, plus 1 for an exact table row.
        /// Example: a wildcard-matched base scores 4, a known wheel 5, a known gamepad 3, and an
        /// unknown gamepad 2.
        /// </summary>
        private static int Puntos(Modelo m)
        {
            if (m == null) return 0;
            return (m.Tipo == "volante" ? 4 : 2) + (m.Conocido ? 1 : 0);
        }

        public static Modelo Mejor()
        {
            return Mejor(Detectar());
        }

        private static Modelo Mejor(List<Modelo> l)
        {
            // OrderByDescending is stable, so ties keep detection order. An empty list gives null.
            return l.OrderByDescending(Puntos).FirstOrDefault();
        }

        /// <summary>
        /// Merges a preset into the user's current controls.ini instead of replacing it. It finds
        /// the user's wheel slot (adding one if needed), remaps every JOY value from the preset's
        /// slots to the user's, and copies each section except those in NO_COPIAR. It then unbinds
        /// user buttons that now collide. The result goes through Escribir and is also saved as a
        /// profile.
        /// </summary>
        public static Dictionary<string, object> AplicarPreset(string txt, string nombre, bool mantenerPedales)
        {
            var preset = Ini.DeTexto(txt);
            var mio = Ini.Cargar(Ruta("controls.ini"));
            var vol = Mejor();
            var notas = new List<string>();
            preset.Seccion("HEADER").TryGetValue("INPUT_METHOD", out string metodo);
            // A preset without INPUT_METHOD is treated as WHEEL.
            metodo = (metodo ?? "WHEEL").ToUpperInvariant();
            int miJoy = JoyVolante(mio, vol);
            var misCon = mio.Seccion("CONTROLLERS");
            var susCon = preset.Seccion("CONTROLLERS");
            // Only wheel presets need a wheel slot. Gamepad and keyboard presets keep miJoy as
            // found, even if it is -1.
            if (metodo == "WHEEL" && miJoy < 0)
            {
                if (vol != null && vol.Tipo == "volante")
                {
                    miJoy = 0;
                    while (misCon.ContainsKey("CON" + miJoy) && miJoy < 8) miJoy++;
                    mio.Poner("CONTROLLERS", "CON" + miJoy, vol.Marca + " " + vol.Nombre);
                    mio.Poner("CONTROLLERS", "PGUID" + miJoy, vol.Pid + vol.Vid + "-0000-0000-0000-504944564944");
                    notas.Add("añadido tu " + vol.Marca + " " + vol.Nombre + " como JOY " + miJoy);
                }
                else
                {
                    // With no wheel detected, JOY 0 is assumed and the user's CONTROLLERS section
                    // is left unchanged.
                    miJoy = 0;
                    notas.Add("no detecto ningún volante: se usa JOY 0");
                }
            }
            int suJoy;
            // The preset's steering JOY is taken as its wheel slot. A missing or non-numeric value
            // means 0.
            if (!preset.Seccion("STEER").TryGetValue("JOY", out string joyPreset) || !int.TryParse(joyPreset, out suJoy))
                suJoy = 0;

            // Lleva un JOY del preset al dispositivo equivalente del usuario.
            Func<string, string> mapear = v =>
            {
                // Non-numeric or negative values such as -1 pass through unchanged, so unbound
                // entries stay unbound.
                if (!int.TryParse(v, out int n) || n < 0) return v;
                // The preset's wheel always maps to the user's wheel slot, whatever device names
                // either side uses.
                if (n == suJoy) return miJoy.ToString();
                // Other preset devices match a user slot by equal CON name, ignoring case, or by
                // the first 8 PGUID characters. Example: preset slot 1 with PGUID C24F046D-...
                // maps to the user slot whose PGUID starts with C24F046D. If nothing matches, the
                // user's wheel slot is used.
                susCon.TryGetValue("CON" + n, out string nom);
                susCon.TryGetValue("PGUID" + n, out string pg);
                for (int i = 0; i < 8; i++)
                {
                    misCon.TryGetValue("CON" + i, out string miNom);
                    misCon.TryGetValue("PGUID" + i, out string miPg);
                    if ((nom != null && string.Equals(nom, miNom, StringComparison.OrdinalIgnoreCase))
                        || (pg != null && miPg != null && pg.Length >= 8 && miPg.StartsWith(pg.Substring(0, 8), StringComparison.OrdinalIgnoreCase)))
                        return i.ToString();
                }
                return miJoy.ToString();
            };

            var pedales = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "THROTTLE", "BRAKES", "CLUTCH" };
            // Sections in NO_COPIAR keep the user's own device list and the launcher and extra
            // data.
            var secsP = preset.Secciones().Where(s => !NO_COPIAR.Contains(s)).ToList();
            var usados = new HashSet<string>();
            foreach (string sec in secsP)
            {
                var suya = preset.Seccion(sec);
                // The user's axis binding is kept only in wheel mode, only for the three pedal
                // sections and STEER, and only when the user's section already has an AXLE key.
                // Otherwise the preset's values are copied.
                bool conservar = mantenerPedales && metodo == "WHEEL"
                                 && (pedales.Contains(sec) || sec.Equals("STEER", StringComparison.OrdinalIgnoreCase))
                                 && mio.Seccion(sec).ContainsKey("AXLE");
                foreach (var kv in suya)
                {
                    string clave = kv.Key.ToUpperInvariant();
                    string valor = kv.Value;
                    // GUID keys are skipped, so the user's device identifiers in each section stay
                    // as they were.
                    if (clave.StartsWith("__IGUID") || clave.StartsWith("PGUID")) continue;
                    if (conservar && (clave == "JOY" || clave == "AXLE" || clave == "MIN" || clave == "MAX" || clave == "SCALE")) continue;
                    // JOY is remapped after the keep check, so a kept JOY is never rewritten.
                    if (clave == "JOY") valor = mapear(valor);
                    mio.Poner(sec, kv.Key, valor);
                }
                // Records the joy:button pairs that the merged sections now use. It reads after
                // the merge, so remapped and kept values count. A -1 on either side means unbound
                // and is not recorded.
                var queda = mio.Seccion(sec);
                if (queda.TryGetValue("BUTTON", out string boton) && queda.TryGetValue("JOY", out string joy)
                    && boton.Trim() != "-1" && joy.Trim() != "-1")
                    usados.Add(joy.Trim() + ":" + boton.Trim());
            }

            // Botones del usuario que chocan con los del preset quedan libres.
            int liberados = 0;
            // Only sections the preset did not touch are checked, compared without regard to case.
            // Example: if a preset section now binds 0:4 and a user-only section also had JOY 0,
            // BUTTON 4, the user's section gets BUTTON -1.
            foreach (string sec in mio.Secciones().Where(x => !secsP.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                var propia = mio.Seccion(sec);
                if (propia.TryGetValue("BUTTON", out string boton) && propia.TryGetValue("JOY", out string joy)
                    && usados.Contains(joy.Trim() + ":" + boton.Trim()))
                {
                    mio.Poner(sec, "BUTTON", "-1");
                    liberados++;
                }
            }
            if (liberados > 0) notas.Add(liberados + " botón(es) tuyos que chocaban quedan libres");
            if (suJoy != miJoy && metodo == "WHEEL") notas.Add("JOY " + suJoy + " del preset → tu volante (JOY " + miJoy + ")");
            if (mantenerPedales && metodo == "WHEEL") notas.Add("tus ejes y calibración de pedales se mantienen");

            // The same text goes to controls.ini (or to pending) and to a profile named after the
            // preset. A failed profile write is ignored, and a name that cleans down to nothing
            // skips the profile.
            string texto = mio.Texto();
            Escribir("controls.ini", texto);
            string perfil = NombreSeguro("Biblioteca - " + (nombre ?? "preset"));
            try
            {
                if (perfil != null)
                {
                    Directory.CreateDirectory(Setups);
                    File.WriteAllText(Path.Combine(Setups, perfil + ".ini"), texto, new UTF8Encoding(false));
                }
            }
            catch {}
            var o = Leer();
            // The message reflects whether the text went live or was staged, followed by any notes
            // joined with a middle dot.
            o["msg"] = (JuegoAbierto() ? "Preparado: se aplica al cerrar el juego" : "✓ Aplicado (copia de los tuyos guardada: «Restaurar el de antes» lo deshace)")
                       + (notas.Count > 0 ? " · " + string.Join(" · ", notas) : "");
            o["aplicado"] = true;
            o["notas"] = notas.Cast<object>().ToList();
            return o;
        }

        /// <summary>
        /// Filters line by line. Lines from a [__LAUNCHER_CM] header up to the next header are
        /// dropped, and a __IGUIDn= line is dropped wherever it appears. The remaining lines keep
        /// their leading spaces, lose trailing ones, and are joined with CRLF whatever the input
        /// used.
        /// </summary>
        public static string IniParaCompartir(string t)
        {
            var lineas = new List<string>();
            bool enLauncher = false;
            foreach (string linea in t.Replace("\r\n", "\n").Split('\n'))
            {
                string s = linea.Trim();
                // Each header line resets the flag, so only that one section is skipped. The match
                // ignores case.
                if (s.StartsWith("[")) enLauncher = s.StartsWith("[__LAUNCHER_CM]", StringComparison.OrdinalIgnoreCase);
                if (!enLauncher && !Regex.IsMatch(s, "^__IGUID\\d*\\s*=", RegexOptions.IgnoreCase))
                    lineas.Add(linea.TrimEnd());
            }
            return string.Join("\r\n", lineas);
        }

        /// <summary>
        /// Applies edits from the host, where d.controls and d.ff map section names to key/value
        /// maps. Section and key names must be 1 to 40 characters of A-Z, 0-9 or underscore. A null
        /// value deletes the key, and a value containing a line break or bracket is dropped
        /// silently so it cannot start a new line or section.
        /// </summary>
        private static Dictionary<string, object> Guardar(Dictionary<string, object> d)
        {
            var escritos = new List<string>();
            var ficheros = new[] { Tuple.Create("controls", "controls.ini"), Tuple.Create("ff", "ff_post_process.ini") };
            foreach (var par in ficheros)
            {
                if (!d.ContainsKey(par.Item1)) continue;
                var secs = d[par.Item1] as Dictionary<string, object>;
                if (secs == null) continue;
                // Edits are laid over the current text from Ruta, so keys the host did not send
                // are kept.
                var ini = Ini.Cargar(Ruta(par.Item2));
                foreach (var sec in secs)
                {
                    var claves = sec.Value as Dictionary<string, object>;
                    if (claves == null || !Regex.IsMatch(sec.Key, "^[A-Z0-9_]{1,40}$")) continue;
                    foreach (var kv in claves)
                    {
                        if (!Regex.IsMatch(kv.Key, "^[A-Z0-9_]{1,40}$")) continue;
                        if (kv.Value == null)
                        {
                            ini.Borrar(sec.Key, kv.Key);
                            continue;
                        }
                        // InvariantCulture keeps numbers such as 0.85 written with a dot whatever
                        // the system locale is.
                        string valor = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                        if (valor.IndexOfAny(new[] { '\r', '\n', '[', ']' }) < 0) ini.Poner(sec.Key, kv.Key, valor);
                    }
                }
                // Each file present in d is passed to Escribir, which still skips the live write
                // and backup when the text is unchanged.
                Escribir(par.Item2, ini.Texto());
                escritos.Add(par.Item2);
            }

            string preset = null;
            // A named profile copy is made only when controls.ini was part of this save. It copies
            // whatever Ruta now points to, which is the staged file while the game runs.
            if (d.ContainsKey("preset") && escritos.Contains("controls.ini"))
            {
                try
                {
                    preset = NombreSeguro(Convert.ToString(d["preset"]));
                    if (preset != null)
                    {
                        Directory.CreateDirectory(Setups);
                        File.WriteAllText(Path.Combine(Setups, preset + ".ini"), File.ReadAllText(Ruta("controls.ini")), new UTF8Encoding(false));
                    }
                }
                catch (Exception ex)
                {
                    Arranque.Log("preset CM: " + ex.Message);
                    preset = null;
                }
            }
            var o = Leer();
            o["guardado"] = escritos.Count > 0;
            if (preset != null) o["preset"] = preset;
            return o;
        }

        /// <summary>
        /// Central write path. With the game open, the text goes only to the pending folder.
        /// Otherwise the live file is backed up and replaced only when its text differs, and any
        /// staged copy is deleted so the watcher cannot later overwrite this newer write. Files are
        /// written as UTF-8 without a BOM.
        /// </summary>
        private static void Escribir(string f, string texto)
        {
            var utf8 = new UTF8Encoding(false);
            if (JuegoAbierto())
            {
                Directory.CreateDirectory(Pend);
                File.WriteAllText(Path.Combine(Pend, f), texto, utf8);
                return;
            }
            string real = Path.Combine(Cfg, f);
            // Comparing with the current text avoids a backup per unchanged save, which would
            // otherwise push real backups out of the 15 kept.
            if (!File.Exists(real) || File.ReadAllText(real) != texto)
            {
                Copia(real, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                File.WriteAllText(real, texto, utf8);
            }
            try { File.Delete(Path.Combine(Pend, f)); } catch { }
        }

        /// <summary>
        /// Copies real to real.bak-rush-&lt;sello&gt;, adding -2, -3 and so on if that name is
        /// taken. It then keeps the 15 newest backups of that file and deletes the rest. The
        /// yyyyMMdd-HHmmss stamp makes ordinal name order follow time order. If the source file is
        /// missing, nothing happens.
        /// </summary>
        private static void Copia(string real, string sello)
        {
            if (!File.Exists(real)) return;
            string bak = real + ".bak-rush-" + sello;
            int n = 2;
            while (File.Exists(bak)) bak = real + ".bak-rush-" + sello + "-" + n++;
            File.Copy(real, bak);
            var viejas = Directory.GetFiles(Path.GetDirectoryName(real), Path.GetFileName(real) + ".bak-rush-*")
                                  .OrderByDescending(x => x, StringComparer.Ordinal).Skip(15);
            foreach (string vieja in viejas)
            {
                try { File.Delete(vieja); } catch { }
            }
        }

        private static List<string> Copias()
        {
            if (!Directory.Exists(Cfg)) return new List<string>();
            // Lists only controls.ini backups, newest first by name. Restaurar takes element 0.
            return Directory.GetFiles(Cfg, "controls.ini.bak-rush-*").OrderByDescending(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Undo works in two stages. If changes are staged, discarding them is the undo, and the
        /// live files are untouched. Otherwise, with the game closed, the newest controls.ini
        /// backup replaces the live file and is deleted. An ff_post_process.ini backup with the
        /// exact same stamp is restored too. Restoring makes no new backup, so repeated calls walk
        /// back through older copies.
        /// </summary>
        private static Dictionary<string, object> Restaurar()
        {
            if (HayPendiente())
            {
                foreach (string f in Gestionados)
                {
                    try { File.Delete(Path.Combine(Pend, f)); } catch { }
                }
                var o = Leer();
                o["msg"] = "Cambios pendientes descartados";
                return o;
            }
            if (JuegoAbierto()) return Error("Cierra el juego para restaurar (AC tiene controls.ini abierto)");
            var copias = Copias();
            if (copias.Count == 0) return Error("No hay copias anteriores hechas por MISANIA RUSH");
            // Takes everything after bak-rush-, which is the yyyyMMdd-HHmmss stamp plus any -n
            // suffix. The ff backup is found only if it has the identical suffix.
            string sello = Regex.Match(Path.GetFileName(copias[0]), "bak-rush-(.+)$").Groups[1].Value;
            File.Copy(copias[0], Path.Combine(Cfg, "controls.ini"), true);
            File.Delete(copias[0]);
            string ff = Path.Combine(Cfg, "ff_post_process.ini.bak-rush-" + sello);
            if (File.Exists(ff))
            {
                File.Copy(ff, Path.Combine(Cfg, "ff_post_process.ini"), true);
                File.Delete(ff);
            }
            var r = Leer();
            r["msg"] = "Restaurado el de " + sello;
            return r;
        }

        /// <summary>
        /// Shared error shape: ok false plus a message.
        /// </summary>
        private static Dictionary<string, object> Error(string e)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", e } };
        }

        private static List<object> Perfiles()
        {
            if (!Directory.Exists(Setups)) return new List<object>();
            // Lists file names without .ini, with the last write time in local time as dd-MM
            // HH:mm.
            return Directory.GetFiles(Setups, "*.ini").Select(f => (object)new Dictionary<string, object> {
                { "nombre", Path.GetFileNameWithoutExtension(f) },
                { "fecha", File.GetLastWriteTime(f).ToString("dd-MM HH:mm") } }).ToList();
        }

        /// <summary>
        /// Keeps word characters, spaces, hyphens, dots and the listed accented letters, trims dots
        /// and spaces from both ends, and cuts the result to 40 characters. It returns null when
        /// nothing is left. Example: ../a:b loses the slashes and the colon, becomes ..ab, and is
        /// trimmed to ab, so a name never contains a path separator.
        /// </summary>
        private static string NombreSeguro(string n)
        {
            n = Regex.Replace((n ?? "").Trim(), "[^\\w \\-\\.áéíóúñÁÉÍÓÚÑ]", "").Trim('.', ' ');
            if (n.Length == 0) return null;
            return n.Length <= 40 ? n : n.Substring(0, 40);
        }

        private static object GuardarPerfil(string nombre)
        {
            nombre = NombreSeguro(nombre);
            if (nombre == null) return Error("Nombre no válido");
            Directory.CreateDirectory(Setups);
            string ruta = Path.Combine(Setups, nombre + ".ini");
            // An existing profile with the same name is first copied to a stamped backup beside
            // it.
            if (File.Exists(ruta)) File.Copy(ruta, ruta + ".bak-rush-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            // Saves the text Ruta points to, which includes staged changes.
            File.Copy(Ruta("controls.ini"), ruta, true);
            var o = Leer();
            o["msg"] = "Perfil «" + nombre + "» guardado";
            return o;
        }

        private static object CargarPerfil(string nombre)
        {
            nombre = NombreSeguro(nombre);
            string ruta = nombre == null ? null : Path.Combine(Setups, nombre + ".ini");
            if (ruta == null || !File.Exists(ruta)) return Error("No existe ese perfil");
            string texto = File.ReadAllText(ruta);
            // The same header check as for downloads. A file that fails it is rejected without
            // touching controls.ini.
            if (!texto.Contains("[STEER]") && !texto.Contains("[CONTROLLERS]")) return Error("Ese fichero no parece un controls.ini");
            Escribir("controls.ini", texto);
            var o = Leer();
            o["msg"] = JuegoAbierto() ? "Perfil «" + nombre + "» preparado: se aplica al cerrar el juego" : "Perfil «" + nombre + "» cargado";
            return o;
        }

        private static object BorrarPerfil(string nombre)
        {
            nombre = NombreSeguro(nombre);
            // The default profile is protected. Deleting is a rename with a .borrado- stamp, so
            // the file stays on disk.
            if (nombre == null || nombre == PERFIL_DEF) return Error("Ese perfil no se borra");
            string ruta = Path.Combine(Setups, nombre + ".ini");
            if (!File.Exists(ruta)) return Error("No existe");
            File.Move(ruta, ruta + ".borrado-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            return Leer();
        }

        private static object Exportar(Form dueno)
        {
            using (var dlg = new SaveFileDialog { Filter = "Controles de Assetto Corsa (*.ini)|*.ini", FileName = "MISANIA-controles.ini", Title = "Exportar controles" })
            {
                // A cancelled dialog returns ok false with no error message.
                if (dlg.ShowDialog(dueno) != DialogResult.OK) return new Dictionary<string, object> { { "ok", false } };
                // Exports via Ruta, so staged changes are included.
                File.Copy(Ruta("controls.ini"), dlg.FileName, true);
                return new Dictionary<string, object> { { "ok", true }, { "msg", "Exportado a " + dlg.FileName } };
            }
        }

        private static object Importar(Form dueno)
        {
            using (var dlg = new OpenFileDialog { Filter = "Controles de Assetto Corsa (*.ini)|*.ini", Title = "Importar controles (se añade como perfil)" })
            {
                if (dlg.ShowDialog(dueno) != DialogResult.OK) return new Dictionary<string, object> { { "ok", false } };
                // Files over 200,000 bytes are rejected before they are read.
                if (new FileInfo(dlg.FileName).Length > 200000L) return Error("Fichero demasiado grande");
                string texto = File.ReadAllText(dlg.FileName);
                if (!texto.Contains("[STEER]") && !texto.Contains("[CONTROLLERS]")) return Error("Ese fichero no parece un controls.ini");
                // A file name that cleans down to nothing is imported as Importado.
                string nombre = NombreSeguro(Path.GetFileNameWithoutExtension(dlg.FileName)) ?? "Importado";
                Directory.CreateDirectory(Setups);
                string ruta = Path.Combine(Setups, nombre + ".ini");
                // A name clash appends the current HHmmss instead of overwriting the existing
                // profile.
                if (File.Exists(ruta))
                {
                    nombre = nombre + " " + DateTime.Now.ToString("HHmmss");
                    ruta = Path.Combine(Setups, nombre + ".ini");
                }
                File.WriteAllText(ruta, texto, new UTF8Encoding(false));
                var o = Leer();
                o["msg"] = "Importado como perfil «" + nombre + "». Pulsa Cargar para usarlo.";
                o["importado"] = nombre;
                return o;
            }
        }

        /// <summary>
        /// Builds the default profile once from the user's current controls.ini with a fixed wheel
        /// layout: steering, pedal axes, force feedback values and a button map, all on the wheel's
        /// slot. If no slot matches, CON0 and PGUID0 are overwritten with the built-in device, and
        /// its name depends on whether an LGHUB folder exists under Program Files. Failures are
        /// only logged, since Leer calls this on every snapshot.
        /// </summary>
        private static void CrearPerfilDefecto()
        {
            try
            {
                string ruta = Path.Combine(Setups, PERFIL_DEF + ".ini");
                if (File.Exists(ruta)) return;
                var ini = Ini.Cargar(Ruta("controls.ini"));
                int joy = JoyG29(ini);
                if (joy < 0)
                {
                    joy = 0;
                    bool ghub = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LGHUB"));
                    ini.Poner("CONTROLLERS", "CON0", ghub ? "Logitech G HUB G29 Driving Force Racing Wheel USB" : "Logitech G29 Driving Force Racing Wheel USB");
                    ini.Poner("CONTROLLERS", "PGUID0", G29_GUID + "-0000-0000-0000-504944564944");
                }
                string j = joy.ToString();
                ini.Poner("HEADER", "INPUT_METHOD", "WHEEL");
                // Takes a flat array of key, value, key, value, so the array must have even
                // length.
                Action<string, string[]> poner = (sec, kv) =>
                {
                    for (int i = 0; i < kv.Length; i += 2) ini.Poner(sec, kv[i], kv[i + 1]);
                };
                poner("STEER", new[] { "JOY", j, "AXLE", "0", "SCALE", "1", "LOCK", "900", "FF_GAIN", "0.85", "FILTER_FF", "0", "STEER_GAMMA", "1", "STEER_FILTER", "0", "SPEED_SENSITIVITY", "0" });
                poner("FF_TWEAKS", new[] { "MIN_FF", "0.05" });
                poner("FF_ENHANCEMENT", new[] { "CURBS", "0.4", "ROAD", "0.3", "SLIPS", "0.2", "ABS", "0.2" });
                poner("THROTTLE", new[] { "JOY", j, "AXLE", "1", "MIN", "1", "MAX", "-1" });
                poner("BRAKES", new[] { "JOY", j, "AXLE", "5", "MIN", "1", "MAX", "-1", "GAMMA", "1.6" });
                poner("CLUTCH", new[] { "JOY", j, "AXLE", "2", "MIN", "1", "MAX", "-1" });
                string[] botones = {
                    "GEARUP", "4", "GEARDN", "5", "STARTER", "23", "HANDBRAKE", "7", "ACTION_HEADLIGHTS", "0",
                    "ACTION_HEADLIGHTS_FLASH", "1", "GLANCEBACK", "2", "ACTION_HORN", "6", "GLANCERIGHT", "10",
                    "GLANCELEFT", "11", "__EXT_HAZARDS", "8", "__EXT_WIPERS_MORE", "9", "__EXT_TURNSIGNAL_RIGHT", "21",
                    "__EXT_TURNSIGNAL_LEFT", "22" };
                // Each named control is its own section holding JOY and BUTTON. The __CM_POV keys
                // are removed so no POV binding from the source file remains next to the button.
                for (int k = 0; k < botones.Length; k += 2)
                {
                    ini.Poner(botones[k], "JOY", j);
                    ini.Poner(botones[k], "BUTTON", botones[k + 1]);
                    ini.Borrar(botones[k], "__CM_POV");
                    ini.Borrar(botones[k], "__CM_POV_DIR");
                }
                // Sets the handbrake's axis to -1, so it is bound only by its button.
                ini.Poner("HANDBRAKE", "AXLE", "-1");
                Directory.CreateDirectory(Setups);
                File.WriteAllText(ruta, ini.Texto(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Arranque.Log("Perfil MISANIA G29: " + ex.Message);
            }
        }

        /// <summary>
        /// Every call refreshes the heartbeat, and on=false stops the stream at once. With on=true,
        /// only the first call creates the timer, and later calls just keep it alive. Each 33 ms
        /// tick stops everything after 3 s without a heartbeat. While the owner is not the active
        /// form, a tick releases the HID device and sends pausa; otherwise it opens the device if
        /// needed and sends its state.
        /// </summary>
        private static void Vivo(Form dueno, bool on)
        {
            ultimoLatido = DateTime.Now;
            if (!on)
            {
                Parar();
                return;
            }
            if (reloj != null) return;
            reloj = new System.Windows.Forms.Timer { Interval = 33 };
            reloj.Tick += (s, e) =>
            {
                if ((DateTime.Now - ultimoLatido).TotalSeconds > 3d)
                {
                    Parar();
                    return;
                }
                // A null owner never counts as active, so only pausa is sent in that case.
                bool activa = dueno != null && Form.ActiveForm == dueno;
                if (!activa)
                {
                    if (hid != null)
                    {
                        hid.Dispose();
                        hid = null;
                    }
                    Mandar(new Dictionary<string, object> { { "pausa", true } });
                    return;
                }
                if (hid == null)
                {
                    hid = new VolanteHid();
                    hid.Abrir();
                }
                Mandar(hid.Estado());
            };
            reloj.Start();
        }

        /// <summary>
        /// Sends only when the JSON differs from the last send, or on every 15th identical tick. At
        /// 33 ms that resends unchanged state nominally every 15 × 33 = 495 ms.
        /// </summary>
        private static void Mandar(Dictionary<string, object> est)
        {
            string json = Util.Json.Serialize(est);
            if (json == ultimoEnvio && ++vueltasSinEnvio < 15) return;
            ultimoEnvio = json;
            vueltasSinEnvio = 0;
            if (enviar != null)
                enviar(new Dictionary<string, object> { { "id", 0 }, { "evento", "ctlVivo" }, { "datos", est } });
        }

        /// <summary>
        /// ultimoEnvio is reset so the first state after a restart is always sent.
        /// </summary>
        private static void Parar()
        {
            if (reloj != null)
            {
                reloj.Stop();
                reloj.Dispose();
                reloj = null;
            }
            if (hid != null)
            {
                hid.Dispose();
                hid = null;
            }
            ultimoEnvio = "";
        }

        // VID, PID, marca, modelo, familia, preset, tipo, grados
        private static readonly string[][] TABLA = {
            new[] { "046D", "C24F", "Logitech", "G29 (modo PS3/PC)", "g29", "g29_900", "volante", "900" },
            new[] { "046D", "C260", "Logitech", "G29 (modo PS4)", "g29", "g29_900", "volante", "900" },
            new[] { "046D", "C262", "Logitech", "G920", "g29", "g29_900", "volante", "900" },
            new[] { "046D", "C261", "Logitech", "G920 (modo Xbox, sin iniciar)", "g29", "g29_900", "volante", "900" },
            new[] { "046D", "C266", "Logitech", "G923 (PlayStation/PC)", "g923", "g923", "volante", "900" },
            new[] { "046D", "C267", "Logitech", "G923 (PlayStation/PC)", "g923", "g923", "volante", "900" },
            new[] { "046D", "C26D", "Logitech", "G923 (Xbox/PC)", "g923", "g923", "volante", "900" },
            new[] { "046D", "C26E", "Logitech", "G923 (Xbox/PC)", "g923", "g923", "volante", "900" },
            new[] { "046D", "C29B", "Logitech", "G27", "g27", "g29_900", "volante", "900" },
            new[] { "046D", "C299", "Logitech", "G25", "g27", "g29_900", "volante", "900" },
            new[] { "046D", "C29A", "Logitech", "Driving Force GT", "g27", "g29_900", "volante", "900" },
            new[] { "046D", "C272", "Logitech", "G PRO Racing Wheel (Xbox/PC)", "gpro", "csl_dd", "volante", "1080" },
            new[] { "046D", "C268", "Logitech", "G PRO Racing Wheel (PS/PC)", "gpro", "csl_dd", "volante", "1080" },
            new[] { "044F", "B65D", "Thrustmaster", "volante (modo arranque)", "t300", "t300", "volante", "1080" },
            new[] { "044F", "B65E", "Thrustmaster", "T500 RS", "t300", "t300", "volante", "1080" },
            new[] { "044F", "B66D", "Thrustmaster", "T300 RS (modo PS4)", "t300", "t300", "volante", "1080" },
            new[] { "044F", "B66E", "Thrustmaster", "T300 RS", "t300", "t300", "volante", "1080" },
            new[] { "044F", "B66F", "Thrustmaster", "T300 RS GT", "t300", "t300", "volante", "1080" },
            new[] { "044F", "B669", "Thrustmaster", "TX Racing Wheel", "t300", "t300", "volante", "900" },
            new[] { "044F", "B677", "Thrustmaster", "T150", "t150", "t150", "volante", "1080" },
            new[] { "044F", "B67F", "Thrustmaster", "TMX", "t150", "t150", "volante", "900" },
            new[] { "044F", "B696", "Thrustmaster", "T248", "t300", "t300", "volante", "900" },
            new[] { "044F", "B689", "Thrustmaster", "TS-PC Racer", "t300", "t300", "volante", "1080" },
            new[] { "044F", "B692", "Thrustmaster", "TS-XW", "t300", "t300", "volante", "1080" },
            new[] { "044F", "B691", "Thrustmaster", "TS-XW (GIP)", "t300", "t300", "volante", "1080" },
            new[] { "0EB7", "0020", "Fanatec", "CSL DD / GT DD Pro", "csl_dd", "csl_dd", "volante", "2520" },
            new[] { "0EB7", "0001", "Fanatec", "ClubSport Wheel Base V2", "fanatec", "csl_dd", "volante", "900" },
            new[] { "0EB7", "0004", "Fanatec", "ClubSport Wheel Base V2.5", "fanatec", "csl_dd", "volante", "900" },
            new[] { "0EB7", "0005", "Fanatec", "CSL Elite (PS4)", "fanatec", "csl_dd", "volante", "1080" },
            new[] { "0EB7", "0E03", "Fanatec", "CSL Elite", "fanatec", "csl_dd", "volante", "1080" },
            new[] { "0EB7", "0006", "Fanatec", "Podium DD1", "fanatec", "csl_dd", "volante", "2520" },
            new[] { "0EB7", "0007", "Fanatec", "Podium DD2", "fanatec", "csl_dd", "volante", "2520" },
            new[] { "0EB7", "0011", "Fanatec", "CSR Elite", "fanatec", "csl_dd", "volante", "900" },
            new[] { "0EB7", "*", "Fanatec", "base", "fanatec", "csl_dd", "volante", "1080" },
            new[] { "346E", "*", "Moza", "base direct drive", "moza", "csl_dd", "volante", "1080" },
            new[] { "16D0", "0D5A", "Simucube", "Simucube 1", "simucube", "csl_dd", "volante", "1080" },
            new[] { "16D0", "0D5F", "Simucube", "Simucube 2 Ultimate", "simucube", "csl_dd", "volante", "1080" },
            new[] { "16D0", "0D60", "Simucube", "Simucube 2 Pro", "simucube", "csl_dd", "volante", "1080" },
            new[] { "16D0", "0D61", "Simucube", "Simucube 2 Sport", "simucube", "csl_dd", "volante", "1080" },
            new[] { "3416", "*", "Cammus", "base direct drive", "otro", "csl_dd", "volante", "1080" },
            new[] { "045E", "028E", "Microsoft", "mando Xbox 360", "xbox", "xbox", "mando", "0" },
            new[] { "045E", "02D1", "Microsoft", "mando Xbox One", "xbox", "xbox", "mando", "0" },
            new[] { "045E", "02DD", "Microsoft", "mando Xbox One", "xbox", "xbox", "mando", "0" },
            new[] { "045E", "02EA", "Microsoft", "mando Xbox One S", "xbox", "xbox", "mando", "0" },
            new[] { "045E", "02E0", "Microsoft", "mando Xbox One S (Bluetooth)", "xbox", "xbox", "mando", "0" },
            new[] { "045E", "0B12", "Microsoft", "mando Xbox Series", "xbox", "xbox", "mando", "0" },
            new[] { "045E", "0B13", "Microsoft", "mando Xbox Series (Bluetooth)", "xbox", "xbox", "mando", "0" },
            new[] { "045E", "0B00", "Microsoft", "mando Xbox Elite 2", "xbox", "xbox", "mando", "0" },
            new[] { "045E", "0B22", "Microsoft", "mando Xbox Elite 2 (Bluetooth)", "xbox", "xbox", "mando", "0" },
            new[] { "054C", "05C4", "Sony", "DualShock 4", "mando_ps", "xbox", "mando", "0" },
            new[] { "054C", "09CC", "Sony", "DualShock 4 v2", "mando_ps", "xbox", "mando", "0" },
            new[] { "054C", "0CE6", "Sony", "DualSense", "mando_ps", "xbox", "mando", "0" },
            new[] { "054C", "0DF2", "Sony", "DualSense Edge", "mando_ps", "xbox", "mando", "0" },
            new[] { "057E", "2009", "Nintendo", "mando Pro de Switch", "mando_ps", "xbox", "mando", "0" },
        };

        /// <summary>
        /// Captures the 4-hex-digit VID and PID from a device string, ignoring case. Identificar
        /// then upper-cases both.
        /// </summary>
        private static readonly Regex RE_VIDPID = new Regex("VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);

        /// <summary>
        /// Sections AplicarPreset never copies from a preset, compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> NO_COPIAR = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CONTROLLERS", "__LAUNCHER_CM", "__EXTRA_CM" };

        /// <summary>
        /// One detected or table-described device. Conocido is true only for an exact VID/PID row.
        /// Dic gives the shape the host receives, with Nombre sent under the key modelo.
        /// </summary>
        public class Modelo
        {
            public string Vid;
            public string Pid;
            public string Marca;
            public string Nombre;
            public string Familia;
            public string Preset;
            public string Tipo;
            /// <summary>
            /// Rotation from the table row, 900 for an unknown wheel, and 0 for gamepads.
            /// </summary>
            public int Grados;
            public bool Conocido;

            public Dictionary<string, object> Dic()
            {
                return new Dictionary<string, object> {
                    { "vid", Vid }, { "pid", Pid }, { "marca", Marca }, { "modelo", Nombre }, { "familia", Familia },
                    { "preset", Preset }, { "tipo", Tipo }, { "grados", Grados }, { "conocido", Conocido } };
            }
        }
    }
}
