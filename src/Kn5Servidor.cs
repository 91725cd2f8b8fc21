/*
 * Runs a small HTTP/1.1 server on the loopback interface that lists installed cars' .kn5 models
 * and skin folders and streams chosen files, so a web page can preview them. Iniciar resolves the
 * cars folder, loads remembered origin permissions from disk and starts a background accept loop.
 * Each connection is handled on the thread pool: LeerCabeceras parses one request, then Responder
 * checks Host and Origin, answers CORS preflight, and dispatches to the JSON listings or to
 * ServirFichero. Permissions are shared across connections in the permitidos and denegados sets
 * under cerrojo, and the preguntando flag keeps permission prompts to one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Servidor HTTP local: lista de coches instalados (kn5 + skins) y acceso a sus ficheros para
// previsualizarlos desde la web.
//
// Seguridad: escucha solo en 127.0.0.1, comprueba la cabecera Host y acepta solo orígenes conocidos.
// Las rutas están validadas contra traversal y el servicio es de solo lectura.

internal static class Kn5Servidor
{
    public const int PUERTO = 47630;
    /// <summary>
    /// OrigenConPermiso treats this origin as always permitted, without storing it or prompting.
    /// </summary>
    private const string ORIGEN_APP = "http://rush.local";

    // Orígenes de la web: necesitan el permiso del usuario.
    private static readonly string[] ORIGENES_WEB =
    {
        "https://203-0-113-10.sslip.io",
        "http://203.0.113.10",
    };

    /// <summary>
    /// Allows letters, digits, space, underscore, dot, parentheses and hyphen, 1 to 120 characters.
    /// There is no slash or backslash, so a match is a single path segment. Dots are allowed, which
    /// is why ".." is checked separately wherever NOMBRE is used.
    /// </summary>
    private static readonly Regex NOMBRE = new Regex(@"^[A-Za-z0-9 _.()\-]{1,120}$");
    private static readonly string[] EXT_KN5 = { ".kn5" };
    private static readonly string[] EXT_IMG = { ".dds", ".png", ".jpg", ".jpeg" };

    /// <summary>
    /// Holds a full path with no trailing separator, or null when the game folder has no
    /// content\cars, which makes the protected endpoints answer 404. Iniciar and CambiarAc write
    /// it, and every request reads it.
    /// </summary>
    private static string carsDir;   // *\content\cars
    private static string ficheroPermisos;
    private static Func<string, bool> preguntar;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked in the /permiso handler, so at most one prompt
    /// is open at a time.
    /// </summary>
    private static int preguntando;

    // Permiso ya concedido (persistente en disco). Origen que no está aquí:
    // se le pregunta UNA vez y se recuerda.
    private static readonly HashSet<string> permitidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lives only in memory, so a refused origin is not asked again until the process restarts.
    /// Only permitidos is written to disk.
    /// </summary>
    private static readonly HashSet<string> denegados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards both permission sets, which are read and written from thread-pool threads.
    /// </summary>
    private static readonly object cerrojo = new object();

    private static TcpListener oyente;

    // ================================ arranque ================================

    // acDir: carpeta del juego; carpetaDatos: donde guardar los orígenes permitidos
    // pregunta(origen): muestra el aviso y devuelve true si el usuario acepta
    public static void Iniciar(string acDir, string carpetaDatos, Func<string, bool> pregunta)
    {
        // Any failure during setup, such as the port already being bound, is swallowed and leaves
        // oyente null, so the server simply does not run.
        try
        {
            // Normalizing with GetFullPath lets Dentro compare prefixes against the resolved
            // request paths.
            carsDir = acDir != null && Directory.Exists(Path.Combine(acDir, "content", "cars"))
                ? Path.GetFullPath(Path.Combine(acDir, "content", "cars")) : null;
            ficheroPermisos = Path.Combine(carpetaDatos, "permisos_vivo.txt");
            preguntar = pregunta;
            // Saved lines are trimmed and kept only if they exactly match an entry of
            // ORIGENES_WEB. Any other line in the file is ignored.
            if (File.Exists(ficheroPermisos))
                foreach (string o in File.ReadAllLines(ficheroPermisos))
                    if (Array.IndexOf(ORIGENES_WEB, o.Trim()) >= 0) permitidos.Add(o.Trim());
            oyente = new TcpListener(IPAddress.Loopback, PUERTO);
            oyente.Start();
            // A background thread, so the accept loop does not keep the process alive.
            new Thread(Bucle) { IsBackground = true, Name = "Kn5Servidor" }.Start();
        }
        catch { oyente = null; }
    }

    // Cambia la carpeta del juego sin reiniciar el servidor.
    public static void CambiarAc(string acDir)
    {
        // Uses the same resolution as Iniciar, and requests pick up the new value on their next
        // read. Passing null, or a folder without content\cars, makes the protected endpoints
        // answer "sin juego".
        carsDir = acDir != null && Directory.Exists(Path.Combine(acDir, "content", "cars"))
            ? Path.GetFullPath(Path.Combine(acDir, "content", "cars")) : null;
    }

    private static void Bucle()
    {
        while (true)
        {
            TcpClient c;
            // Any exception from AcceptTcpClient ends the loop, and nothing restarts it.
            try { c = oyente.AcceptTcpClient(); }
            catch { break; }
            // Handing each client to the thread pool keeps a slow connection from blocking new
            // accepts.
            ThreadPool.QueueUserWorkItem(_ => Atender(c));
        }
    }

    private static void Atender(TcpClient c)
    {
        try
        {
            // If the next keep-alive request does not arrive within 15 s, ReadByte throws, and the
            // catch turns that into closing the connection.
            c.ReceiveTimeout = 15000;
            c.SendTimeout = 30000;
            NetworkStream s = c.GetStream();
            // The loop ends at 200 requests, on a missing or malformed header block, or when
            // Responder returns false.
            for (int peticion = 0; peticion < 200; peticion++)   // varias por conexión (keep-alive)
            {
                Dictionary<string, string> d = LeerCabeceras(s);
                if (d == null) break;
                if (!Responder(s, d)) break;
            }
        }
        catch { }
        finally { try { c.Close(); } catch { } }
    }

    // ================================ HTTP ================================

    private static Dictionary<string, string> LeerCabeceras(Stream s)
    {
        // Reads byte by byte so nothing past the blank line is consumed. Each byte is cast
        // straight to char, so non-ASCII header bytes are not decoded as UTF-8.
        var sb = new StringBuilder();
        int b;
        while ((b = s.ReadByte()) >= 0)
        {
            sb.Append((char)b);
            // A header block over 16384 characters returns null, and the connection closes without
            // a response.
            if (sb.Length > 16384) return null;
            // Stops at the first CRLF CRLF, the end of the header block.
            if (sb.Length >= 4 && sb[sb.Length - 1] == '\n' && sb[sb.Length - 2] == '\r' && sb[sb.Length - 3] == '\n' && sb[sb.Length - 4] == '\r') break;
        }
        // b < 0 means the stream ended before a complete header block, for example when the client
        // closes between keep-alive requests.
        if (b < 0 || sb.Length == 0) return null;
        string[] lin = sb.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
        string[] l0 = lin[0].Split(' ');
        // The request line needs at least three space-separated parts, as in "GET /ping HTTP/1.1".
        // Only the method and target are kept, and the version is ignored.
        if (l0.Length < 3) return null;
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys starting with ':' cannot be overwritten by header lines, because a header name is
        // everything before its first colon and must be non-empty.
        d[":metodo"] = l0[0];
        d[":ruta"] = l0[1];
        for (int i = 1; i < lin.Length; i++)
        {
            int j = lin[i].IndexOf(':');
            if (j > 0) d[lin[i].Substring(0, j).Trim()] = lin[i].Substring(j + 1).Trim();
        }
        return d;
    }

    /// <summary>
    /// Returns null when the header is absent.
    /// </summary>
    private static string Cab(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : null; }

    private static bool OrigenConocido(string o)
    {
        // An exact, case-sensitive comparison of the whole Origin string.
        return o == ORIGEN_APP || Array.IndexOf(ORIGENES_WEB, o) >= 0;
    }

    private static bool OrigenConPermiso(string o)
    {
        if (o == ORIGEN_APP) return true;   // el propio launcher
        lock (cerrojo) return permitidos.Contains(o);
    }

    /// <summary>
    /// Returns true to keep the connection open for another request and false to close it. Host or
    /// origin rejection and non-GET methods always close.
    /// </summary>
    private static bool Responder(Stream s, Dictionary<string, string> d)
    {
        string metodo = d[":metodo"], ruta = d[":ruta"];
        string origen = Cab(d, "Origin");
        string host = Cab(d, "Host");
        bool cerrar = string.Equals(Cab(d, "Connection"), "close", StringComparison.OrdinalIgnoreCase);

        // The Host value must match exactly, so "localhost" without the port is rejected.
        if (host != "127.0.0.1:" + PUERTO && host != "localhost:" + PUERTO)
        {
            Enviar(s, 403, null, null, "text/plain", Encoding.UTF8.GetBytes("host"), true);
            return false;
        }
        // Requests with no Origin header are rejected too.
        if (origen == null || !OrigenConocido(origen))
        {
            Enviar(s, 403, null, null, "text/plain", Encoding.UTF8.GetBytes("origen"), true);
            return false;
        }
        // The origin is echoed back only after OrigenConocido has accepted it.
        var cors = new Dictionary<string, string>
        {
            { "Access-Control-Allow-Origin", origen },
            { "Vary", "Origin" },
            { "Access-Control-Expose-Headers", "Content-Range, Content-Length, Accept-Ranges" },
        };
        // Preflight is answered before any permission check. The Private Network header is added
        // only when the request asks for it.
        if (metodo == "OPTIONS")   // preflight (incluye Private Network Access de Chrome)
        {
            cors["Access-Control-Allow-Methods"] = "GET";
            cors["Access-Control-Allow-Headers"] = "Range";
            cors["Access-Control-Max-Age"] = "600";
            if (Cab(d, "Access-Control-Request-Private-Network") != null)
                cors["Access-Control-Allow-Private-Network"] = "true";
            Enviar(s, 204, cors, null, null, new byte[0], cerrar);
            return !cerrar;
        }
        // Closes after the 405 because the request body is never read, and on a kept connection it
        // would be parsed as the next request.
        if (metodo != "GET") { Enviar(s, 405, cors, null, "text/plain", new byte[0], true); return false; }

        string camino = ruta, query = "";
        int qm = ruta.IndexOf('?');
        // The query is everything after the first '?'.
        if (qm >= 0) { camino = ruta.Substring(0, qm); query = ruta.Substring(qm + 1); }
        var q = ParsearQuery(query);
        var js = new System.Web.Script.Serialization.JavaScriptSerializer();

        // ---- endpoints de la web (no requieren permiso: solo dicen si está o no instalado) ----
        if (camino == "/ping")
        {
            // Open to any known origin. Reports whether the cars folder exists and whether this
            // origin already has permission.
            Json(s, cors, js.Serialize(new Dictionary<string, object> { { "ok", true }, { "v", 1 }, { "ac", carsDir != null }, { "permiso", OrigenConPermiso(origen) } }), cerrar);
            return !cerrar;
        }
        if (camino == "/permiso")
        {
            // La web llama aquí: si este origen no tiene permiso, se pregunta (UNA vez, recordado
            // en disco). La llamada se queda esperando hasta contestar; si no hay a quién
            // preguntar, o ya se denegó, se responde enseguida.
            bool ok = OrigenConPermiso(origen), ya;
            lock (cerrojo) ya = denegados.Contains(origen);
            // The prompt is shown only to an origin that lacks permission, was never refused, and
            // has a prompter. CompareExchange claims the flag, and this request blocks until
            // preguntar returns. If another prompt is already open, this request answers 403 at
            // once.
            if (!ok && preguntar != null && !ya && Interlocked.CompareExchange(ref preguntando, 1, 0) == 0)
            {
                bool si;
                // An exception from the prompt counts as a refusal. The finally releases the flag
                // so later requests can prompt.
                try { si = preguntar(origen); }
                catch { si = false; }
                finally { Interlocked.Exchange(ref preguntando, 0); }
                lock (cerrojo)
                {
                    // Each grant rewrites the whole permitidos set. Write errors are ignored, so
                    // the grant then lasts only for this process.
                    if (si) { permitidos.Add(origen); try { Directory.CreateDirectory(Path.GetDirectoryName(ficheroPermisos)); File.WriteAllLines(ficheroPermisos, permitidos); } catch { } }
                    else denegados.Add(origen);
                }
                ok = si;
            }
            if (!ok) { Enviar(s, 403, cors, null, "application/json", Encoding.UTF8.GetBytes("{\"ok\":false}"), cerrar); return !cerrar; }
            Json(s, cors, "{\"ok\":true}", cerrar);
            return !cerrar;
        }
        // Every endpoint below needs both permission and a resolved cars folder.
        if (!OrigenConPermiso(origen)) { Enviar(s, 403, cors, null, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"permiso\"}"), cerrar); return !cerrar; }
        if (carsDir == null) { Enviar(s, 404, cors, null, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"sin juego\"}"), cerrar); return !cerrar; }

        if (camino == "/coches")   // ?ids=a,b,c -> { id: {kn5:[{f,tam}],skins:[..]} }
        {
            var res = new Dictionary<string, object>();
            string ids; q.TryGetValue("ids", out ids);
            int n = 0;
            foreach (string id in (ids ?? "").Split(','))
            {
                // At most 64 ids are processed, and rejected or empty ones count. For example,
                // "a,,b" uses 3 of the 64.
                if (++n > 64) break;
                // An invalid or missing id is just absent from the result, not an error.
                if (!NOMBRE.IsMatch(id) || id.Contains("..")) continue;
                // Dentro recomputes the full path and yields null unless it lies under carsDir.
                string carpetaCoche = Dentro(Path.Combine(carsDir, id));
                if (carpetaCoche == null || !Directory.Exists(carpetaCoche)) continue;
                var kn5 = new List<object>();
                // Lists only top-level .kn5 files, with tam as the size in bytes.
                foreach (string f in Directory.GetFiles(carpetaCoche, "*.kn5", SearchOption.TopDirectoryOnly))
                    kn5.Add(new Dictionary<string, object> { { "f", Path.GetFileName(f) }, { "tam", new FileInfo(f).Length } });
                var skins = new List<string>();
                string carpeta = Path.Combine(carpetaCoche, "skins");
                if (Directory.Exists(carpeta))
                    foreach (string sk in Directory.GetDirectories(carpeta))
                    {
                        // Caps the list at 200 skin folders. Names that fail NOMBRE are left out
                        // and do not count toward the cap.
                        if (skins.Count >= 200) break;
                        string nom = Path.GetFileName(sk);
                        if (NOMBRE.IsMatch(nom)) skins.Add(nom);
                    }
                // A repeated id overwrites its own entry.
                res[id] = new Dictionary<string, object> { { "kn5", kn5 }, { "skins", skins } };
            }
            Json(s, cors, js.Serialize(res), cerrar);
            return !cerrar;
        }
        if (camino == "/skin")   // ?id=coche&s=skin -> [{f,tam}]  (la previsualización reutiliza /f)
        {
            string id; q.TryGetValue("id", out id);
            string sk; q.TryGetValue("s", out sk);
            var res = new List<object>();
            // Invalid or missing parameters give an empty array, not an error.
            if (id != null && sk != null && NOMBRE.IsMatch(id) && NOMBRE.IsMatch(sk) && !id.Contains("..") && !sk.Contains(".."))
            {
                string carpeta = Dentro(Path.Combine(carsDir, id, "skins", sk));
                if (carpeta != null && Directory.Exists(carpeta))
                    foreach (string f in Directory.GetFiles(carpeta, "*", SearchOption.TopDirectoryOnly))
                    {
                        // The extension check ignores case. The cap of 300 counts only accepted
                        // images.
                        if (Array.IndexOf(EXT_IMG, Path.GetExtension(f).ToLowerInvariant()) < 0) continue;
                        if (res.Count >= 300) break;
                        res.Add(new Dictionary<string, object> { { "f", Path.GetFileName(f) }, { "tam", new FileInfo(f).Length } });
                    }
            }
            Json(s, cors, js.Serialize(res), cerrar);
            return !cerrar;
        }
        if (camino.StartsWith("/f/"))   // /f/<coche>/<fichero> (solo .kn5) o /f/<coche>/skins/<skin>/<imagen>
        {
            // Each segment is percent-decoded after splitting on '/', so an encoded slash ends up
            // inside a segment, where Valido rejects it because NOMBRE has no '/'.
            string[] partes = camino.Substring(3).Split('/');
            for (int i = 0; i < partes.Length; i++) partes[i] = Uri.UnescapeDataString(partes[i]);
            string dentro = null;
            // Three shapes are accepted: a car's .kn5, its driver_base_pos.knh, or a skin image or
            // one of the two skin JSON files. Anything else leaves dentro null and answers 404.
            if (partes.Length == 2 && Valido(partes[0]) && Valido(partes[1]) &&
                Array.IndexOf(EXT_KN5, Path.GetExtension(partes[1]).ToLowerInvariant()) >= 0)
                dentro = Path.Combine(carsDir, partes[0], partes[1]);
            else if (partes.Length == 2 && Valido(partes[0]) &&
                string.Equals(partes[1], "driver_base_pos.knh", StringComparison.OrdinalIgnoreCase))
                dentro = Path.Combine(carsDir, partes[0], "driver_base_pos.knh");
            else if (partes.Length == 4 && partes[1] == "skins" && Valido(partes[0]) && Valido(partes[2]) && Valido(partes[3]))
            {
                // Inside a skin folder only image extensions and the two named JSON files are
                // served.
                if (Array.IndexOf(EXT_IMG, Path.GetExtension(partes[3]).ToLowerInvariant()) >= 0 ||
                    string.Equals(partes[3], "cm_skin.json", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(partes[3], "ui_skin.json", StringComparison.OrdinalIgnoreCase))
                    dentro = Path.Combine(carsDir, partes[0], "skins", partes[2], partes[3]);
            }
            // A final containment check on the resolved path before it touches the disk.
            dentro = dentro == null ? null : Dentro(dentro);
            if (dentro == null || !File.Exists(dentro)) { Enviar(s, 404, cors, null, "text/plain", new byte[0], cerrar); return !cerrar; }
            ServirFichero(s, cors, dentro, Cab(d, "Range"), cerrar);
            return !cerrar;
        }

        if (camino.StartsWith("/d/"))   // conductor: /d/<fichero>.kn5 (solo raíz, solo .kn5)
        {
            // The whole rest of the path, once decoded, is treated as one file name.
            string fich = Uri.UnescapeDataString(camino.Substring(3));
            // Viven en content\driver, fuera de carsDir.
            string carpeta = carsDir == null ? null
                : Path.GetFullPath(Path.Combine(carsDir, "..", "driver"));
            string conductor = null;
            // The decoded name may contain no separators and must end in .kn5, compared without
            // case.
            if (carpeta != null && Valido(fich) && fich.IndexOf('/') < 0 && fich.IndexOf('\\') < 0 &&
                Path.GetExtension(fich).ToLowerInvariant() == ".kn5")
                try
                {
                    string candidato = Path.GetFullPath(Path.Combine(carpeta, fich));
                    // The candidate must sit directly in carpeta. "x.kn5" resolves to
                    // carpeta\x.kn5 and passes, while anything that resolves into a subfolder or
                    // elsewhere fails.
                    if (candidato.StartsWith(carpeta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                        Path.GetDirectoryName(candidato).Equals(carpeta, StringComparison.OrdinalIgnoreCase))
                        conductor = candidato;
                }
                catch { conductor = null; }
            if (conductor == null || !File.Exists(conductor)) { Enviar(s, 404, cors, null, "text/plain", new byte[0], cerrar); return !cerrar; }
            ServirFichero(s, cors, conductor, Cab(d, "Range"), cerrar);
            return !cerrar;
        }
        Enviar(s, 404, cors, null, "text/plain", new byte[0], cerrar);
        return !cerrar;
    }

    private static bool Valido(string n)
    {
        // "." is rejected explicitly because NOMBRE alone would match it.
        return n != null && NOMBRE.IsMatch(n) && !n.Contains("..") && n != ".";
    }

    /// <summary>
    /// Returns the normalized path only if it lies strictly below carsDir. carsDir itself fails
    /// because a separator is appended before the prefix test, and paths that GetFullPath rejects
    /// give null.
    /// </summary>
    private static string Dentro(string ruta)
    {
        try
        {
            string full = Path.GetFullPath(ruta);
            return full.StartsWith(carsDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Keys and values are percent-decoded, with '+' turned into a space only in values. Pairs with
    /// no '=' or an empty key are skipped, pairs with malformed escapes are dropped, and for
    /// duplicate keys the last one wins.
    /// </summary>
    private static Dictionary<string, string> ParsearQuery(string q)
    {
        var d = new Dictionary<string, string>();
        foreach (string par in q.Split('&'))
        {
            int i = par.IndexOf('=');
            if (i > 0) try { d[Uri.UnescapeDataString(par.Substring(0, i))] = Uri.UnescapeDataString(par.Substring(i + 1).Replace('+', ' ')); } catch { }
        }
        return d;
    }

    private static void ServirFichero(Stream s, Dictionary<string, string> cors, string fichero, string rango, bool cerrar)
    {
        // The sharing flags let other processes keep writing, renaming or deleting the file while
        // it is served.
        using (var f = new FileStream(fichero, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            // Without a Range header the whole file is sent. For an empty file fin is -1 and tam
            // is 0.
            long largo = f.Length, ini = 0, fin = largo - 1;
            int codigo = 200;
            if (rango != null)
            {
                // Only a single range is supported, so a multi-range value such as "bytes=0-1,5-6"
                // gets 416.
                Match m = Regex.Match(rango, @"^bytes=(\d*)-(\d*)$");
                if (!m.Success)
                {
                    Enviar(s, 416, cors, null, "text/plain", new byte[0], cerrar);
                    return;
                }
                // A suffix range: "bytes=-500" on a 2000-byte file gives ini 1500 and fin 1999.
                if (m.Groups[1].Value == "")   // sufijo: los últimos N bytes
                {
                    long n = long.Parse(m.Groups[2].Value);
                    ini = Math.Max(0, largo - n);
                }
                else
                {
                    // "bytes=100-" runs to the end of the file, and the end is clamped:
                    // "bytes=0-99999" on a 2000-byte file serves 0 to 1999.
                    ini = long.Parse(m.Groups[1].Value);
                    if (m.Groups[2].Value != "") fin = Math.Min(largo - 1, long.Parse(m.Groups[2].Value));
                }
                // Also covers a start past the clamped end, as in "bytes=3000-" on 2000 bytes.
                if (ini > fin || ini >= largo)
                {
                    Enviar(s, 416, cors, new Dictionary<string, string> { { "Content-Range", "bytes */" + largo } }, "text/plain", new byte[0], cerrar);
                    return;
                }
                codigo = 206;
            }
            long tam = fin - ini + 1;
            var extra = new Dictionary<string, string> { { "Accept-Ranges", "bytes" }, { "Cache-Control", "no-store" } };
            if (codigo == 206) extra["Content-Range"] = "bytes " + ini + "-" + fin + "/" + largo;
            EnviarCabeceras(s, codigo, cors, extra, "application/octet-stream", tam, cerrar);
            f.Position = ini;
            // Copies through a 1 MiB buffer and stops early if the file ends before tam bytes.
            var buf = new byte[1 << 20];
            while (tam > 0)
            {
                int l = f.Read(buf, 0, (int)Math.Min(buf.Length, tam));
                if (l <= 0) break;
                s.Write(buf, 0, l);
                tam -= l;
            }
            s.Flush();
        }
    }

    private static void Json(Stream s, Dictionary<string, string> cors, string json, bool cerrar)
    {
        // JSON responses are always 200 with no-store.
        Enviar(s, 200, cors, new Dictionary<string, string> { { "Cache-Control", "no-store" } }, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json), cerrar);
    }

    private static void Enviar(Stream s, int codigo, Dictionary<string, string> cors, Dictionary<string, string> extra, string tipo, byte[] cuerpo, bool cerrar)
    {
        // Content-Length comes from the body, so a keep-alive client knows where the response
        // ends.
        EnviarCabeceras(s, codigo, cors, extra, tipo, cuerpo.Length, cerrar);
        s.Write(cuerpo, 0, cuerpo.Length);
        s.Flush();
    }

    private static void EnviarCabeceras(Stream s, int codigo, Dictionary<string, string> cors, Dictionary<string, string> extra, string tipo, long largo, bool cerrar)
    {
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(codigo).Append(' ').Append(Texto(codigo)).Append("\r\n");
        if (tipo != null) sb.Append("Content-Type: ").Append(tipo).Append("\r\n");
        sb.Append("Content-Length: ").Append(largo).Append("\r\n");
        sb.Append("X-Content-Type-Options: nosniff\r\n");   // el navegador usa el content-type que le decimos, no adivina
        // Mirrors cerrar, which the caller also uses to decide whether to keep reading.
        sb.Append(cerrar ? "Connection: close\r\n" : "Connection: keep-alive\r\n");
        if (cors != null) foreach (var kv in cors) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
        if (extra != null) foreach (var kv in extra) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
        sb.Append("\r\n");
        // Headers are encoded as ASCII, so they go out one byte per character.
        byte[] c = Encoding.ASCII.GetBytes(sb.ToString());
        s.Write(c, 0, c.Length);
    }

    /// <summary>
    /// Codes outside the list get the reason text "Error".
    /// </summary>
    private static string Texto(int c)
    {
        switch (c)
        {
            case 200: return "OK";
            case 204: return "No Content";
            case 206: return "Partial Content";
            case 403: return "Forbidden";
            case 404: return "Not Found";
            case 405: return "Method Not Allowed";
            case 416: return "Range Not Satisfiable";
        }
        return "Error";
    }
}
