// Sustituto del servidor de la comunidad (http://203.0.113.10) y de sus servidores de Assetto
// Corsa (203.0.113.10:8081 a 8085). No es el de verdad: lo que dice sale de contenido/ (servidores,
// nombres de coches, paquetes, launcher, Minecraft, ficheros) y de lo que se le cuenta en memoria
// (MISANIA ONLINE, un servidor de juego, solo guarda quién se ha reportado en cada sala).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace MeldeRia.Sustituto
{
    static class Club
    {
        const string BASE = "http://203.0.113.10";

        public static Respuesta Atender(Peticion p)
        {
            if (p.Puerto != 80) return Juego(p.Puerto, p.Camino);
            string c = p.Camino;
            if (c == "/api/estado") return Respuesta.De(new Dictionary<string, object> { { "servidores", Servidores().Select(Estado).ToList() } });
            if (c == "/descargas/manifiesto.json") return Respuesta.De(new Dictionary<string, object> { { "items", Paquetes().Select(Item).ToList() } });
            if (c.StartsWith("/descargas/paquetes/") && c.EndsWith(".zip"))
            {
                var paq = Paquetes().FirstOrDefault(x => Path.GetFileName(x) == Path.GetFileNameWithoutExtension(c));
                return paq == null ? Respuesta.NoHay() : Respuesta.Bytes(ZipDe(paq), "application/zip");
            }
            if (c == "/descargas/launcher.json" || c == "/descargas/launcher-prueba.json") return Launcher(Path.GetFileNameWithoutExtension(c));
            if (c == "/descargas/launcher.zip" || c == "/descargas/launcher-prueba.zip")
            {
                string dir = Path.Combine(Servidor.Contenido, Path.GetFileNameWithoutExtension(c), "archivos");
                return Directory.Exists(dir) ? Respuesta.Bytes(Servidor.Zip(dir, ""), "application/zip") : Respuesta.NoHay();
            }
            if (c.StartsWith("/srv/") && c.Split('/').Length > 3) return Juego(int.Parse(c.Split('/')[2]), c.Substring(c.IndexOf('/', 5)));
            if (c.StartsWith("/lon-api/") && p.Metodo == "POST") return Online.Atender(c.Substring(9), p.Json());
            if (c == "/minecraft/mods.json") return ModsMinecraft();
            // Lo demás, tal cual de contenido/ (nombres de coches, perfil del G29, coches de camiones, mods...).
            return Servidor.Servir(c, c.EndsWith(".json") ? "application/json" : "application/octet-stream");
        }

        // ---- servidores de juego ----

        static List<Dictionary<string, JsonElement>> Servidores()
        {
            var d = Servidor.LeerJson("servidores.json");
            return d == null ? new List<Dictionary<string, JsonElement>>() : d["servidores"].Deserialize<List<Dictionary<string, JsonElement>>>();
        }

        static bool Encendido(Dictionary<string, JsonElement> s) { return !(s.ContainsKey("apagado") && s["apagado"].GetBoolean()); }
        static List<string> Lista(Dictionary<string, JsonElement> s, string k) { return s.ContainsKey(k) ? s[k].Deserialize<List<string>>() : new List<string>(); }

        static Dictionary<string, object> Estado(Dictionary<string, JsonElement> s)
        {
            bool on = Encendido(s);
            return new Dictionary<string, object>
            {
                { "nombre", s["nombre"].GetString() }, { "online", on },
                { "jugadores", on ? Lista(s, "jugadores") : new List<string>() },
                { "plazas", s["plazas"].GetInt32() }, { "trafico", s.ContainsKey("trafico") ? s["trafico"].GetInt32() : 0 },
                { "http", s["puerto"].GetInt32() },
            };
        }

        // Lo que contesta cada servidor de Assetto Corsa en su puerto http; apagado, nada.
        static Respuesta Juego(int puerto, string camino)
        {
            var s = Servidores().FirstOrDefault(x => x["puerto"].GetInt32() == puerto);
            if (s == null || !Encendido(s)) return null;
            var info = new Dictionary<string, object>
            {
                { "name", s["nombre"].GetString() }, { "clients", Lista(s, "jugadores").Count }, { "maxclients", s["plazas"].GetInt32() },
                { "track", s.ContainsKey("pista") ? s["pista"].GetString() : "" }, { "cars", Lista(s, "coches") },
            };
            if (camino == "/INFO") return Respuesta.De(info);
            // Los que solo tienen /INFO (sin el plugin de detalles) contestan 404 aquí.
            if (camino != "/api/details" || s.ContainsKey("soloInfo")) return Respuesta.NoHay();
            if (s.ContainsKey("features")) info["features"] = Lista(s, "features");
            return Respuesta.De(info);
        }

        // ---- descargas ----

        // Cada carpeta de contenido/paquetes/<tipo>/ es un paquete.
        static IEnumerable<string> Paquetes()
        {
            string raiz = Path.Combine(Servidor.Contenido, "paquetes");
            return Directory.Exists(raiz) ? Directory.GetDirectories(raiz).SelectMany(Directory.GetDirectories).OrderBy(x => x, StringComparer.Ordinal) : new string[0];
        }

        static byte[] ZipDe(string paquete) { return Servidor.Zip(paquete, Path.GetFileName(paquete) + "/"); }

        static Dictionary<string, object> Item(string paquete)
        {
            string id = Path.GetFileName(paquete);
            byte[] zip = ZipDe(paquete);
            string sha = Servidor.Hex(SHA256.HashData(zip));
            var nombres = Servidor.LeerJson("ac", "coches.json");
            string servidor = Servidores().Where(s => Lista(s, "coches").Contains(id) || (s.ContainsKey("pista") && s["pista"].GetString() == id)).Select(s => s.ContainsKey("id") ? s["id"].GetString() : "").FirstOrDefault() ?? "";
            return new Dictionary<string, object>
            {
                { "id", id }, { "nombre", nombres != null && nombres.ContainsKey(id) ? nombres[id].GetString().Split(" | ")[0] : id },
                { "tipo", Path.GetFileName(Path.GetDirectoryName(paquete)) }, { "url", BASE + "/descargas/paquetes/" + id + ".zip" },
                { "sha256", sha }, { "version", sha.Substring(0, 12) }, { "carpeta_zip", id }, { "tam", zip.Length }, { "servidor", servidor },
            };
        }

        // El launcher nuevo, solo si el contenido tiene uno (contenido/launcher/version.txt y archivos/).
        static Respuesta Launcher(string canal)
        {
            string dir = Path.Combine(Servidor.Contenido, canal);
            string version = Servidor.Fichero(canal, "version.txt");
            if (version == null || !Directory.Exists(Path.Combine(dir, "archivos"))) return Respuesta.NoHay();
            string notas = Servidor.Fichero(canal, "notas.txt");
            return Respuesta.De(new Dictionary<string, object>
            {
                { "version", File.ReadAllText(version).Trim() }, { "notas", notas == null ? "" : File.ReadAllText(notas).Trim() },
                { "obligatoria", File.Exists(Path.Combine(dir, "obligatoria")) }, { "url", BASE + "/descargas/" + canal + ".zip" },
                { "sha256", Servidor.Hex(SHA256.HashData(Servidor.Zip(Path.Combine(dir, "archivos"), ""))) },
            });
        }

        // La lista de mods de Minecraft: contenido/minecraft/version.json y un fichero por mod en mods/<carpeta>/.
        static Respuesta ModsMinecraft()
        {
            var v = Servidor.LeerJson("minecraft", "version.json");
            if (v == null) return Respuesta.NoHay();
            string raiz = Path.Combine(Servidor.Contenido, "minecraft", "mods");
            var mods = Directory.Exists(raiz) ? Directory.GetFiles(raiz, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal).Select(f =>
            {
                byte[] b = File.ReadAllBytes(f);
                string carpeta = Path.GetFileName(Path.GetDirectoryName(f)), fichero = Path.GetFileName(f);
                return new Dictionary<string, object>
                {
                    { "nombre", Path.GetFileNameWithoutExtension(f) }, { "carpeta", carpeta }, { "fichero", fichero },
                    { "url", BASE + "/minecraft/mods/" + carpeta + "/" + fichero }, { "tamano", b.Length }, { "sha1", Servidor.Hex(SHA1.HashData(b)) },
                };
            }).ToList() : new List<Dictionary<string, object>>();
            return Respuesta.De(new Dictionary<string, object> { { "minecraft", v["minecraft"].GetString() }, { "fabric_loader", v["fabric_loader"].GetString() }, { "mods", mods } });
        }
    }

    // MISANIA ONLINE: un servidor de juego, así que un sustituto sencillo que guarda en memoria quién
    // se ha reportado y contesta con los demás de la misma sala.
    static class Online
    {
        class Jugador { public string Nombre, Sala; public object D, Ruta; public DateTime Visto; }
        static readonly Dictionary<string, Jugador> jugadores = new Dictionary<string, Jugador>();

        public static Respuesta Atender(string accion, Dictionary<string, JsonElement> d)
        {
            string id = d.ContainsKey("id") ? d["id"].GetString() : "";
            if (string.IsNullOrEmpty(id)) return Respuesta.De(new Dictionary<string, object> { { "ok", false }, { "error", "falta el id" } }, 400);
            lock (jugadores)
            {
                if (accion == "salir") { jugadores.Remove(id); return Respuesta.De(new Dictionary<string, object> { { "ok", true } }); }
                if (!jugadores.TryGetValue(id, out var j)) jugadores[id] = j = new Jugador();
                j.Nombre = d.ContainsKey("nombre") ? d["nombre"].GetString() : "";
                j.Sala = d.ContainsKey("sala") ? d["sala"].GetString() : "misania";
                j.Visto = DateTime.UtcNow;
                if (accion == "estado") j.D = d.ContainsKey("d") ? d["d"] : null;
                else if (accion == "ruta") j.Ruta = d.Where(kv => kv.Key is "op" or "juego" or "origen" or "destino" or "ruta").ToDictionary(kv => kv.Key, kv => (object)kv.Value);
                else return Respuesta.NoHay();
                var otros = jugadores.Where(kv => kv.Key != id && kv.Value.Sala == j.Sala && (DateTime.UtcNow - kv.Value.Visto).TotalSeconds < 60)
                    .Select(kv => new Dictionary<string, object> { { "nombre", kv.Value.Nombre }, { "d", kv.Value.D }, { "ruta", kv.Value.Ruta } }).ToList();
                return Respuesta.De(new Dictionary<string, object> { { "ok", true }, { "sala", j.Sala }, { "jugadores", otros }, { "ruta", j.Ruta } });
            }
        }
    }
}
