/*
 * Exercises the play flow and Steam handling through the shared Puente, with Sustituto providing
 * Steam, the game executable and their folders. Helpers build a play recipe, set the installed CSP
 * build through data_manifest.ini, and create car folders that are either playable or marked as
 * DLC. The long test hits each refusal in turn and then launches twice, reading the race.ini under
 * HOME to see what the launch wrote. The other tests cover Steam state, opening, waiting and
 * cancelling, window actions, and the reconnection watcher, both in the bridged launcher and in a
 * separate launcher process with its own HOME.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using static MeldeRia.Pruebas.Puente;

namespace MeldeRia.Pruebas
{
    // Jugar, Steam y el juego, con los sustitutos de Windows, Steam y el juego.
    [Collection("puente")]
    public class JugarTests
    {
        readonly Puente puente;
        public JugarTests(Puente p) { puente = p; }

        /// <summary>
        /// race.ini is taken from the HOME variable. The tests read it after a launch and write it
        /// by hand for the reconnection checks.
        /// </summary>
        static readonly string Race = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Assetto Corsa", "cfg", "race.ini");

        static Dictionary<string, object> Receta(string coche, int http)
        {
            // Only the car and the HTTP port change between calls. The IP, TCP port 9600 and track
            // stay fixed.
            return Datos("coche", coche, "ip", "203.0.113.10", "http", http, "tcp", 9600, "track", "melderia_montjuic", "layout", "", "servidor", "Barcelona", "nombre", "");
        }

        static void Csp(int build)
        {
            string f = Path.Combine(Sustituto.Ac, "extension", "config", "data_manifest.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // Build 0 deletes the manifest, meaning no CSP; any other value writes that build.
            if (build == 0) File.Delete(f); else File.WriteAllText(f, "[VERSION]\nSHADERS_PATCH_BUILD=" + build + "\n");
        }

        static void Coche(string id, bool jugable)
        {
            string d = Path.Combine(Sustituto.Ac, "content", "cars", id);
            Directory.CreateDirectory(Path.Combine(d, "ui"));
            // A playable car gets data and skins/rojo folders, which is why race.ini later names
            // SKIN=rojo. A non-playable car only gets ui/dlc_ui_car.json.
            if (jugable) { Directory.CreateDirectory(Path.Combine(d, "data")); Directory.CreateDirectory(Path.Combine(d, "skins", "rojo")); }
            else File.WriteAllText(Path.Combine(d, "ui", "dlc_ui_car.json"), "{}");
        }

        /// <summary>
        /// Returns only the error text of a jugar reply.
        /// </summary>
        string Error(Dictionary<string, object> receta) { return (string)D(puente.Pedir("jugar", receta))["error"]; }

        // Cada rechazo y, después, la entrada (dos veces: 25 s entre una y otra).
        [Fact]
        public void JugarRechazaLoQueImpideEntrarYLuegoEntra()
        {
            Sustituto.Iniciar();
            Sustituto.CerrarJuego();
            Coche("melderia_gt86", true); Coche("ks_dlc_coche", false); Csp(3500);
            try
            {
                Sustituto.CerrarSteam();
                // With Steam closed, the first refusal is about Steam.
                Assert.Equal("Steam no está abierto: ábrelo e inicia sesión", Error(Receta("melderia_gt86", 8081)));
                // EstadoOverride replaces the Steam check: open without a session, then open with
                // a conflict and elevadoSteam set to 1.
                SteamListo.EstadoOverride = () => Datos("abierto", true, "sesion", false, "conflicto", false);
                Assert.Equal("inicia sesión en Steam para jugar", Error(Receta("melderia_gt86", 8081)));
                SteamListo.EstadoOverride = () => Datos("abierto", true, "sesion", true, "conflicto", true, "elevadoSteam", 1);
                Assert.Equal("Steam está abierto como administrador y MISANIA RUSH no: reinicia Steam", Error(Receta("melderia_gt86", 8081)));
                // steamIgnorar se salta el conflicto, no lo demás.
                var r = Receta("no_existe", 8081); r["steamIgnorar"] = true;
                Assert.Equal("no tienes ese coche instalado", Error(r));
                SteamListo.EstadoOverride = null;
                Sustituto.AbrirSteam();
                Assert.Equal("ese coche es de un DLC oficial que no tienes", Error(Receta("ks_dlc_coche", 8081)));
                Csp(0);
                Assert.StartsWith("no tienes Custom Shaders Patch", Error(Receta("melderia_gt86", 8081)));
                Csp(3000);
                // A missing manifest means no CSP, and build 3000 counts as old. From here on,
                // 3500 passes.
                Assert.StartsWith("tu Custom Shaders Patch es viejo (build 3000)", Error(Receta("melderia_gt86", 8081)));
                Csp(3500);
                // Starting acs.exe directly makes the game count as already open.
                Process.Start(new ProcessStartInfo(Path.Combine(Sustituto.Ac, "acs.exe")) { UseShellExecute = false });
                Assert.True(Sustituto.Esperar(() => Process.GetProcessesByName("acs").Length > 0));
                Assert.Equal("Assetto Corsa ya está abierto", Error(Receta("melderia_gt86", 8081)));
            }
            finally { SteamListo.EstadoOverride = null; Sustituto.CerrarJuego(); }
            // Sin carpeta del juego.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", "/nada");
            // With SteamPath set to "/nada", Motor.Jugar, called directly rather than through the
            // bridge, cannot find the game. finally puts back Sustituto.Steam.
            try { Assert.Equal("no encuentro Assetto Corsa", new Motor().Jugar(Receta("melderia_gt86", 8081)).Result["error"]); }
            finally { using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", Sustituto.Steam); }

            Sustituto.CerrarJuego();
            Coche("melderia_gt86", true); Csp(3500);
            // steam_appid.txt is deleted so the check below proves the launch writes it again with
            // the expected content.
            File.Delete(Path.Combine(Sustituto.Ac, "steam_appid.txt"));
            Sustituto.AbrirSteam();
            try
            {
                // Un servidor sin /api/details: las features de siempre.
                Assert.Equal(true, D(puente.Pedir("jugar", Receta("melderia_gt86", 8084)))["ok"]);
                Assert.True(Sustituto.Esperar(() => Process.GetProcessesByName("acs").Length > 0));
                Assert.Contains("__FEATURES=SPECTATING_AWARE,LOWER_CLIENTS_SENDING_RATE,EMOJI,", File.ReadAllText(Race));
                Assert.Equal("244210", File.ReadAllText(Path.Combine(Sustituto.Ac, "steam_appid.txt")));
                Sustituto.CerrarJuego();
                // A second play right after closing the game is refused as still starting. The
                // 25.5 s sleep waits past that window.
                Assert.Equal("el juego ya se está abriendo: espera unos segundos", Error(Receta("melderia_gt86", 8081)));
                Thread.Sleep(25500);
                Assert.Equal(true, D(puente.Pedir("jugar", Receta("melderia_gt86", 8081)))["ok"]);
                // race.ini must now hold the recipe's IP and port, the only skin (rojo), the pilot
                // name and GUID, and the 8081 server's features.
                string race = File.ReadAllText(Race);
                Assert.Contains("SERVER_IP=203.0.113.10", race);
                Assert.Contains("SERVER_HTTP_PORT=8081", race);
                Assert.Contains("SKIN=rojo", race);
                Assert.Contains("NAME=Piloto", race);
                Assert.Contains("GUID=76561198000001001", race);
                Assert.Contains("__FEATURES=SPECTATING_AWARE,CUSTOM_UPDATE,WEATHERFX_V1", race);
                Assert.True(Sustituto.Esperar(() => Process.GetProcessesByName("acs").Length > 0));
                // Lo que la página lee del juego abierto.
                Assert.Equal(true, puente.Pedir("juegoAbierto"));
                // The running game reports its model and its HTTP port as the string "8081".
                var cj = D(puente.Pedir("cocheJuego"));
                Assert.Equal("melderia_gt86", cj["modelo"]);
                Assert.Equal("8081", cj["http"]);
                Assert.Equal(false, puente.Pedir("volverJuego"));
            }
            finally { Sustituto.CerrarJuego(); }
            // Once the game is closed, juegoAbierto turns false.
            Assert.Equal(false, puente.Pedir("juegoAbierto"));
        }

        [Fact]
        public void SteamEstadoSigueAlProcesoYSuSesion()
        {
            Sustituto.Iniciar();
            Sustituto.CerrarSteam();
            var e = D(puente.Pedir("steam.estado"));
            Assert.Equal(false, e["abierto"]);
            Assert.Equal(false, e["sesion"]);
            // With Steam closed it still counts as installed, but it is neither open nor signed
            // in.
            Assert.Equal(true, e["instalado"]);
            Sustituto.AbrirSteam();
            e = D(puente.Pedir("steam.estado"));
            Assert.Equal(true, e["sesion"]);
            // The reported pid must be the one from Sustituto's Steam, with no elevation on either
            // side and no conflict.
            Assert.Equal(Sustituto.PidSteam(), e["pid"]);
            Assert.Equal(0, e["elevadoSteam"]);
            Assert.Equal(false, e["yoElevado"]);
            Assert.Equal(false, e["conflicto"]);
            Sustituto.CerrarSteam();
            Assert.Equal(false, D(puente.Pedir("steam.estado"))["sesion"]);
        }

        [Fact]
        public void SteamPrepararAbreSteamYEsperaSuSesion()
        {
            Sustituto.Iniciar();
            Sustituto.CerrarSteam();
            // With up to 40 s allowed, Steam is opened and signed in. The events must start with
            // the "abriendo" phase and end with "listo".
            var r = D(puente.Pedir("steam.preparar", Datos("maxSeg", 40)));
            Assert.Equal("listo", r["motivo"]);
            Assert.Equal(true, r["abiertoAhora"]);
            var fases = puente.Eventos().Select(x => (string)D(x["datos"])["fase"]).ToList();
            Assert.Equal("abriendo", fases.First());
            Assert.Equal("listo", fases.Last());
            Assert.NotEqual(0, Sustituto.PidSteam());
            // Abrir solo abre: con Steam ya abierto no hace nada más.
            Assert.Equal("abierto", D(puente.Pedir("steam.abrir"))["motivo"]);
            Sustituto.CerrarSteam();
            Assert.Equal("abriendo", D(puente.Pedir("steam.abrir"))["motivo"]);
            Assert.True(Sustituto.Esperar(() => Sustituto.PidSteam() != 0));
            Sustituto.CerrarSteam();
        }

        [Fact]
        public void SteamPrepararSeRindeOSeCancela()
        {
            Sustituto.Iniciar();
            Sustituto.CerrarSteam();
            // Un Steam que dice que arranca y nunca llega.
            SteamListo.AbrirOverride = () => true;
            try
            {
                // With 5 s allowed the wait gives up with the reason "tiempo", and the message
                // names the 5 s.
                var r = D(puente.Pedir("steam.preparar", Datos("maxSeg", 5)));
                Assert.Equal("tiempo", r["motivo"]);
                Assert.Equal("Steam no ha terminado de iniciar sesión en 5 s. Inicia sesión en Steam y vuelve a pulsar JUGAR.", r["error"]);
                // A 60 s wait is sent without blocking. 1.5 s later it is cancelled, and its
                // pending reply must report "cancelado".
                int id = puente.Mandar("steam.preparar", Datos("maxSeg", 60));
                Thread.Sleep(1500);
                Assert.Equal(true, puente.Pedir("steam.cancelar"));
                Assert.Equal("cancelado", D(puente.Respuesta(id))["motivo"]);
                Assert.Equal(true, puente.Pedir("steam.reiniciar"));
            }
            finally { SteamListo.AbrirOverride = null; }
        }

        [Fact]
        public void AbrirCarpetaYPantallaCompleta()
        {
            Assert.Equal(true, puente.Pedir("abrir", Datos("url", "https://cuenta-club.example/perfil")));
            Assert.Equal(true, puente.Pedir("carpeta", Datos("ruta", Path.GetTempPath())));
            // Fullscreen with on=true answers true each time. Without the flag it toggles, giving
            // false and then true. With on=false it answers false.
            Assert.Equal(true, puente.Pedir("pantallaCompleta", Datos("on", true)));
            Assert.Equal(true, puente.Pedir("pantallaCompleta", Datos("on", true)));
            Assert.Equal(false, puente.Pedir("pantallaCompleta"));
            Assert.Equal(true, puente.Pedir("pantallaCompleta"));
            Assert.Equal(false, puente.Pedir("pantallaCompleta", Datos("on", false)));
        }

        [Fact]
        public void LaReconexionVuelveAEntrarUnaSolaVez()
        {
            Sustituto.Iniciar();
            Sustituto.CerrarJuego();
            Sustituto.CerrarSteam();
            Directory.CreateDirectory(Path.GetDirectoryName(Race));
            // Writes a race.ini with RESTART and REMOTE active for the given IP on port 8082, then
            // sets its modification time.
            Action<string, DateTime> race = (ip, cuando) =>
            {
                File.WriteAllText(Race, "[RESTART]\nACTIVE=1\n[REMOTE]\nACTIVE=1\nSERVER_IP=" + ip + "\nSERVER_HTTP_PORT=8082\n");
                File.SetLastWriteTime(Race, cuando);
            };
            // Otro servidor, o un race.ini viejo: nada.
            race("192.0.2.7", DateTime.Now);
            Thread.Sleep(4500);
            race("203.0.113.10", DateTime.Now.AddMinutes(-3));
            Thread.Sleep(4500);
            Assert.Equal(0, Sustituto.PidSteam());
            // Un reinicio en el servidor de la comunidad: se vuelve a entrar (abriendo Steam para ello).
            race("203.0.113.10", DateTime.Now);
            Assert.True(Sustituto.Esperar(() => Sustituto.PidSteam() != 0, 10));
            // Con Steam listo entra (a los 4 s); después, los siguientes vistazos no hacen nada.
            Thread.Sleep(6000);
            Sustituto.CerrarSteam();
            Thread.Sleep(4500);
            Assert.Equal(0, Sustituto.PidSteam());
        }

        // La ventana sencilla vigila lo mismo por su cuenta: el launcher de verdad, sin WebView2, con
        // su propia carpeta personal (su race.ini, su Steam).
        [Fact]
        public void LaVentanaSencillaTambienVuelveAEntrar()
        {
            Sustituto.Iniciar();
            Sustituto.CerrarJuego();
            Sustituto.CerrarSteam();
            // The separate launcher gets its own HOME, with a copy of Sustituto's steam.exe and
            // its own race.ini. The session is read from the registry values.xml under that HOME.
            string home = Sustituto.Temporal(), steam = Path.Combine(home, "steam", "steam.exe");
            string race = Path.Combine(home, "Assetto Corsa", "cfg", "race.ini");
            string sesion = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "valve", "steam", "activeprocess", "values.xml");
            Func<string, string, Process> lanzar = (exe, args) =>
            {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
                psi.EnvironmentVariables["HOME"] = home;
                psi.EnvironmentVariables["MISANIA_PUENTE"] = "0";
                return Process.Start(psi);
            };
            // A session counts as active when the file exists and holds no int value of 0.
            Func<bool> conSesion = () => File.Exists(sesion) && !File.ReadAllText(sesion).Contains("type=\"int\">0<");
            Directory.CreateDirectory(Path.GetDirectoryName(steam));
            Directory.CreateDirectory(Path.GetDirectoryName(race));
            File.Copy(Path.Combine(Sustituto.Steam, "steam.exe"), steam);
            // Steam se abre una vez para que quede en el registro de esa carpeta.
            lanzar(steam, "");
            Assert.True(Sustituto.Esperar(conSesion));
            lanzar(steam, "-shutdown").WaitForExit();
            Assert.True(Sustituto.Esperar(() => !conSesion()));
            // The launcher runs under mono with the overridden HOME and the bridge off, so it
            // watches on its own.
            var p = lanzar("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeldeRia.exe") + "\"");
            try
            {
                Thread.Sleep(8000);
                // After 8 s of startup, the other server's race.ini must leave no session. The
                // right server must bring one within 15.
                File.WriteAllText(race, "[RESTART]\nACTIVE=1\n[REMOTE]\nACTIVE=1\nSERVER_IP=192.0.2.7\nSERVER_HTTP_PORT=8082\n");
                Thread.Sleep(4500);
                Assert.False(conSesion());
                File.WriteAllText(race, "[RESTART]\nACTIVE=1\n[REMOTE]\nACTIVE=1\nSERVER_IP=203.0.113.10\nSERVER_HTTP_PORT=8082\n");
                Assert.True(Sustituto.Esperar(conSesion, 15));
                // After 6 s Steam is shut down; 4.5 s later there is still no session, so no
                // second re-entry happened.
                Thread.Sleep(6000);
                lanzar(steam, "-shutdown").WaitForExit();
                Thread.Sleep(4500);
                Assert.False(conSesion());
            }
            finally { p.Kill(); lanzar(steam, "-shutdown").WaitForExit(); }
        }
    }
}
