using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace MeldeRia.Pruebas
{
    // El sustituto de los servidores de fuera (stubs/servidor) en 127.0.0.1:3128, el proxy de las
    // pruebas, con una copia de su contenido que cada prueba puede cambiar; y un Assetto Corsa de
    // prueba en una biblioteca de Steam de prueba.
    static class Sustituto
    {
        public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public static readonly string Contenido = Path.Combine(Path.GetTempPath(), "melderia-contenido-" + Guid.NewGuid().ToString("N"));
        public static readonly string Steam = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "steam");
        public static readonly string Ac = Path.Combine(Steam, "steamapps", "common", "assettocorsa");
        static Process proceso;
        // Cada línea del registro del sustituto ("GET host:puerto/ruta -> código"), al momento.
        public static event Action<string> Pedido;

        public static void Iniciar()
        {
            lock (Contenido)
            {
                if (proceso != null) return;
                // Lo que dejó una pasada anterior (permisos, ajustes, cuenta) no cuenta en esta.
                foreach (string d in new[] { Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config", "MISANIA RUSH"), Util.Datos })
                    if (Directory.Exists(d)) Directory.Delete(d, true);
                Copiar(Path.Combine(Raiz, "stubs", "servidor", "contenido"), Contenido);
                foreach (var p in Process.GetProcessesByName("steam").Concat(Process.GetProcessesByName("acs"))) p.Kill();
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam\ActiveProcess", false);
                if (Directory.Exists(Steam)) Directory.Delete(Steam, true);
                Directory.CreateDirectory(Path.Combine(Ac, "content", "cars", "ks_mazda_mx5_cup"));
                Directory.CreateDirectory(Path.Combine(Ac, "content", "tracks"));
                // El juego y Steam de prueba: los sustitutos de stubs/juego y stubs/steam.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sustitutos", "acs.exe"), Path.Combine(Ac, "acs.exe"));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sustitutos", "steam.exe"), Path.Combine(Steam, "steam.exe"));
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", Steam);
                string dll = Path.Combine(Raiz, "stubs", "servidor", "bin", "Debug", "net10.0", "Servidor.dll");
                proceso = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --puerto 3128 --contenido \"" + Contenido + "\" --padre " + Process.GetCurrentProcess().Id) { UseShellExecute = false, RedirectStandardOutput = true });
                var escucha = new ManualResetEventSlim();
                proceso.OutputDataReceived += (s, e) =>
                {
                    if (e.Data == null) return;
                    if (e.Data.StartsWith("Sustituto escuchando")) escucha.Set();
                    // El certificado propio del sustituto, en el almacén de Mono de esta carpeta personal.
                    if (e.Data.StartsWith("Certificado: "))
                        Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user \"" + e.Data.Substring(13) + "\"") { UseShellExecute = false }).WaitForExit();
                    Pedido?.Invoke(e.Data);
                };
                proceso.BeginOutputReadLine();
                if (!escucha.Wait(30000)) throw new Exception("el sustituto no arrancó (¿el puerto 3128 ocupado?)");
            }
        }

        // El pid de Steam con sesión que dice el registro (0: ninguno).
        public static int PidSteam()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess"))
                return k == null ? 0 : (int)k.GetValue("pid", 0);
        }

        public static bool Esperar(Func<bool> condicion, int segundos = 20)
        {
            for (DateTime fin = DateTime.Now.AddSeconds(segundos); DateTime.Now < fin; Thread.Sleep(100))
                if (condicion()) return true;
            return condicion();
        }

        public static void AbrirSteam()
        {
            if (PidSteam() == 0) Process.Start(new ProcessStartInfo(Path.Combine(Steam, "steam.exe")) { UseShellExecute = false });
            if (!Esperar(() => PidSteam() != 0)) throw new TimeoutException("Steam de prueba sin sesión");
        }

        // Como el Steam de verdad: steam.exe -shutdown cierra el abierto.
        public static void CerrarSteam()
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Steam, "steam.exe"), "-shutdown") { UseShellExecute = false }).WaitForExit();
            if (!Esperar(() => PidSteam() == 0 && Process.GetProcessesByName("steam").Length == 0)) throw new TimeoutException("Steam de prueba no se cierra");
        }

        public static void CerrarJuego()
        {
            foreach (var p in Process.GetProcessesByName("acs")) { p.Kill(); p.WaitForExit(); }
        }

        // Una carpeta nueva y vacía para una prueba.
        public static string Temporal()
        {
            string d = Path.Combine(Path.GetTempPath(), "melderia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Copiar(string origen, string destino)
        {
            Directory.CreateDirectory(destino);
            foreach (string f in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
            {
                string d = Path.Combine(destino, f.Substring(origen.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(d));
                File.Copy(f, d, true);
            }
        }
    }
}
