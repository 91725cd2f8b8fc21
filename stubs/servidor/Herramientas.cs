// Sustituto de las páginas de Content Manager y Custom Shaders Patch (https://acstuff.club) y de
// la de Fabric (https://meta.fabricmc.net). No son las de verdad: Content Manager, CSP y
// Minecraft son otros programas, así que lo que se baja son paquetes de relleno que hace el
// sustituto: un zip con un «Content Manager.exe» de relleno, un zip de CSP con su
// extension/config/data_manifest.ini (SHADERS_PATCH_BUILD) y un dwrite.dll de relleno, y un perfil
// de Fabric en JSON. Las versiones de CSP salen de contenido/csp/versiones.json. También las
// carátulas de Steam (https://cdn.cloudflare.steamstatic.com), tal cual de contenido/steam/.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MeldeRia.Sustituto
{
    static class Herramientas
    {
        public static Respuesta Acstuff(Peticion p)
        {
            if (p.Camino == "/app/latest.zip")
                return Rango(p, ZipDe(new Dictionary<string, string> { { "Content Manager.exe", "Content Manager (relleno del sustituto)" } }));
            if (p.Camino != "/patch/") return Respuesta.NoHay();
            var versiones = Servidor.LeerJson("csp", "versiones.json")["versiones"].Deserialize<List<Dictionary<string, JsonElement>>>();
            string pedida = p.Consulta("get");
            if (pedida == null)
            {
                // La página: un enlace por versión, la recomendada marcada.
                var html = new StringBuilder("<html><body><h1>Custom Shaders Patch</h1><ul>\n");
                foreach (var v in versiones)
                    html.Append("<li><a href=\"?get=" + v["version"].GetString() + "\">v" + v["version"].GetString() +
                        (v.ContainsKey("recomendada") ? " (recommended)" : "") + "</a></li>\n");
                return Respuesta.Bytes(Encoding.UTF8.GetBytes(html.Append("</ul></body></html>").ToString()), "text/html");
            }
            var ver = versiones.FirstOrDefault(v => v["version"].GetString() == pedida);
            if (ver == null) return Respuesta.NoHay();
            var ficheros = new Dictionary<string, string> { { "extension/config/data_manifest.ini", "[VERSION]\nSHADERS_PATCH_BUILD=" + ver["build"].GetInt32() + "\n" } };
            // Un zip roto (sin dwrite.dll), para cuando el contenido lo pide.
            if (!ver.ContainsKey("sinDll")) ficheros["dwrite.dll"] = "dwrite.dll (relleno del sustituto)";
            return Rango(p, ZipDe(ficheros));
        }

        // /v2/versions/loader/<minecraft>/<loader>/profile/json: el perfil de la versión de Fabric.
        public static Respuesta Fabric(Peticion p)
        {
            string[] c = p.Camino.Trim('/').Split('/');
            if (c.Length != 7 || c[0] != "v2" || c[2] != "loader" || c[5] != "profile" || c[6] != "json") return Respuesta.NoHay();
            string mc = c[3], loader = c[4];
            return Respuesta.De(new Dictionary<string, object>
            {
                { "id", "fabric-loader-" + loader + "-" + mc }, { "inheritsFrom", mc }, { "type", "release" },
                { "mainClass", "net.fabricmc.loader.impl.launch.knot.KnotClient" },
                { "arguments", new Dictionary<string, object> { { "game", new string[0] }, { "jvm", new string[0] } } },
                { "libraries", new[] { new Dictionary<string, object> { { "name", "net.fabricmc:fabric-loader:" + loader } } } },
            });
        }

        // /steam/apps/<appid>/<fichero>: la imagen de contenido/steam/apps/, 404 si no está.
        public static Respuesta Caratulas(Peticion p)
        {
            return p.Camino.StartsWith("/steam/") ? Servidor.Servir(p.Camino, "image/jpeg") : Respuesta.NoHay();
        }

        static byte[] ZipDe(Dictionary<string, string> ficheros)
        {
            using (var ms = new MemoryStream())
            {
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var f in ficheros)
                    {
                        var e = z.CreateEntry(f.Key);
                        e.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                        using (var w = e.Open()) { byte[] b = Encoding.UTF8.GetBytes(f.Value); w.Write(b, 0, b.Length); }
                    }
                return ms.ToArray();
            }
        }

        // Las descargas se pueden reanudar: "Range: bytes=N-" da 206 con lo que falta.
        static Respuesta Rango(Peticion p, byte[] todo)
        {
            if (!p.Cabeceras.TryGetValue("Range", out string rango) || !rango.StartsWith("bytes=") || !rango.EndsWith("-")) return Respuesta.Bytes(todo, "application/zip");
            long desde = long.Parse(rango.Substring(6, rango.Length - 7));
            if (desde >= todo.Length) return new Respuesta { Codigo = 416 };
            var r = Respuesta.Bytes(todo.Skip((int)desde).ToArray(), "application/zip");
            r.Codigo = 206;
            r.Cabeceras["Content-Range"] = "bytes " + desde + "-" + (todo.Length - 1) + "/" + todo.Length;
            return r;
        }
    }
}
