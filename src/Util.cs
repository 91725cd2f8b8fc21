/*
 * Static helpers for a game launcher. They find the game's install folder from the registry and a
 * list of fallback paths, hash files, extract zip archives, and edit INI files in place. P, Perfil
 * and the recommendation methods build graphics presets and pick one from the detected GPU name
 * and RAM size. Shared static state includes the Http client, the Json serializer, the Datos
 * folder and the ultimaReconexion timestamp, which lets VigilarReconexion act only once for each
 * rewrite of race.ini. LeerIni finds keys that EscribirIni writes as KEY=value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace MeldeRia
{
    static class Util
    {
        public static readonly string Datos =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MISANIA RUSH");
        /// <summary>
        /// The 30-minute timeout applies to every request sent through this shared client.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue, so large payloads are not rejected by the
        /// serializer's default limit.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // configs gráficos CSP (fuera de cfg) que conviene recortar en notebooks
        public static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> CspPocos =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>> {
                { "extension\\lighting_fx.ini", new Dictionary<string, Dictionary<string, string>> {
                    { "PERFORMANCE", new Dictionary<string, string> { { "CARS_WITH_LIGHTS", "3" } } },
                    { "BASIC", new Dictionary<string, string> { { "HEADLIGHTS_RANGE_MULT", "0.8" } } }
                } }
            };

        // ===== Windows =====
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int n);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);

        // ===== Archivos =====
        public static string BuscarAC()
        {
            // The first candidate that contains acs.exe wins. Registry-derived paths are added
            // first, so they take precedence over the fixed fallback folders.
            var cand = new List<string>();
            try {
                // Any registry or file error is swallowed, and the fixed fallbacks are still
                // tried.
                var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                string sp = k == null ? null : k.GetValue("SteamPath") as string;
                if (!string.IsNullOrEmpty(sp)) {
                    sp = sp.Replace('/', '\\'); cand.Add(sp);
                    string lf = Path.Combine(sp, @"steamapps\libraryfolders.vdf");
                    // The vdf file stores backslashes escaped, so each captured "path" value is
                    // unescaped, e.g. D:\\Games becomes D:\Games.
                    if (File.Exists(lf))
                        foreach (Match m in Regex.Matches(File.ReadAllText(lf), "\"path\"\\s+\"([^\"]+)\""))
                            cand.Add(m.Groups[1].Value.Replace(@"\\", "\\"));
                }
            } catch { }
            cand.AddRange(new[] { @"C:\Program Files (x86)\Steam", @"D:\SteamLibrary",
                                  @"E:\SteamLibrary", @"D:\Steam", @"E:\Steam" });
            foreach (string c in cand.Distinct()) {
                string ac = Path.Combine(c, @"steamapps\common\assettocorsa");
                // Returns null when no candidate holds acs.exe.
                if (File.Exists(Path.Combine(ac, "acs.exe"))) return ac;
            }
            return null;
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters with no
        /// separators.
        /// </summary>
        public static string Sha256(string f)
        {
            using (var fs = File.OpenRead(f))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        public static void Extraer(string zip, string destino)
        {
            // The trailing separator stops a sibling folder such as "game2" from passing the
            // prefix check for "game".
            string baseFull = Path.GetFullPath(destino).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Entries that resolve outside the destination are skipped silently, and existing
            // files are overwritten.
            using (var archive = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry e in archive.Entries)
                {
                    string dest = Path.GetFullPath(Path.Combine(destino, e.FullName));
                    // evita archivos escapando del juego (zip con rutas tipo ../../)
                    if (!dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) continue;
                    // An entry with an empty Name is a directory entry (its FullName ends in a
                    // slash), so only the folder is created.
                    if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(dest);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(dest)); e.ExtractToFile(dest, true); }
                }
        }

        // toca solo las claves indicadas; el resto del ini queda como estaba
        public static void EscribirIni(string ruta, Dictionary<string, Dictionary<string, string>> cambios)
        {
            // A missing file starts as an empty list and is created by the final write.
            var lin = File.Exists(ruta) ? File.ReadAllLines(ruta).ToList() : new List<string>();
            foreach (var sec in cambios)
            {
                // The section header match ignores case and surrounding whitespace, and only the
                // first matching header is edited.
                int si = lin.FindIndex(l => l.Trim().Equals("[" + sec.Key + "]", StringComparison.OrdinalIgnoreCase));
                // A new section goes at the end, with one blank line before it unless the last
                // line is already blank.
                if (si < 0) { if (lin.Count > 0 && lin[lin.Count - 1].Trim() != "") lin.Add(""); lin.Add("[" + sec.Key + "]"); si = lin.Count - 1; }
                int fin = si + 1;  // fin = primera línea de la sección siguiente
                while (fin < lin.Count && !lin[fin].TrimStart().StartsWith("[")) fin++;
                foreach (var clave in sec.Value)
                {
                    int found = -1;
                    // The search stays within the section. It ignores case and allows spaces
                    // before '='. A matched line is rewritten as KEY=value, so its original
                    // spacing and any trailing text are lost.
                    for (int i = si + 1; i < fin; i++)
                        if (Regex.IsMatch(lin[i], @"^\s*" + Regex.Escape(clave.Key) + @"\s*=", RegexOptions.IgnoreCase)) { found = i; break; }
                    if (found >= 0) lin[found] = clave.Key + "=" + clave.Value;
                    else
                    {   // insertar antes de las líneas en blanco finales de la sección
                        // Example: lines "[A]", "x=1", "", "[B]" give si=0 and fin=3. at steps
                        // back to 2, so the new key lands after x=1 and the blank line before [B]
                        // is kept. fin++ keeps the range covering the inserted line for the next
                        // key.
                        int at = fin;
                        while (at > si + 1 && lin[at - 1].Trim() == "") at--;
                        lin.Insert(at, clave.Key + "=" + clave.Value);
                        fin++;
                    }
                }
            }
            File.WriteAllLines(ruta, lin);
        }

        /// <summary>
        /// Returns the first match in the section, or null if the file or key is missing. The value
        /// runs up to any ';' and is trimmed.
        /// </summary>
        public static string LeerIni(string ruta, string seccion, string clave)
        {
            if (!File.Exists(ruta)) return null;
            string actual = "";
            foreach (string l in File.ReadAllLines(ruta))
            {
                string t = l.Trim();
                // Every header with this name is searched, so repeated sections act as one.
                if (t.StartsWith("[")) { actual = t.Trim('[', ']'); continue; }
                if (!actual.Equals(seccion, StringComparison.OrdinalIgnoreCase)) continue;
                // Because '=' must follow the key, a key such as SIZE does not match a line like
                // SIZE_X=.
                var m = Regex.Match(t, "^" + Regex.Escape(clave) + @"\s*=\s*([^;]*)", RegexOptions.IgnoreCase);
                if (m.Success) return m.Groups[1].Value.Trim();
            }
            return null;
        }

        /// <summary>
        /// Builds a full preset from 13 positional values, so the argument order in Perfil must
        /// follow this signature. MOTION_BLUR and DOF are always 0, and post-processing is always
        /// enabled.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> P(string sombra, string aniso, string aa,
            string mundo, string cubo, string lejos, string caras, string humo, string espejo,
            string ppq, string glare, string rayos, string hq)
        {
            return new Dictionary<string, Dictionary<string, string>>
            {
                { "VIDEO",         new Dictionary<string, string>{ { "SHADOW_MAP_SIZE", sombra }, { "ANISOTROPIC", aniso }, { "AASAMPLES", aa } } },
                { "ASSETTOCORSA",  new Dictionary<string, string>{ { "WORLD_DETAIL", mundo } } },
                { "CUBEMAP",       new Dictionary<string, string>{ { "SIZE", cubo }, { "FARPLANE", lejos }, { "FACES_PER_FRAME", caras } } },
                { "EFFECTS",       new Dictionary<string, string>{ { "SMOKE", humo }, { "MOTION_BLUR", "0" } } },
                { "MIRROR",        new Dictionary<string, string>{ { "SIZE", espejo }, { "HQ", hq } } },
                { "POST_PROCESS",  new Dictionary<string, string>{ { "ENABLED", "1" }, { "QUALITY", ppq }, { "GLARE", glare }, { "DOF", "0" }, { "RAYS_OF_GOD", rayos } } }
            };
        }

        /// <summary>
        /// Each call builds new dictionaries, so callers (and the first case) can change the
        /// result. Any unknown name, including "Alto", falls to the default.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> Perfil(string nombre)
        {
            switch (nombre)
            {
                // notebooks de oficina: sombras 512, sin espejo 3D ni cubemaps dinámicos
                case "Pocos recursos":
                {
                    var q = P("512", "4", "1", "2", "256", "200", "0", "1", "256", "0", "0", "0", "0");
                    // These keys are added on top of what P produces.
                    q["EFFECTS"]["RENDER_SMOKE_IN_MIRROR"] = "0";
                    q["MIRROR_TEXTURE"] = new Dictionary<string, string> { { "ENABLED", "0" } };
                    q["VIDEO"]["FPS_CAP_MS"] = "16.6667";   // ~60 fps
                    return q;
                }
                case "Bajo":  return P("1024", "4", "1", "2", "256", "300", "1", "1", "512", "1", "0", "0", "0");
                case "Medio": case "Equilibrado": return P("2048", "8", "2", "3", "512", "600", "1", "2", "512", "2", "2", "0", "0");
                case "Ultra": return P("4096", "16", "4", "5", "2048", "2000", "2", "4", "1024", "4", "4", "1", "1");
                default:      return P("2048", "16", "2", "4", "1024", "1000", "1", "3", "1024", "3", "3", "1", "0");  // Alto
            }
        }

        // RAM total en MB (WMI); 0 si no se puede leer
        public static long RamMb()
        {
            // Uses the first WMI result and converts bytes to MB. For example, 17,179,869,184
            // bytes gives 16384.
            try {
                using (var s = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    foreach (ManagementObject o in s.Get())
                        return Convert.ToInt64(o["TotalPhysicalMemory"]) / (1024 * 1024);
            } catch { }
            return 0;
        }

        // como Recomendado, pero la RAM degrada un escalón y el silicio sin GPU dedicada va directo a Pocos recursos
        public static string RecomendadoPc(string g, long ramMb)
        {
            // A RAM size of 0 means unknown, and only the GPU decides. Example: an RTX 3080 gives
            // Ultra, but with 8192 MB it drops to Equilibrado, skipping Alto. With 6000 MB it
            // drops to Pocos recursos.
            string r = Recomendado(g);
            if (r == "Bajo" || (ramMb > 0 && ramMb < 7000)) return "Pocos recursos";
            if (r == "Medio" || (ramMb > 0 && ramMb < 12000)) return "Equilibrado";
            return r;
        }

        public static string Recomendado(string g)
        {
            // Null becomes empty and ends as Bajo. The checks run from highest to lowest: "RTX
            // 3060" fails the Ultra pattern and matches Alto, "GTX 1070" reaches Medio.
            g = (g ?? "").ToUpperInvariant();
            if (Regex.IsMatch(g, @"RTX\s*(30[7-9]0|40[6-9]0|50\d0)|RX\s*(6[89]\d0|7[89]\d0|9\d{3})")) return "Ultra";
            if (Regex.IsMatch(g, @"1080|RTX\s*20|RTX\s*30[56]0|RTX\s*40[56]0|RX\s*(5[67]\d0|6[67]\d0|7[67]\d0)")) return "Alto";
            if (Regex.IsMatch(g, @"10[67]0|16[56]0|RX\s*(4[78]0|5[78]0|590|5500)")) return "Medio";
            return "Bajo";
        }

        public static string Gpu()
        {
            // The last adapter that passes the filter wins. The Contains checks are
            // case-sensitive. If none passes, the empty string is returned, which Recomendado maps
            // to Bajo.
            string mejor = "";
            try {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string n = Convert.ToString(o["Name"]);
                        if (!n.Contains("Basic") && !n.Contains("Virtual") && !n.Contains("Parsec")) mejor = n;
                    }
            } catch { }
            return mejor;
        }

        public static int CompararVersion(string a, string b)
        {
            Version va, vb;
            // When both strings parse, the comparison is numeric, so 1.10 is greater than 1.9.
            // Otherwise it falls back to ordinal string order, where "1.10" sorts before "1.9".
            if (Version.TryParse(a, out va) && Version.TryParse(b, out vb)) return va.CompareTo(vb);
            return string.CompareOrdinal(a, b);
        }

        public static void Abrir(string url)
        {
            // An elevated process hands the URL to SteamListo.Ejecutar instead of starting it
            // through the shell.
            if (SteamListo.YoElevado())
            {
                SteamListo.Ejecutar(url, "", null);
                return;
            }
            // Shell start failures are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        public static bool VolverAlJuego()
        {
            // Only the first acs process with a main window is used. The result of
            // SetForegroundWindow is returned, or false when no such window exists.
            foreach (Process p in Process.GetProcessesByName("acs"))
                try
                {
                    IntPtr h = p.MainWindowHandle;
                    if (h == IntPtr.Zero) continue;
                    if (IsIconic(h)) ShowWindow(h, 9);  // SW_RESTORE
                    return SetForegroundWindow(h);
                }
                catch { }
            return false;
        }

        // busca actualizaciones en segundo plano sin molestar si falla la red
        public static async Task<string> VersionNueva()
        {
            try
            {
                // The result is also stored in Actualizador.Ultima, so other code can read it
                // later. The version is taken from its "version" entry.
                Actualizador.Ultima = await Actualizador.Buscar();
                return Actualizador.Ultima == null ? null : Convert.ToString(Actualizador.Ultima["version"]);
            }
            catch { return null; }
        }

        /// <summary>
        /// Last write time of race.ini that already triggered a relaunch. It starts at MinValue, so
        /// the first fresh write qualifies.
        /// </summary>
        static DateTime ultimaReconexion = DateTime.MinValue;
        public static void VigilarReconexion()
        {
            try
            {
                // Does nothing while acs or Content Manager is running.
                if (Process.GetProcessesByName("acs").Length > 0 || Process.GetProcessesByName("Content Manager").Length > 0) return;
                string race = Documentos("Assetto Corsa\\cfg\\race.ini");
                if (!File.Exists(race)) return;
                DateTime tocado = File.GetLastWriteTime(race);
                // Example: a file written 30 seconds ago and newer than ultimaReconexion passes. A
                // second poll that sees the same timestamp returns here.
                if ((DateTime.Now - tocado).TotalSeconds > 90 || tocado <= ultimaReconexion) return;  // solo si AC acaba de reescribirlo
                // All three values must match exactly, the server IP as a literal string.
                if (LeerIni(race, "RESTART", "ACTIVE") != "1" || LeerIni(race, "REMOTE", "ACTIVE") != "1" || LeerIni(race, "REMOTE", "SERVER_IP") != "203.0.113.10") return;
                // Recorded before launching, so later polls do not launch a second time for the
                // same write.
                ultimaReconexion = tocado;
                // If SERVER_HTTP_PORT is missing, LeerIni returns null and the port is left empty
                // in the URL.
                SteamListo.AbrirCuandoListo("acmanager://race/online/join?ip=203.0.113.10&httpPort=" + LeerIni(race, "REMOTE", "SERVER_HTTP_PORT"));
            }
            catch { }
        }

        public static string Documentos(string rel)
        {
            // Personal resolves to the user's Documents folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), rel);
        }
    }
}
