/*
 * Tunes Assetto Corsa config files for low-end PCs, and can undo the change. Accion sends each
 * request to Estado, Aplicar or Restaurar, and every answer carries the Estado dictionary. When
 * the answer goes through Res it also carries ok plus msg or error. Aplicar writes the values from
 * Cambios into the cfg files, records each file's first backup in a list file and sets a flag in
 * each server's saved script state. Restaurar uses that list to copy the backups back and delete
 * created files. While the game is running, both only store the request in a pending file, and
 * AplicarPendiente must be called later, with the game closed, to carry it out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace MeldeRia
{
    // "Optimizar para PC con pocos recursos": ajusta la configuración de Assetto Corsa para subir
    // FPS y quitar lag, con copia de seguridad de cada fichero antes de cambiarlo y opción para
    // restaurar al estado original.
    internal static class Optimizar
    {
        // recalcular la ruta en cada uso: los overrides pueden cambiar
        public static string CfgOverride;        // override para la carpeta cfg
        public static string DatosOverride;      // override para los ficheros de estado
        /// <summary>
        /// Falls back in order: the override, then Principal.CfgDir, then Util.Documentos for the
        /// game's cfg folder.
        /// </summary>
        private static string Cfg { get { return CfgOverride ?? (Principal.CfgDir ?? Util.Documentos(@"Assetto Corsa\cfg")); } }
        private static string Datos { get { return DatosOverride ?? Util.Datos; } }
        /// <summary>
        /// Aplicar reads this file to avoid taking a second backup, and Restaurar reads it to undo
        /// changes.
        /// </summary>
        private static string Lista { get { return Path.Combine(Datos, "optimizar_copias.txt"); } }      // destino|copia_original(o NUEVO)
        /// <summary>
        /// Estado treats both "on" and "on-muybajo" as active.
        /// </summary>
        private static string Marca { get { return Path.Combine(Datos, "bajos_recursos.txt"); } }        // "on"/"off": estado aplicado
        /// <summary>
        /// Holds "aplicar", "aplicar-muybajo" or "restaurar".
        /// </summary>
        private static string Pendiente { get { return Path.Combine(Datos, "optimizar_pendiente.txt"); } } // acción a aplicar con el juego cerrado

        /// <summary>
        /// Builds a dictionary from alternating key/value arguments: S("A","1","B","2") gives {A=1,
        /// B=2}. A trailing odd item is dropped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> S(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            for (var i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        // fichero -> sección -> clave -> valor
        private static Dictionary<string, Dictionary<string, Dictionary<string, string>>> Cambios(bool muyBajo)
        {
            // Keys are paths relative to Cfg. muyBajo only lowers sizes, FSR quality and cars with
            // lights, and adds a BASIC section to extra_fx.
            var r = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
            r["video.ini"] = new Dictionary<string, Dictionary<string, string>>
            {
                { "ASSETTOCORSA", S("WORLD_DETAIL", "2") }, // LOD más bajo
                { "VIDEO", S("SHADOW_MAP_SIZE", muyBajo ? "512" : "1024", "AASAMPLES", "1",
                             "ANISOTROPIC", "4", "FPS_CAP_MS", "16.6667") }, // 60 FPS
                { "CUBEMAP", S("FACES_PER_FRAME", muyBajo ? "0" : "1", "FARPLANE", "300",
                               "SIZE", muyBajo ? "256" : "512") },
                { "MIRROR", S("HQ", "0", "SIZE", muyBajo ? "256" : "512") },
                { "EFFECTS", S("SMOKE", "1", "RENDER_SMOKE_IN_MIRROR", "0", "MOTION_BLUR", "0") },
                { "POST_PROCESS", S("ENABLED", "1", "FXAA", "1", "QUALITY", "1",
                                    "GLARE", "0", "DOF", "0", "RAYS_OF_GOD", "0", "HEAT_SHIMMER", "0") }
            };
            // Files under extension need not exist yet: Aplicar creates them when the extension
            // folder exists.
            r[@"extension\graphics_adjustments.ini"] = new Dictionary<string, Dictionary<string, string>>
            {
                { "FSR", S("ACTIVE", "1", "OLD_IMPLEMENTATION", "0", "QUALITY2", muyBajo ? "0.5" : "0.67") },
                { "LODS", S("HIDE_DISTANT_DRIVERS", "1") }
            };
            var extra = new Dictionary<string, Dictionary<string, string>>
            {
                { "ASSAO", S("ENABLED", "0") }, { "MOTION_BLUR", S("ENABLED", "0") }
            };
            if (muyBajo) extra["BASIC"] = S("ENABLED", "0");
            r[@"extension\extra_fx.ini"] = extra;
            r[@"extension\reflections_fx.ini"] = new Dictionary<string, Dictionary<string, string>>
            {
                { "LOCAL_CUBEMAPS_TRACKS2", S("ENABLED", "0") },
                { "LOCAL_CUBEMAPS_CARS2", S("ENABLED", "0") },
                { "MAIN_CUBEMAP", S("RESOLUTION2", "512") }
            };
            r[@"extension\lighting_fx.ini"] = new Dictionary<string, Dictionary<string, string>>
            {
                { "PERFORMANCE", S("CARS_WITH_LIGHTS", muyBajo ? "2" : "3") },
                { "BASIC", S("HEADLIGHTS_RANGE_MULT", "0.8") }
            };
            // Unlike the extension files, controls.ini is only written if it already exists.
            r["controls.ini"] = new Dictionary<string, Dictionary<string, string>>
            {
                { "FF_SKIP_STEPS", S("VALUE", "1") },
                { "STEER", S("FILTER_FF", "0", "STEER_FILTER", "0.1", "STEER_GAMMA", "1") },
                { "X360", S("STEER_GAMMA", "2", "STEER_FILTER", "0.6", "SPEED_SENSITIVITY", "0.2", "STEER_DEADZONE", "0.1") }
            };
            return r;
        }

        public static object Accion(string accion, Dictionary<string, object> d)
        {
            // Defaults to false when the key is absent.
            bool muyBajo = d.ContainsKey("muyBajo") && Convert.ToBoolean(d["muyBajo"]);
            switch (accion)
            {
                case "opt.estado": return Estado();
                case "opt.aplicar": return Aplicar(muyBajo);
                case "opt.restaurar": return Restaurar();
            }
            // An unknown action still returns the full state, with ok false.
            return Res(false, "acción desconocida");
        }
        private static Dictionary<string, object> Res(bool ok, string msg)
        {
            // The state is read first; a success text goes under "msg", a failure text under
            // "error".
            var r = Estado(); r["ok"] = ok; r[ok ? "msg" : "error"] = msg; return r;
        }

        public static Dictionary<string, object> Estado()
        {
            // "pendiente" is null when no request is stored. "nivel" is the raw marker text, or
            // "off" when there is no marker file.
            return new Dictionary<string, object>
            {
                { "activo", File.Exists(Marca) && File.ReadAllText(Marca).Trim().StartsWith("on") },
                { "nivel", File.Exists(Marca) ? File.ReadAllText(Marca).Trim() : "off" },
                { "copias", File.Exists(Lista) },
                { "pendiente", File.Exists(Pendiente) ? File.ReadAllText(Pendiente).Trim() : null },
                { "juego", Controles.JuegoAbierto() }
            };
        }

        public static Dictionary<string, object> Aplicar(bool muyBajo)
        {
            Directory.CreateDirectory(Datos);
            // Nothing is touched while the game runs: the request is stored and reported as
            // success.
            if (Controles.JuegoAbierto())
            {
                File.WriteAllText(Pendiente, muyBajo ? "aplicar-muybajo" : "aplicar");
                return Res(true, "Assetto Corsa está abierto: se optimiza en cuanto lo cierres");
            }
            // The presence of video.ini is the precondition for touching the cfg folder at all.
            if (!File.Exists(Path.Combine(Cfg, "video.ini")))
                return Res(false, "No encuentro video.ini: abre el juego una vez");

            // One timestamp per run, so all backups from the same run share a suffix.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var nuevos = new List<string>();
            var existentes = File.Exists(Lista)
                ? File.ReadAllLines(Lista).ToList() : new List<string>();
            foreach (var fichero in Cambios(muyBajo))
            {
                var ruta = Path.Combine(Cfg, fichero.Key);
                // A missing non-extension file is skipped, while a missing extension file is
                // created as long as its folder exists.
                bool esExtension = fichero.Key.StartsWith("extension");
                if (!File.Exists(ruta) && !esExtension) continue;
                if (esExtension && !Directory.Exists(Path.GetDirectoryName(ruta))) continue;
                // copia de seguridad solo la primera vez (entre varios "Optimizar" seguidos conserva el original)
                if (!existentes.Any(l => l.StartsWith(ruta + "|")))
                {
                    // The match is by the prefix "path|". For example, after "aplicar" and then
                    // "aplicar-muybajo", the second run adds no lines, so Restaurar returns to the
                    // state before the first run. An existing file is copied to a timestamped
                    // .bak-rush file, and a missing one is recorded as NUEVO.
                    if (File.Exists(ruta))
                    {
                        var copia = ruta + ".bak-rush-" + stamp;
                        File.Copy(ruta, copia, true);
                        nuevos.Add(ruta + "|" + copia);
                    }
                    else nuevos.Add(ruta + "|NUEVO"); // se creará: restaurar lo borra
                }
                // Values are written on every run, even when no new backup was taken.
                Util.EscribirIni(ruta, fichero.Value);
            }
            // ff_post_process.ini: solo se guarda copia del original
            var ff = Path.Combine(Cfg, "ff_post_process.ini");
            // This file is listed but never written here, so Restaurar still copies its backup
            // back.
            if (File.Exists(ff) && !existentes.Any(l => l.StartsWith(ff + "|")))
            {
                var copia = ff + ".bak-rush-" + stamp;
                File.Copy(ff, copia, true);
                nuevos.Add(ff + "|" + copia);
            }
            // Old lines come first, then new ones, written as UTF-8 without BOM; the list is
            // rewritten even when nothing is new.
            File.WriteAllLines(Lista, existentes.Concat(nuevos), new System.Text.UTF8Encoding(false));
            // Its message is appended to the answer text.
            var avisoSrv = MarcarServidores(true);
            // Written last, so an exception in an earlier step leaves the previous marker in
            // place.
            File.WriteAllText(Marca, muyBajo ? "on-muybajo" : "on");
            // A direct call also cancels any stored request.
            try { File.Delete(Pendiente); } catch { }
            Asistente.Log("optimizar " + (muyBajo ? "muy bajo" : "pocos recursos") + ": " + nuevos.Count + " copias nuevas; marcas " + avisoSrv);
            return Res(true, "Optimizado para PC con pocos recursos" + (muyBajo ? " (muy bajo)" : "") +
                ". Reinicia el juego para que se aplique FSR. " + avisoSrv);
        }

        public static Dictionary<string, object> Restaurar()
        {
            // Datos is created here because Pendiente lives in it.
            if (Controles.JuegoAbierto())
            {
                Directory.CreateDirectory(Datos);
                File.WriteAllText(Pendiente, "restaurar");
                return Res(true, "Assetto Corsa está abierto: se restaura en cuanto lo cierres");
            }
            if (!File.Exists(Lista)) return Res(false, "No hay nada que restaurar");
            // Counts only backups copied back; deleted NUEVO files and lines whose backup is
            // missing are not counted.
            int n = 0;
            var fallan = new List<string>();
            foreach (var linea in File.ReadAllLines(Lista))
            {
                var partes = linea.Split('|');
                // Malformed lines are ignored and, not being added to fallan, drop out of the
                // list.
                if (partes.Length != 2) continue;
                try
                {
                    // A line whose backup file no longer exists is skipped without error.
                    if (partes[1] == "NUEVO") { if (File.Exists(partes[0])) File.Delete(partes[0]); }
                    else if (File.Exists(partes[1])) { File.Copy(partes[1], partes[0], true); n++; }
                }
                catch (Exception ex) { Asistente.Log("restaurar " + partes[0] + ": " + ex.Message); fallan.Add(linea); }
            }
            // A copy that failed keeps its line, so that original can still be restored next time.
            if (fallan.Count > 0)
            {
                // Restored lines drop out of the list. The marker and server flags stay as they
                // were, so the state still reads as active.
                File.WriteAllLines(Lista, fallan, new System.Text.UTF8Encoding(false));
                // Only file names are shown, not full paths.
                return Res(false, "No se pudo restaurar: " + string.Join(", ", fallan.Select(l => Path.GetFileName(l.Split('|')[0]))));
            }
            // On full success the list is removed, so "copias" becomes false and the next Aplicar
            // takes fresh backups.
            File.Delete(Lista);
            var avisoSrv = MarcarServidores(false);
            File.WriteAllText(Marca, "off");
            try { File.Delete(Pendiente); } catch { }
            Asistente.Log("optimizar restaurado: " + n + " ficheros");
            return Res(true, "Restaurado como estaba (" + n + " ficheros). " + avisoSrv);
        }

        // aplica o restaura lo que se pidió con el juego abierto
        public static void AplicarPendiente()
        {
            // On failure, thrown or answered, the pending file is deleted, so a failing action is
            // not retried on every call.
            try
            {
                // While the game is still open the request is kept for a later call.
                if (!File.Exists(Pendiente) || Controles.JuegoAbierto()) return;
                var accion = File.ReadAllText(Pendiente).Trim();
                // Any text other than "restaurar" goes to Aplicar, and only "aplicar-muybajo"
                // selects the lower level.
                var r = accion == "restaurar" ? Restaurar() : Aplicar(accion == "aplicar-muybajo");
                // On success, Aplicar or Restaurar has already deleted the pending file.
                if (!(bool)r["ok"]) File.Delete(Pendiente);
            }
            catch (Exception ex) { Asistente.Log("optimizar pendiente: " + ex.Message); try { File.Delete(Pendiente); } catch { } }
        }

        // Marca "<clave>=1/0" en el estado guardado de los scripts de cada servidor.
        private static string MarcarServidores(bool on)
        {
            // The folder may not exist; the File.Exists check below then counts each server as not
            // entered.
            var carpeta = Path.Combine(Cfg, @"extension\state\lua\server_script");
            var bien = new List<string>();
            var sinEntrar = new List<string>();
            // Each tuple holds the port used in the file name, the name shown in the message and
            // the key whose value is flipped.
            var pares = new Tuple<string, string, string>[]
            {
                Tuple.Create("8081", "Barcelona", "alderixBajosRec"),
                Tuple.Create("8082", "Tossa", "alderixBajosRec"),
                Tuple.Create("8083", "Shutoko", "alderixBajosRec"),
                Tuple.Create("8084", "MISANIA", "nxrtBajosRec")
            };
            foreach (var p in pares)
            {
                // The file name is built from a fixed prefix and the port.
                var f = Path.Combine(carpeta, "203.0.113.10_" + p.Item1 + ".ini");
                bool ok = false;
                // Any read, copy or write error counts the server as not entered.
                try
                {
                    if (File.Exists(f))
                    {
                        var l = File.ReadAllLines(f);
                        // A line such as "ab = 'K=0'", with K the tuple's third item, matches with
                        // group 1 "ab ". It is rewritten as "ab ='K=1'" when turning on. Lines
                        // with any other value, or with no "=" before the value, are left alone.
                        for (int i = 0; i < l.Length; i++)
                        {
                            // solo la línea cuyo valor es la marca
                            var m = System.Text.RegularExpressions.Regex.Match(l[i],
                                @"^([^=;\[]+)=\s*'?" + p.Item3 + @"=[01]'?\s*$");
                            if (!m.Success) continue;
                            // Every matching line is rewritten, not just the first.
                            l[i] = m.Groups[1].Value + "='" + p.Item3 + "=" + (on ? "1" : "0") + "'";
                            ok = true;
                        }
                        if (ok)
                        {
                            // The single .bak-rush copy is overwritten on each change. Files with
                            // no marker line are never copied or written.
                            File.Copy(f, f + ".bak-rush", true);
                            File.WriteAllLines(f, l);
                        }
                    }
                }
                catch { ok = false; }
                (ok ? bien : sinEntrar).Add(p.Item2);
            }
            // Lists only the servers where the flag was actually changed.
            var msg = bien.Count > 0 ? "Modo bajos recursos " + (on ? "activado" : "desactivado") +
                " en: " + string.Join(", ", bien) + "." : "";
            // sin la marca guardada se explica cómo activarlo a mano
            if (sinEntrar.Count > 0 && on)
                msg += " En " + string.Join(", ", sinEntrar) +
                    @" actívalo dentro del juego (MISANIA: tablet > Pantalla > Rendimiento > Modo bajos recursos; los demás: menú F2) o entra una vez y vuelve a pulsar Optimizar.";
            // Trim drops the leading space when only the instructions were added. The result is
            // empty when turning off and no file changed.
            return msg.Trim();
        }
    }
}
