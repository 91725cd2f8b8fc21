// Sustituto de los servidores de fuera (no es el servidor de verdad): el proxy al que apuntan
// http_proxy y https_proxy en 127.0.0.1:3128. Cada petición va a su ruta según su host y puerto:
// el servidor de la comunidad (203.0.113.10), sus servidores de Assetto Corsa (203.0.113.10:8081
// a 8085) y, por CONNECT y TLS con un certificado propio hecho con openssl, los hosts https.
// Lo que sirve sale de su carpeta de contenido y de su estado en memoria; los tamaños y las sumas
// SHA-256 y SHA-1 los calcula él. Uso: dotnet Servidor.dll [--puerto N] [--contenido DIR] [--estado DIR] [--padre PID]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace MeldeRia.Sustituto
{
    // Una petición ya leída: método, ruta, host y puerto de destino, cabeceras y cuerpo.
    class Peticion
    {
        public string Metodo, Ruta, Host;
        public int Puerto;
        public Dictionary<string, string> Cabeceras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Cuerpo = new byte[0];
        public string Camino { get { int q = Ruta.IndexOf('?'); return q < 0 ? Ruta : Ruta.Substring(0, q); } }
        // Un valor de la consulta (?k=...), ya descodificado; null si no está.
        public string Consulta(string k) { return System.Web.HttpUtility.ParseQueryString(new Uri("http://x" + Ruta).Query)[k]; }
        public Dictionary<string, JsonElement> Json()
        {
            try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Cuerpo); }
            catch { return new Dictionary<string, JsonElement>(); }
        }
    }

    class Respuesta
    {
        public int Codigo = 200;
        public string Tipo = "application/json";
        public byte[] Cuerpo = new byte[0];
        public Dictionary<string, string> Cabeceras = new Dictionary<string, string>();

        public static Respuesta De(object o, int codigo = 200) { return new Respuesta { Codigo = codigo, Cuerpo = JsonSerializer.SerializeToUtf8Bytes(o) }; }
        public static Respuesta Bytes(byte[] b, string tipo = "application/octet-stream") { return new Respuesta { Tipo = tipo, Cuerpo = b }; }
        public static Respuesta Error(string texto, int codigo) { return De(new Dictionary<string, object> { { "error", texto } }, codigo); }
        public static Respuesta NoHay() { return Error("no existe", 404); }
    }

    static class Servidor
    {
        public static string Contenido;
        static X509Certificate2 certificado;
        // Cada host de fuera con sus rutas; los demás módulos del sustituto añaden las suyas.
        static readonly Dictionary<string, Func<Peticion, Respuesta>> hosts = new Dictionary<string, Func<Peticion, Respuesta>>(StringComparer.OrdinalIgnoreCase)
        {
            { "203.0.113.10", Club.Atender },
            { "acstuff.club", Herramientas.Acstuff },
            { "meta.fabricmc.net", Herramientas.Fabric },
            { "cuenta-club.example", Cuentas.Atender },
            { "cdn.cloudflare.steamstatic.com", Herramientas.Caratulas },
        };
        static readonly string[] NOMBRES_TLS = { "cuenta-club.example", "acstuff.club", "meta.fabricmc.net", "cdn.cloudflare.steamstatic.com" };

        static void Main(string[] args)
        {
            int puerto = 3128;
            Contenido = Path.Combine(AppContext.BaseDirectory, "contenido");
            string estado = Path.Combine(Path.GetTempPath(), "melderia-sustituto");
            for (int i = 0; i + 1 < args.Length; i += 2)
                if (args[i] == "--puerto") puerto = int.Parse(args[i + 1]);
                else if (args[i] == "--contenido") Contenido = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--estado") estado = Path.GetFullPath(args[i + 1]);
                // Quien lo arranca (las pruebas) puede pedir que se cierre cuando él termine.
                else if (args[i] == "--padre") { var padre = Process.GetProcessById(int.Parse(args[i + 1])); new Thread(() => { padre.WaitForExit(); Environment.Exit(0); }) { IsBackground = true }.Start(); }
            certificado = Certificado(estado);
            var oyente = new TcpListener(IPAddress.Loopback, puerto);
            oyente.Start();
            Console.WriteLine("Sustituto escuchando en 127.0.0.1:" + puerto + " (contenido: " + Contenido + ")");
            while (true)
            {
                TcpClient c = oyente.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Atender(c));
            }
        }

        // Un certificado propio para los hosts https, hecho con openssl la primera vez.
        static X509Certificate2 Certificado(string estado)
        {
            Directory.CreateDirectory(estado);
            string cert = Path.Combine(estado, "cert.pem"), clave = Path.Combine(estado, "clave.pem");
            if (!File.Exists(cert))
            {
                var p = Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=sustituto-misania" +
                    " -keyout \"" + clave + "\" -out \"" + cert + "\" -addext subjectAltName=" + string.Join(",", NOMBRES_TLS.Select(n => "DNS:" + n))) { RedirectStandardError = true });
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
            Console.WriteLine("Certificado: " + cert);
            // SslStream en Linux quiere la clave dentro de un certificado exportado.
            using (var pem = X509Certificate2.CreateFromPemFile(cert, clave))
                return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        }

        static void Atender(TcpClient c)
        {
            try
            {
                using (c)
                {
                    c.ReceiveTimeout = 30000;
                    Stream flujo = c.GetStream();
                    Peticion p = Leer(flujo);
                    if (p == null) return;
                    if (p.Metodo == "CONNECT")
                    {
                        // El túnel https: se contesta, se habla TLS y dentro va la petición de verdad.
                        string[] hp = p.Ruta.Split(':');
                        byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        flujo.Write(ok, 0, ok.Length);
                        var ssl = new SslStream(flujo);
                        ssl.AuthenticateAsServer(certificado);
                        flujo = ssl;
                        p = Leer(flujo);
                        if (p == null) return;
                        p.Host = hp[0]; p.Puerto = hp.Length > 1 ? int.Parse(hp[1]) : 443;
                    }
                    else if (p.Ruta.StartsWith("http://"))
                    {
                        var u = new Uri(p.Ruta);
                        p.Host = u.Host; p.Puerto = u.Port; p.Ruta = u.PathAndQuery;
                    }
                    else
                    {
                        string h = p.Cabeceras.ContainsKey("Host") ? p.Cabeceras["Host"] : "";
                        p.Host = h.Split(':')[0]; p.Puerto = h.Contains(':') ? int.Parse(h.Split(':')[1]) : 80;
                    }
                    Respuesta r;
                    try { r = hosts.TryGetValue(p.Host, out var ruta) ? ruta(p) : null; }
                    catch (Exception ex) { r = Respuesta.Error(ex.Message, 500); }
                    // Un host o puerto sin nadie detrás: como una conexión que no llega.
                    r ??= Respuesta.Error("nadie escucha en " + p.Host + ":" + p.Puerto, 502);
                    Console.WriteLine(p.Metodo + " " + p.Host + ":" + p.Puerto + p.Ruta + " -> " + r.Codigo);
                    Escribir(flujo, r);
                }
            }
            catch (Exception ex) { Console.WriteLine("conexión: " + ex.Message); }
        }

        static Peticion Leer(Stream s)
        {
            var cab = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                cab.Append((char)b);
                if (cab.Length >= 4 && cab.ToString(cab.Length - 4, 4) == "\r\n\r\n") break;
                if (cab.Length > 65536) return null;
            }
            string[] lineas = cab.ToString().Split("\r\n");
            string[] primera = lineas[0].Split(' ');
            if (primera.Length < 3) return null;
            var p = new Peticion { Metodo = primera[0], Ruta = primera[1] };
            foreach (string l in lineas.Skip(1))
            {
                int i = l.IndexOf(':');
                if (i > 0) p.Cabeceras[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
            }
            if (p.Cabeceras.TryGetValue("Content-Length", out string largo) && int.Parse(largo) > 0)
            {
                p.Cuerpo = new byte[int.Parse(largo)];
                for (int leido = 0; leido < p.Cuerpo.Length;)
                {
                    int n = s.Read(p.Cuerpo, leido, p.Cuerpo.Length - leido);
                    if (n <= 0) return null;
                    leido += n;
                }
            }
            return p;
        }

        static void Escribir(Stream s, Respuesta r)
        {
            var cab = new StringBuilder("HTTP/1.1 " + r.Codigo + " " + (r.Codigo == 206 ? "Partial Content" : r.Codigo < 300 ? "OK" : "Error") + "\r\n");
            cab.Append("Content-Type: " + r.Tipo + "\r\nContent-Length: " + r.Cuerpo.Length + "\r\nConnection: close\r\n");
            foreach (var kv in r.Cabeceras) cab.Append(kv.Key + ": " + kv.Value + "\r\n");
            byte[] b = Encoding.UTF8.GetBytes(cab.Append("\r\n").ToString());
            s.Write(b, 0, b.Length);
            s.Write(r.Cuerpo, 0, r.Cuerpo.Length);
            s.Flush();
        }

        // ---- ayudas para las rutas ----

        // Un fichero del contenido, sin salir de su carpeta; null si no está.
        public static string Fichero(params string[] partes)
        {
            string raiz = Path.GetFullPath(Contenido) + Path.DirectorySeparatorChar;
            string f = Path.GetFullPath(Path.Combine(new[] { Contenido }.Concat(partes).ToArray()));
            return f.StartsWith(raiz) && File.Exists(f) ? f : null;
        }

        // El fichero del contenido en el camino de una URL (/a/b.json), tal cual; 404 si no está.
        public static Respuesta Servir(string camino, string tipo)
        {
            string f = Fichero(camino.TrimStart('/').Split('/'));
            return f == null ? Respuesta.NoHay() : Respuesta.Bytes(File.ReadAllBytes(f), tipo);
        }

        public static Dictionary<string, JsonElement> LeerJson(params string[] partes)
        {
            string f = Fichero(partes);
            return f == null ? null : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(f));
        }

        public static string Hex(byte[] hash) { return Convert.ToHexString(hash).ToLowerInvariant(); }

        // Un zip de una carpeta, siempre igual para el mismo contenido (fechas y orden fijos), con
        // la carpeta dentro cuando se pide.
        public static byte[] Zip(string carpeta, string prefijo)
        {
            using (var ms = new MemoryStream())
            {
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (string f in Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        var e = z.CreateEntry(prefijo + Path.GetRelativePath(carpeta, f).Replace('\\', '/'));
                        e.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                        using (var w = e.Open()) { byte[] b = File.ReadAllBytes(f); w.Write(b, 0, b.Length); }
                    }
                return ms.ToArray();
            }
        }
    }
}
