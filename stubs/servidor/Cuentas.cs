// Sustituto del servicio de cuentas (https://cuenta-club.example): no es el de verdad, que enlaza con
// el inicio de sesión de Steam. Aquí la página /vincular confirma un código con la SteamID que se le
// escribe. Todo vive en memoria: códigos, tokens de cada dispositivo, controles en la nube,
// inventarios, favoritos, presets compartidos y peticiones de la vista TV. La consola /api/admin
// (que manda en otras máquinas) solo comprueba el token y contesta lo que tiene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace MeldeRia.Sustituto
{
    static class Cuentas
    {
        class Codigo { public string Texto, Propuesto, SteamId, Nombre; public DateTime Caduca; }
        class Piloto
        {
            public string SteamId, Nombre, Controles;
            public object Inventario;
            public Dictionary<string, object> Ajustes = new Dictionary<string, object>();
            public List<Dictionary<string, object>> Tv = new List<Dictionary<string, object>>();
        }
        class Preset { public int Id, Usos; public string Autor, Nombre, Descripcion, Volante, VolanteNombre, Ini; public HashSet<string> Votos = new HashSet<string>(); }

        const int CADUCA = 600;
        static readonly object cerrojo = new object();
        static readonly Dictionary<string, Codigo> codigos = new Dictionary<string, Codigo>();   // por sondeo
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();    // token -> steamid
        static readonly Dictionary<string, Piloto> pilotos = new Dictionary<string, Piloto>();
        static readonly List<Preset> presets = new List<Preset>();
        static readonly string[] ADMIN = { "servicios", "acciones", "servicio", "aplicar", "config", "log", "carga", "usuarios" };

        public static Respuesta Atender(Peticion p)
        {
            lock (cerrojo)
            {
                string c = p.Camino;
                if (c == "/vincular") return Vincular(p);
                // El token, si viene, ha de ser uno que este servicio haya dado.
                Piloto yo = null;
                if (p.Cabeceras.TryGetValue("Authorization", out string aut))
                {
                    if (!aut.StartsWith("Bearer ") || !tokens.TryGetValue(aut.Substring(7), out string sid)) return Respuesta.Error("token no válido", 401);
                    yo = pilotos[sid];
                }
                if (c.StartsWith("/api/admin/")) return yo == null ? Respuesta.Error("falta el token", 401) : Admin(p, c.Substring(11), yo);
                if (!c.StartsWith("/cuenta-api/")) return Respuesta.NoHay();
                string ruta = c.Substring(12);
                var d = p.Json();
                string id = p.Consulta("id");
                switch (ruta)
                {
                    case "disp/codigo": return NuevoCodigo(Texto(d, "steamid_propuesto"));
                    case "disp/esperar": return Esperar(Texto(d, "sondeo"));
                    case "presets/lista": return Respuesta.De(new Dictionary<string, object> { { "presets", presets.Select(x => Ficha(x, yo)).ToList() } });
                    case "presets/ver":
                        var v = presets.FirstOrDefault(x => x.Id.ToString() == id);
                        return v == null ? Respuesta.Error("ese preset no existe", 404) : Respuesta.De(new Dictionary<string, object> { { "id", v.Id }, { "nombre", v.Nombre }, { "ini", v.Ini } });
                    case "presets/uso":
                        var u = Buscar(d);
                        if (u == null) return Respuesta.Error("ese preset no existe", 404);
                        u.Usos++;
                        return Ok();
                }
                if (yo == null) return Respuesta.Error("falta el token", 401);
                switch (ruta)
                {
                    case "disp/desvincular":
                        tokens.Remove(p.Cabeceras["Authorization"].Substring(7));
                        return Ok();
                    case "disp/yo": return Respuesta.De(new Dictionary<string, object> { { "steamid", yo.SteamId }, { "nombre", yo.Nombre } });
                    case "disp/perfil":
                        return Respuesta.De(new Dictionary<string, object> { { "steamid", yo.SteamId }, { "nombre", yo.Nombre }, { "avatar", "" },
                            { "dispositivos", tokens.Values.Count(x => x == yo.SteamId) }, { "inventario", yo.Inventario }, { "ajustes", yo.Ajustes },
                            { "presets", presets.Count(x => x.Autor == yo.SteamId) } });
                    case "disp/inventario":
                        yo.Inventario = d.ContainsKey("items") ? d["items"] : null;
                        if (d.ContainsKey("ajustes"))
                            foreach (var kv in d["ajustes"].Deserialize<Dictionary<string, object>>()) yo.Ajustes[kv.Key] = kv.Value;
                        return Respuesta.De(new Dictionary<string, object> { { "ok", true }, { "ajustes", yo.Ajustes } });
                    case "disp/controles":
                        if (p.Metodo == "GET")
                            return yo.Controles == null ? Respuesta.Error("no tienes controles en la nube", 404) : Respuesta.De(new Dictionary<string, object> { { "ini", yo.Controles } });
                        string ini = Texto(d, "ini");
                        if (!IniValido(ini)) return Respuesta.Error("controls.ini vacío o de más de 64 KB", 400);
                        yo.Controles = ini;
                        return Ok();
                    case "presets/publicar": return Publicar(d, yo);
                    case "presets/votar":
                        var pv = Buscar(d);
                        if (pv == null) return Respuesta.Error("ese preset no existe", 404);
                        if (Texto(d, "voto") == "1") pv.Votos.Add(yo.SteamId); else pv.Votos.Remove(yo.SteamId);
                        return Respuesta.De(new Dictionary<string, object> { { "votos", pv.Votos.Count }, { "votado", pv.Votos.Contains(yo.SteamId) } });
                    case "presets/borrar":
                        var pb = Buscar(d);
                        if (pb == null) return Respuesta.Error("ese preset no existe", 404);
                        if (pb.Autor != yo.SteamId) return Respuesta.Error("ese preset no es tuyo", 403);
                        presets.Remove(pb);
                        return Ok();
                    case "tv/yo": return Respuesta.De(new Dictionary<string, object> { { "steamid", yo.SteamId }, { "nombre", yo.Nombre }, { "peticiones", yo.Tv } });
                    case "tv/pedir":
                    case "tv/enviar":
                        if (string.IsNullOrEmpty(Texto(d, "cam"))) return Respuesta.Error("falta la cámara", 400);
                        yo.Tv.Add(new Dictionary<string, object> { { "tipo", ruta.Substring(3) }, { "cam", Texto(d, "cam") }, { "piloto", Texto(d, "piloto") },
                            { "larga", d.ContainsKey("larga") && d["larga"].ValueKind == JsonValueKind.True } });
                        return Ok();
                }
                return Respuesta.NoHay();
            }
        }

        static Respuesta NuevoCodigo(string propuesto)
        {
            var c = new Codigo { Texto = Aleatorio("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6), Propuesto = propuesto, Caduca = DateTime.UtcNow.AddSeconds(CADUCA) };
            string sondeo = Aleatorio("0123456789abcdef", 32);
            codigos[sondeo] = c;
            return Respuesta.De(new Dictionary<string, object> { { "codigo", c.Texto }, { "sondeo", sondeo }, { "caduca_en", CADUCA } });
        }

        static Respuesta Esperar(string sondeo)
        {
            if (sondeo == null || !codigos.TryGetValue(sondeo, out var c) || DateTime.UtcNow > c.Caduca)
            {
                if (sondeo != null) codigos.Remove(sondeo);
                return Respuesta.De(new Dictionary<string, object> { { "estado", "caducado" } });
            }
            if (c.SteamId == null) return Respuesta.De(new Dictionary<string, object> { { "estado", "esperando" } });
            codigos.Remove(sondeo);
            string token = Aleatorio("0123456789abcdef", 40);
            if (!pilotos.TryGetValue(c.SteamId, out var yo)) pilotos[c.SteamId] = yo = new Piloto { SteamId = c.SteamId };
            yo.Nombre = c.Nombre;
            tokens[token] = c.SteamId;
            return Respuesta.De(new Dictionary<string, object> { { "estado", "ok" }, { "token", token }, { "steamid", yo.SteamId }, { "nombre", yo.Nombre }, { "avatar", "" } });
        }

        // La página que abre el launcher: se escribe el código y la SteamID (la de este PC ya viene puesta).
        static Respuesta Vincular(Peticion p)
        {
            string aviso = "";
            if (p.Metodo == "POST")
            {
                var f = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(p.Cuerpo));
                string texto = (f["codigo"] ?? "").Trim().ToUpperInvariant();
                var c = codigos.Values.FirstOrDefault(x => x.Texto == texto && DateTime.UtcNow <= x.Caduca);
                string sid = string.IsNullOrWhiteSpace(f["steamid"]) ? c?.Propuesto : f["steamid"].Trim();
                if (c == null) aviso = "Ese código no existe o ha caducado.";
                else if (sid == null || !Regex.IsMatch(sid, "^7656119\\d{10}$")) aviso = "Esa SteamID no vale.";
                else
                {
                    c.SteamId = sid;
                    c.Nombre = string.IsNullOrWhiteSpace(f["nombre"]) ? "Piloto " + sid.Substring(13) : f["nombre"].Trim();
                    aviso = "Hecho: el launcher queda enlazado con " + c.Nombre + ".";
                }
            }
            string html = "<!doctype html><meta charset=utf-8><title>Enlazar el launcher</title><h1>Enlazar el launcher (sustituto)</h1><p>" + HttpUtility.HtmlEncode(aviso) +
                "</p><form method=post><p><label>Código <input name=codigo></label></p><p><label>SteamID <input name=steamid placeholder=\"la de este PC\"></label></p>" +
                "<p><label>Nombre <input name=nombre></label></p><button>Enlazar</button></form>";
            return new Respuesta { Codigo = aviso.StartsWith("Hecho") || p.Metodo == "GET" ? 200 : 400, Tipo = "text/html; charset=utf-8", Cuerpo = Encoding.UTF8.GetBytes(html) };
        }

        static Respuesta Publicar(Dictionary<string, JsonElement> d, Piloto yo)
        {
            string ini = Texto(d, "ini");
            if (!IniValido(ini)) return Respuesta.Error("controls.ini vacío o de más de 64 KB", 400);
            // Uno por piloto: publicar otra vez lo actualiza.
            var x = presets.FirstOrDefault(y => y.Autor == yo.SteamId);
            bool actualizado = x != null;
            if (x == null) presets.Add(x = new Preset { Id = presets.Select(y => y.Id).DefaultIfEmpty(0).Max() + 1, Autor = yo.SteamId });
            x.Ini = ini;
            x.Volante = Texto(d, "volante");
            x.VolanteNombre = Texto(d, "volante_nombre");
            x.Nombre = string.IsNullOrWhiteSpace(Texto(d, "nombre")) ? x.VolanteNombre : Texto(d, "nombre");
            x.Descripcion = Texto(d, "descripcion");
            var r = new Dictionary<string, object> { { "ok", true }, { "id", x.Id } };
            if (actualizado) r["actualizado"] = true;
            return Respuesta.De(r);
        }

        static Dictionary<string, object> Ficha(Preset x, Piloto yo)
        {
            return new Dictionary<string, object> { { "id", x.Id }, { "nombre", x.Nombre }, { "descripcion", x.Descripcion }, { "volante", x.Volante },
                { "volante_nombre", x.VolanteNombre }, { "autor", pilotos[x.Autor].Nombre }, { "usos", x.Usos }, { "votos", x.Votos.Count },
                { "mio", yo != null && x.Autor == yo.SteamId }, { "votado", yo != null && x.Votos.Contains(yo.SteamId) } };
        }

        // La consola de servidores: solo mira el token y la ruta; no manda en ninguna máquina.
        static Respuesta Admin(Peticion p, string ruta, Piloto yo)
        {
            if (!ADMIN.Contains(ruta)) return Respuesta.Error("ruta desconocida", 404);
            var r = new Dictionary<string, object> { { "ok", true }, { "ruta", ruta }, { "servidor", p.Consulta("servidor") } };
            if (ruta == "usuarios") r["usuarios"] = pilotos.Values.Select(x => new Dictionary<string, object> { { "steamid", x.SteamId }, { "nombre", x.Nombre } }).ToList();
            if (p.Metodo == "POST") r["recibido"] = p.Json();
            return Respuesta.De(r);
        }

        static bool IniValido(string ini) { return !string.IsNullOrEmpty(ini) && Encoding.UTF8.GetByteCount(ini) <= 65536; }
        static Preset Buscar(Dictionary<string, JsonElement> d) { return presets.FirstOrDefault(x => x.Id.ToString() == Texto(d, "id")); }
        static string Texto(Dictionary<string, JsonElement> d, string k)
        {
            return !d.ContainsKey(k) || d[k].ValueKind == JsonValueKind.Null ? null : d[k].ValueKind == JsonValueKind.String ? d[k].GetString() : d[k].GetRawText();
        }
        static string Aleatorio(string letras, int n) { return new string(Enumerable.Range(0, n).Select(_ => letras[RandomNumberGenerator.GetInt32(letras.Length)]).ToArray()); }
        static Respuesta Ok() { return Respuesta.De(new Dictionary<string, object> { { "ok", true } }); }
    }
}
