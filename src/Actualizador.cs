using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MeldeRia
{
    // Las actualizaciones del propio launcher, del servidor del club, y su arranque con Windows.
    internal static class Actualizador
    {
        const string URL = "http://203.0.113.10/descargas/";
        const string RUN = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string NOMBRE = "MISANIA RUSH";

        // El último resultado de Buscar (null: no hay versión nueva).
        public static Dictionary<string, object> Ultima;
        // --canal-prueba: se lee launcher-prueba.json.
        public static bool CanalPrueba;

        /// <summary>
        /// {version, notas, obligatoria, url, sha256} when the server has a newer version, else
        /// null. Never throws: an unreadable answer is null too.
        /// </summary>
        public static async Task<Dictionary<string, object>> Buscar()
        {
            try
            {
                var d = Util.Json.Deserialize<Dictionary<string, object>>(await Util.Http.GetStringAsync(URL + (CanalPrueba ? "launcher-prueba.json" : "launcher.json")));
                return Util.CompararVersion(Convert.ToString(d["version"]), Arranque.VERSION) > 0 ? d : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Downloads the launcher's folder as a zip, checks its SHA-256, puts its files in place
        /// and restarts. Returns null, or the error text.
        /// </summary>
        public static async Task<string> Aplicar(Dictionary<string, object> d, Action<long, long> progreso)
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            string zip = Path.Combine(Util.Datos, "launcher.zip");
            try
            {
                Directory.CreateDirectory(Util.Datos);
                using (var resp = await Util.Http.GetAsync(Convert.ToString(d["url"]), HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    long total = resp.Content.Headers.ContentLength ?? 0, hecho = 0;
                    using (var origen = await resp.Content.ReadAsStreamAsync())
                    using (var destino = File.Create(zip))
                    {
                        var buf = new byte[81920];
                        int n;
                        while ((n = await origen.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await destino.WriteAsync(buf, 0, n);
                            hecho += n;
                            progreso?.Invoke(hecho, total);
                        }
                    }
                }
                if (!string.Equals(Util.Sha256(zip), Convert.ToString(d["sha256"]), StringComparison.OrdinalIgnoreCase))
                    return "la descarga no coincide con su SHA-256";
                // Un archivo en uso (el exe que corre) no se puede sobrescribir: se aparta antes.
                using (var z = ZipFile.OpenRead(zip))
                    foreach (var e in z.Entries)
                    {
                        string f = Path.Combine(dir, e.FullName);
                        if (e.Name == "" || !File.Exists(f)) continue;
                        try { File.Delete(f); }
                        catch { File.Delete(f + ".old"); File.Move(f, f + ".old"); }
                    }
                Util.Extraer(zip, dir);
                Arranque.Reiniciar = true;
                Application.Exit();
                return null;
            }
            catch (Exception ex) { return ex.Message; }
            finally { try { File.Delete(zip); } catch { } }
        }

        // El launcher en el inicio de sesión, para que el vigilante de reconexión vaya desde el principio.
        public static Dictionary<string, object> ReconexionInicio(bool activo)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RUN))
            {
                if (activo) k.SetValue(NOMBRE, "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue(NOMBRE, false);
            }
            return new Dictionary<string, object> { { "ok", true }, { "activo", ReconexionActiva() } };
        }

        public static bool ReconexionActiva()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RUN))
                    return k != null && string.Equals(k.GetValue(NOMBRE) as string, "\"" + Application.ExecutablePath + "\"", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
