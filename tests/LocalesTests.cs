/*
 * Exercises the bridge commands that change game files on this machine, plus a few of the window's
 * own pages and dialogs. Each test points a process-wide static override (Principal.CfgDir,
 * Optimizar or Controles overrides) at fresh folders from Sustituto.Temporal, sends requests
 * through the shared Puente fixture, and then reads the ini files, images or HTTP replies back.
 * The "puente" collection keeps these tests from running in parallel with one another. Each test
 * puts the overrides back in finally, because any value left behind would leak into the next test.
 * Game-running checks are simulated by swapping Controles.JuegoPrueba, and deferred work is
 * awaited with Sustituto.Esperar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static MeldeRia.Pruebas.Puente;

namespace MeldeRia.Pruebas
{
    // Lo que se hace con los ficheros del juego en este PC: gráficos, optimizador, controles,
    // capturas, fichas de coches y la vista en directo.
    [Collection("puente")]
    public class LocalesTests
    {
        /// <summary>
        /// Shared bridge received through the constructor; every Pedir, Mandar, Respuesta, Esperar
        /// and Traer below goes through this one instance.
        /// </summary>
        readonly Puente puente;
        public LocalesTests(Puente p) { puente = p; }

        /// <summary>
        /// Baseline video.ini; tests compare the whole file text against it to prove that a backup
        /// or a restore is exact, and SHADOW_MAP_SIZE=4096 is the value that the profiles and the
        /// optimizer rewrite.
        /// </summary>
        const string VIDEO = "[VIDEO]\nSHADOW_MAP_SIZE=4096\nFULLSCREEN=1\n[POST_PROCESS]\nENABLED=0\n";
        /// <summary>
        /// Internal so other test classes can reuse it; Controles_ writes it as controls.ini, and
        /// the export and import test expects it back unchanged, character for character.
        /// </summary>
        internal const string CONTROLES = "[HEADER]\nINPUT_METHOD=WHEEL\n[CONTROLLERS]\nCON0=Logitech G29 Driving Force Racing Wheel USB\nPGUID0=C24F046D-0000-0000-0000-504944564944\n[STEER]\nJOY=0\nAXLE=0\n";

        /// <summary>
        /// Short form used by every assertion; a missing key comes back as null, which the controls
        /// test relies on to check that keys were removed or never written.
        /// </summary>
        static string Ini(string f, string sec, string clave) { return Util.LeerIni(f, sec, clave); }

        [Fact]
        public void PerfilesGraficosRestaurarYFsr()
        {
            // Builds a config folder with video.ini and extension/lighting_fx.ini (20 cars with
            // lights), so that one profile can be checked against two files.
            string cfg = Sustituto.Temporal();
            File.WriteAllText(Path.Combine(cfg, "video.ini"), VIDEO);
            Directory.CreateDirectory(Path.Combine(cfg, "extension"));
            File.WriteAllText(Path.Combine(cfg, "extension", "lighting_fx.ini"), "[PERFORMANCE]\nCARS_WITH_LIGHTS=20\n");
            string video = Path.Combine(cfg, "video.ini");
            // The previous CfgDir is kept so finally can put it back; CfgDir is static and shared
            // by the whole process.
            string antes = Principal.CfgDir;
            Principal.CfgDir = cfg;
            try
            {
                // The lightest profile drops shadows from 4096 to 512 and the lighting value from
                // 20 to 3.
                Assert.Equal(true, D(puente.Pedir("perfil", Datos("nombre", "Pocos recursos")))["ok"]);
                Assert.Equal("512", Ini(video, "VIDEO", "SHADOW_MAP_SIZE"));
                Assert.Equal("3", Ini(Path.Combine(cfg, "extension", "lighting_fx.ini"), "PERFORMANCE", "CARS_WITH_LIGHTS"));
                // A second profile goes back to 4096, but the backup checked below still holds the
                // text from before the first profile, because the backup is written once and not
                // overwritten.
                puente.Pedir("perfil", Datos("nombre", "Ultra"));
                Assert.Equal("4096", Ini(video, "VIDEO", "SHADOW_MAP_SIZE"));
                // La copia es la de antes del primer perfil, y se queda.
                Assert.Equal(VIDEO, File.ReadAllText(video + ".bak-melderia"));
                // Restore brings back both files: video.ini matches VIDEO exactly, and the
                // lighting value is back to 20.
                Assert.Equal(true, D(puente.Pedir("restaurar"))["ok"]);
                Assert.Equal(VIDEO, File.ReadAllText(video));
                Assert.Equal("20", Ini(Path.Combine(cfg, "extension", "lighting_fx.ini"), "PERFORMANCE", "CARS_WITH_LIGHTS"));
                // Quality is sent as the string "0.67"; enabling FSR also turns on POST_PROCESS
                // and FXAA, and estado echoes the same string back.
                puente.Pedir("fsr", Datos("activo", true, "calidad", "0.67"));
                Assert.Equal("1", Ini(video, "POST_PROCESS", "ENABLED"));
                Assert.Equal("1", Ini(video, "POST_PROCESS", "FXAA"));
                var fsr = D(D(puente.Pedir("estado"))["fsr"]);
                Assert.Equal(true, fsr["activo"]);
                Assert.Equal("0.67", fsr["calidad"]);
                // Con el juego abierto el perfil espera y se aplica al cerrarlo.
                Controles.JuegoPrueba = () => true;
                Assert.Equal(true, D(puente.Pedir("perfil", Datos("nombre", "Bajo")))["pendiente"]);
                Assert.Equal("Cierra Assetto Corsa para restaurar tus ajustes", D(puente.Pedir("restaurar"))["error"]);
                Assert.Equal("Bajo", D(puente.Pedir("estado"))["perfilPendiente"]);
                // Once the game counts as closed, the queued profile is applied in the background;
                // the medium profile sets shadows to 1024, and the queued name is then cleared.
                Controles.JuegoPrueba = () => false;
                Assert.True(Sustituto.Esperar(() => Ini(video, "VIDEO", "SHADOW_MAP_SIZE") == "1024"));
                Assert.Null(D(puente.Pedir("estado"))["perfilPendiente"]);
            }
            finally { Principal.CfgDir = antes; Controles.JuegoPrueba = null; }
        }

        [Fact]
        public void LaPaginaDeRendimientoDeLaVentanaSencilla()
        {
            string cfg = Sustituto.Temporal();
            string video = Path.Combine(cfg, "video.ini");
            File.WriteAllText(video, VIDEO);
            string antes = Principal.CfgDir;
            Principal.CfgDir = cfg;
            Principal p = null;
            try
            {
                // Starts the test environment before a real window is created; Ui.En runs each
                // block on the UI thread.
                Sustituto.Iniciar();
                Ui.En(() => { p = new Principal(false); p.Show(); });
                // The button list is read once and reused after page changes, so the profile and
                // restore buttons must already exist in it after the first read.
                var botones = Ui.En(() => Ui.Todos(p).OfType<Button>().ToList());
                Ui.En(() => botones.First(b => b.Text.Trim() == "Rendimiento").PerformClick());
                // The window's low profile writes the same 1024 as the bridge profile and makes
                // the same one-time backup.
                Ui.En(() => botones.First(b => b.Text.StartsWith("Bajo")).PerformClick());
                Assert.Equal("1024", Ini(video, "VIDEO", "SHADOW_MAP_SIZE"));
                Assert.Equal(VIDEO, File.ReadAllText(video + ".bak-melderia"));
                Ui.En(() => botones.First(b => b.Text == "Restaurar mis ajustes").PerformClick());
                Assert.Equal(VIDEO, File.ReadAllText(video));
                Ui.En(() =>
                {
                    Ui.Todos(p).OfType<CheckBox>().First(c => c.Text == "Activar FSR").Checked = true;
                    // Through the window, FSR is stored in extension/graphics_adjustments.ini;
                    // combo index 2 becomes QUALITY2=0.59, and FXAA is turned on in video.ini as
                    // well.
                    Ui.Todos(p).OfType<ComboBox>().First().SelectedIndex = 2;
                    botones.First(b => b.Text == "Guardar FSR").PerformClick();
                });
                string gai = Path.Combine(cfg, "extension", "graphics_adjustments.ini");
                Assert.Equal("0.59", Ini(gai, "FSR", "QUALITY2"));
                Assert.Equal("1", Ini(video, "POST_PROCESS", "FXAA"));
                // The window is closed and a new one is opened so the next assertions prove that
                // the FSR state is read back from disk and not kept in memory.
                Ui.Cerrar(p);
                // Al volver a abrir, lee el FSR guardado.
                Ui.En(() => { p = new Principal(false); p.Show(); Ui.Todos(p).OfType<Button>().First(b => b.Text.Trim() == "Rendimiento").PerformClick(); });
                Assert.True(Ui.En(() => Ui.Todos(p).OfType<CheckBox>().First(c => c.Text == "Activar FSR").Checked));
                Assert.Equal(2, Ui.En(() => Ui.Todos(p).OfType<ComboBox>().First().SelectedIndex));
            }
            finally { Ui.Cerrar(p); Principal.CfgDir = antes; }
        }

        [Fact]
        public void OptimizadorAplicaGuardaLaCopiaYRestaura()
        {
            string cfg = Sustituto.Temporal(), datos = Sustituto.Temporal();
            string video = Path.Combine(cfg, "video.ini");
            File.WriteAllText(video, VIDEO);
            // A server_script state file holding the alderixBajosRec flag; after restore its
            // second line must read exactly as written here.
            Directory.CreateDirectory(Path.Combine(cfg, "extension", "state", "lua", "server_script"));
            File.WriteAllText(Path.Combine(cfg, "extension", "state", "lua", "server_script", "203.0.113.10_8081.ini"), "[S]\nx='alderixBajosRec=0'\n");
            // Optimizar has its own config and data overrides, separate from Principal.CfgDir.
            Optimizar.CfgOverride = cfg; Optimizar.DatosOverride = datos;
            try
            {
                // With no applied state in the data folder the optimizer reports inactive.
                Assert.Equal(false, D(puente.Pedir("opt.estado"))["activo"]);
                // A plain apply gives level "on" and shadows at 1024; the message is checked to
                // name the server on which low-resource mode was turned on.
                var r = D(puente.Pedir("opt.aplicar"));
                Assert.Equal(true, r["activo"]);
                Assert.Equal("on", r["nivel"]);
                Assert.Equal("1024", Ini(video, "VIDEO", "SHADOW_MAP_SIZE"));
                Assert.Contains("Modo bajos recursos activado en: Barcelona", (string)r["msg"]);
                // The muyBajo flag goes a step further, to 512, without making a second backup.
                puente.Pedir("opt.aplicar", Datos("muyBajo", true));
                Assert.Equal("512", Ini(video, "VIDEO", "SHADOW_MAP_SIZE"));
                // Una sola copia, la del original.
                var copias = Directory.GetFiles(cfg, "video.ini.bak-rush-*");
                Assert.Single(copias);
                Assert.Equal(VIDEO, File.ReadAllText(copias[0]));
                // Restore reports "off", rewrites video.ini from the single backup and puts the
                // server script line back.
                r = D(puente.Pedir("opt.restaurar"));
                Assert.Equal("off", r["nivel"]);
                Assert.Equal(VIDEO, File.ReadAllText(video));
                Assert.Equal("x='alderixBajosRec=0'", File.ReadAllLines(Path.Combine(cfg, "extension", "state", "lua", "server_script", "203.0.113.10_8081.ini"))[1]);
                // Con el juego abierto se guarda la petición y se aplica al cerrarlo.
                Controles.JuegoPrueba = () => true;
                // While the game counts as running, apply only stores the request, here reported
                // as the string "aplicar", and video.ini is left untouched.
                Assert.Equal("aplicar", D(puente.Pedir("opt.aplicar"))["pendiente"]);
                Assert.Equal(VIDEO, File.ReadAllText(video));
                Controles.JuegoPrueba = () => false;
                Assert.True(Sustituto.Esperar(() => Ini(video, "VIDEO", "SHADOW_MAP_SIZE") == "1024"));
                Assert.Null(D(puente.Pedir("opt.estado"))["pendiente"]);
                // The first restore after the deferred apply succeeds; a second one finds nothing
                // left and returns an error.
                Assert.Equal(true, D(puente.Pedir("opt.restaurar"))["ok"]);
                Assert.Equal("No hay nada que restaurar", D(puente.Pedir("opt.restaurar"))["error"]);
            }
            finally { Optimizar.CfgOverride = null; Optimizar.DatosOverride = null; Controles.JuegoPrueba = null; }
        }
    
        // Controles: cada prueba con su cfg y sus datos, sin volante (es un dispositivo: aquí no hay).
        internal static string Controles_(out string datos)
        {
            string cfg = Sustituto.Temporal();
            datos = Sustituto.Temporal();
            File.WriteAllText(Path.Combine(cfg, "controls.ini"), CONTROLES);
            Controles.CfgOverride = cfg; Controles.DatosOverride = datos;
            Controles.DetectarPrueba = () => new List<Controles.Modelo>();
            return cfg;
        }

        /// <summary>
        /// Clears all four controls hooks, including JuegoPrueba, which some controls tests set
        /// themselves.
        /// </summary>
        internal static void SinControles() { Controles.CfgOverride = null; Controles.DatosOverride = null; Controles.DetectarPrueba = null; Controles.JuegoPrueba = null; }

        [Fact]
        public void ControlesLeerGuardarYPerfiles()
        {
            string cfg = Controles_(out string datos);
            string setups = Path.Combine(cfg, "controllers", "savedsetups");
            try
            {
                // Reading the controls also lists the default profile and writes its saved setup,
                // with LOCK 900, into controllers/savedsetups.
                var r = D(puente.Pedir("ctl.leer"));
                Assert.Equal(true, r["ok"]);
                Assert.Contains("MISANIA G29", ((ArrayList)r["perfiles"]).Cast<object>().Select(x => (string)D(x)["nombre"]));
                Assert.Equal("900", Ini(Path.Combine(setups, "MISANIA G29.ini"), "STEER", "LOCK"));
                // The save request mixes valid and invalid input: LOCK becomes 540, AXLE set to
                // null is removed, the unknown key "mal" and the bracketed FF_GAIN value are not
                // written, and the unknown section is dropped.
                r = D(puente.Pedir("ctl.guardar", Datos("controls", Datos(
                    "STEER", Datos("LOCK", 540, "AXLE", null, "mal", "1", "FF_GAIN", "0.5]"),
                    "mal-seccion", Datos("X", "1")), "preset", "Mi G29")));
                string ctl = Path.Combine(cfg, "controls.ini");
                Assert.Equal("540", Ini(ctl, "STEER", "LOCK"));
                Assert.Null(Ini(ctl, "STEER", "AXLE"));
                Assert.Null(Ini(ctl, "STEER", "mal"));
                Assert.Null(Ini(ctl, "STEER", "FF_GAIN"));
                Assert.DoesNotContain("mal-seccion", File.ReadAllText(ctl));
                // The preset name is echoed and saved as its own setup file, and exactly one
                // timestamped backup of controls.ini is made.
                Assert.Equal("Mi G29", r["preset"]);
                Assert.Equal("540", Ini(Path.Combine(setups, "Mi G29.ini"), "STEER", "LOCK"));
                Assert.Single(Directory.GetFiles(cfg, "controls.ini.bak-rush-*"));
                // Perfiles: guardar, cargar, borrar (el de por defecto no).
                Assert.Equal("Perfil «Drift» guardado", D(puente.Pedir("ctl.guardarPerfil", Datos("nombre", "../Drift")))["msg"]);
                puente.Pedir("ctl.cargarPerfil", Datos("nombre", "MISANIA G29"));
                Assert.Equal("900", Ini(ctl, "STEER", "LOCK"));
                Assert.Equal("Perfil «Drift» cargado", D(puente.Pedir("ctl.cargarPerfil", Datos("nombre", "Drift")))["msg"]);
                Assert.Equal("540", Ini(ctl, "STEER", "LOCK"));
                // A file in savedsetups that isn't a controls.ini can't be loaded, and the default
                // profile can't be deleted.
                File.WriteAllText(Path.Combine(setups, "Nota.ini"), "hola");
                Assert.Equal("Ese fichero no parece un controls.ini", D(puente.Pedir("ctl.cargarPerfil", Datos("nombre", "Nota")))["error"]);
                Assert.Equal("Ese perfil no se borra", D(puente.Pedir("ctl.borrarPerfil", Datos("nombre", "MISANIA G29")))["error"]);
                puente.Pedir("ctl.borrarPerfil", Datos("nombre", "Drift"));
                Assert.DoesNotContain("Drift", ((ArrayList)puente.Pedir("ctl.perfiles")).Cast<object>().Select(x => (string)D(x)["nombre"]));
                // Unknown ctl.* actions return an error instead of throwing.
                Assert.Equal("accion desconocida", D(puente.Pedir("ctl.nada"))["error"]);
            }
            finally { SinControles(); }
        }

        [Fact]
        public void ControlesSeExportanEImportanPorSusDialogos()
        {
            string cfg = Controles_(out string datos);
            string fuera = Path.Combine(Sustituto.Temporal(), "Mis controles.ini");
            try
            {
                // Mandar sends without waiting, because the request opens a file dialog; Ui.Elegir
                // answers that dialog, and Respuesta on Ultima then collects the reply.
                puente.Mandar("ctl.exportar");
                Ui.Elegir(fuera);
                Assert.Equal(true, D(puente.Respuesta(puente.Ultima))["ok"]);
                Assert.Equal(CONTROLES, File.ReadAllText(fuera));
                // Importing copies the file into savedsetups and names the profile after the file
                // name without its extension.
                puente.Mandar("ctl.importar");
                Ui.Elegir(fuera);
                var r = D(puente.Respuesta(puente.Ultima));
                Assert.Equal("Mis controles", r["importado"]);
                Assert.Equal(CONTROLES, File.ReadAllText(Path.Combine(cfg, "controllers", "savedsetups", "Mis controles.ini")));
                // A file with no controls sections is refused on import.
                File.WriteAllText(fuera, "[VIDEO]\nFULLSCREEN=1\n");
                puente.Mandar("ctl.importar");
                Ui.Elegir(fuera);
                Assert.Equal("Ese fichero no parece un controls.ini", D(puente.Respuesta(puente.Ultima))["error"]);
                puente.Mandar("ctl.exportar");
                // Cancelling the dialog (null) gives ok false rather than an error.
                Ui.Elegir(null);
                Assert.Equal(false, D(puente.Respuesta(puente.Ultima))["ok"]);
                Assert.Equal(true, puente.Pedir("ctl.carpeta"));
            }
            finally { SinControles(); }
        }

        [Fact]
        public void ElegirLaCarpetaDelJuego()
        {
            Sustituto.Iniciar();
            // En la carpeta personal: el árbol de carpetas de Mono se queda parado al buscar una fuera de ella.
            string otra = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "otro-ac-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(otra);
            try
            {
                // Una carpeta sin acs.exe no cambia nada.
                puente.Mandar("elegirAC");
                // The chosen folder has no acs.exe, so the reply still gives the current game
                // folder.
                Ui.Elegir(otra);
                Assert.Equal(Sustituto.Ac, Path.GetFullPath((string)D(puente.Respuesta(puente.Ultima))["ac"]));
                // With acs.exe copied in, the folder is accepted, and a new Motor reads it from
                // the saved config, so the choice was written to disk.
                File.Copy(Path.Combine(Sustituto.Ac, "acs.exe"), Path.Combine(otra, "acs.exe"));
                puente.Mandar("elegirAC");
                Ui.Elegir(otra);
                Assert.Equal(otra, D(puente.Respuesta(puente.Ultima))["ac"]);
                Assert.Equal(otra, new Motor().Config["ac"]);
            }
            finally
            {
                // Points the game folder back and takes the reply, so the next test does not read
                // this leftover reply as its own.
                puente.Mandar("elegirAC");
                Ui.Elegir(Sustituto.Ac);
                puente.Respuesta(puente.Ultima);
            }
        }

        [Fact]
        public void ControlesRestaurarVaHaciaAtrasYGuardaQuinceCopias()
        {
            string cfg = Controles_(out string datos);
            string ctl = Path.Combine(cfg, "controls.ini");
            try
            {
                // Saving 101, 102 and 103 makes three backups: the original file, 101 and 102.
                for (int i = 1; i <= 3; i++) puente.Pedir("ctl.guardar", Datos("controls", Datos("STEER", Datos("LOCK", 100 + i))));
                Assert.Equal("103", Ini(ctl, "STEER", "LOCK"));
                // Each restore uses up the newest backup: the first gives 102, the second 101, and
                // only the original backup is left, hence one copy.
                puente.Pedir("ctl.restaurar");
                Assert.Equal("102", Ini(ctl, "STEER", "LOCK"));
                puente.Pedir("ctl.restaurar");
                Assert.Equal("101", Ini(ctl, "STEER", "LOCK"));
                Assert.Equal(1, D(puente.Pedir("ctl.leer"))["copias"]);
                // Seventeen more saves would add seventeen backups, but only the 15 newest are
                // kept.
                for (int i = 1; i <= 17; i++) puente.Pedir("ctl.guardar", Datos("controls", Datos("STEER", Datos("LOCK", 200 + i))));
                Assert.Equal(15, Directory.GetFiles(cfg, "controls.ini.bak-rush-*").Length);
            }
            finally { SinControles(); }
        }

        [Fact]
        public void ControlesConElJuegoAbiertoEsperanAQueSeCierre()
        {
            string cfg = Controles_(out string datos);
            string ctl = Path.Combine(cfg, "controls.ini");
            try
            {
                Controles.JuegoPrueba = () => true;
                // With the game running, the save is only queued: controls.ini keeps CONTROLES,
                // and the new file waits in pendiente inside the data folder.
                var r = D(puente.Pedir("ctl.guardar", Datos("controls", Datos("STEER", Datos("LOCK", 720)))));
                Assert.Equal(true, r["pendiente"]);
                Assert.Equal(CONTROLES, File.ReadAllText(ctl));
                Assert.True(File.Exists(Path.Combine(datos, "pendiente", "controls.ini")));
                // Descartar quita lo pendiente.
                Assert.Equal(false, D(puente.Pedir("ctl.descartar"))["pendiente"]);
                // Restore is refused while the game counts as running.
                Assert.Equal("Cierra el juego para restaurar (AC tiene controls.ini abierto)", D(puente.Pedir("ctl.restaurar"))["error"]);
                // A second save queues the change again after the discard, so that closing the
                // game has something to apply.
                puente.Pedir("ctl.guardar", Datos("controls", Datos("STEER", Datos("LOCK", 720))));
                Controles.JuegoPrueba = () => false;
                // El vigilante (cada 5 s) lo aplica al cerrarse el juego y avisa a la página.
                Assert.True(Sustituto.Esperar(() => Ini(ctl, "STEER", "LOCK") == "720", 15));
                // After applying, the page receives a ctlAplicado event and the pending copy is
                // deleted.
                Assert.NotNull(puente.Esperar(m => m.ContainsKey("evento") && Equals(m["evento"], "ctlAplicado"), 10));
                Assert.False(File.Exists(Path.Combine(datos, "pendiente", "controls.ini")));
            }
            finally { SinControles(); }
        }

        [Fact]
        public void ControlesEnDirectoSinVolante()
        {
            string cfg = Controles_(out string datos);
            try
            {
                // Turns the live input view on; its first ctlVivo event carries either a pause
                // flag or a device count of zero.
                Assert.Equal(true, puente.Pedir("ctl.vivo", Datos("on", true)));
                var ev = D(puente.Esperar(m => m.ContainsKey("evento") && Equals(m["evento"], "ctlVivo"), 10)["datos"]);
                // Con la ventana activa se lee el dispositivo (aquí ninguno); sin ella, en pausa.
                Assert.True(ev.ContainsKey("pausa") || Equals(ev["dispositivos"], 0));
                // Turns the live view off again; the reply is true both times.
                Assert.Equal(true, puente.Pedir("ctl.vivo", Datos("on", false)));
            }
            finally { SinControles(); }
        }

        /// <summary>
        /// Writes a blank PNG of the given size and then sets its modified time, so the tests order
        /// captures by timestamp and not by the order they were created.
        /// </summary>
        static void Imagen(string f, int ancho, int alto, DateTime cuando)
        {
            using (var b = new Bitmap(ancho, alto)) b.Save(f, ImageFormat.Png);
            File.SetLastWriteTime(f, cuando);
        }

        [Fact]
        public void CapturasLasDiezUltimasYUnaEscalada()
        {
            // Works on the screens folder under HOME and wipes it first, so only the images made
            // here are counted.
            string screens = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Assetto Corsa", "screens");
            if (Directory.Exists(screens)) Directory.Delete(screens, true);
            Directory.CreateDirectory(screens);
            // Twelve small captures dated from 20 down to 9 minutes ago, then one wide image dated
            // now, which makes it the newest.
            for (int i = 0; i < 12; i++) Imagen(Path.Combine(screens, "c" + i + ".png"), 40, 30, DateTime.Now.AddMinutes(i - 20));
            Imagen(Path.Combine(screens, "grande.png"), 2400, 100, DateTime.Now);
            // Only the ten newest are listed, newest first, so the wide image leads the list.
            var lista = (ArrayList)D(puente.Pedir("com.capturas"))["capturas"];
            Assert.Equal(10, lista.Count);
            Assert.Equal("grande.png", D(lista[0])["nombre"]);
            // With no name, the newest capture is sent, scaled to at most 1920 wide: 2400x100
            // becomes 1920 by 100*1920/2400 = 80, encoded as a JPEG data URL.
            var c = D(puente.Pedir("com.captura"));
            Assert.Equal(1920, c["ancho"]);
            Assert.Equal(80, c["alto"]);
            Assert.StartsWith("data:image/jpeg;base64,", (string)c["dataUrl"]);
            // A 40-pixel-wide capture is sent at its own size; a name with a path in it is
            // refused.
            Assert.Equal(40, D(puente.Pedir("com.captura", Datos("nombre", "c3.png")))["ancho"]);
            Assert.Equal("nombre no valido", D(puente.Pedir("com.captura", Datos("nombre", "../screens/c3.png")))["error"]);
        }
    
        [Fact]
        public void FichasPreviewsYConfig()
        {
            Sustituto.Iniciar();
            string dir = Path.Combine(Sustituto.Ac, "content", "cars", "melderia_ficha");
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            Directory.CreateDirectory(Path.Combine(dir, "ui"));
            // The newline inside ui_car.json comes back as a single space in the ficha's ui field.
            File.WriteAllText(Path.Combine(dir, "ui", "ui_car.json"), "{\"name\":\"Ficha\",\n\"brand\":\"MeldeRia\"}");
            File.WriteAllText(Path.Combine(dir, "ui", "badge.png"), "png");
            // The skins are created as b_azul and then a_rojo, yet a_rojo comes first in the
            // result, so the skins are sorted by folder name.
            foreach (string sk in new[] { "b_azul", "a_rojo" }) Directory.CreateDirectory(Path.Combine(dir, "skins", sk));
            File.WriteAllText(Path.Combine(dir, "skins", "a_rojo", "preview.jpg"), "jpg");
            File.WriteAllText(Path.Combine(dir, "skins", "a_rojo", "livery.png"), "png");
            File.WriteAllText(Path.Combine(dir, "skins", "a_rojo", "ui_skin.json"), "{ \"skinname\": \"Rojo Fuego\" }");
            // Ids with a path in them, or that aren't installed, are left out of the result
            // entirely; the second request checks that only one entry remains.
            var f = D(D(puente.Pedir("fichas", Datos("coches", new[] { "melderia_ficha", "../fuera", "no_esta" })))["melderia_ficha"]);
            Assert.Equal("instalado", f["estado"]);
            Assert.Equal("http://ac.local/content/cars/melderia_ficha/ui/badge.png", f["badge"]);
            Assert.Equal("{\"name\":\"Ficha\", \"brand\":\"MeldeRia\"}", f["ui"]);
            var rojo = D(((ArrayList)f["skins"])[0]);
            Assert.Equal("Rojo Fuego", rojo["nombre"]);
            Assert.Equal("http://ac.local/content/cars/melderia_ficha/skins/a_rojo/livery.png", rojo["librea"]);
            Assert.Single(D(puente.Pedir("fichas", Datos("coches", new[] { "melderia_ficha", "../fuera", "no_esta" }))));
            // The preview is the first skin's preview.jpg, given as a URL on the same virtual host
            // as the badge and livery.
            Assert.Equal("http://ac.local/content/cars/melderia_ficha/skins/a_rojo/preview.jpg",
                D(D(puente.Pedir("previews", Datos("coches", new[] { "melderia_ficha" })))["previews"])["melderia_ficha"]);
            // Config changes appear in estado and are written to config.json in the data folder.
            Assert.Equal(true, puente.Pedir("config", Datos("tema", "oscuro")));
            Assert.Equal("oscuro", D(D(puente.Pedir("estado"))["config"])["tema"]);
            Assert.Contains("\"tema\":\"oscuro\"", File.ReadAllText(Path.Combine(Util.Datos, "config.json")));
        }

        // La vista en directo: el servidor local de modelos, con el permiso de cada web.
        [Fact]
        public void VistaEnDirectoSirveLosModelosConPermiso()
        {
            Sustituto.Iniciar();
            string dir = Path.Combine(Sustituto.Ac, "content", "cars", "melderia_gt86");
            Directory.CreateDirectory(Path.Combine(dir, "skins", "rojo"));
            // A ten-byte model file, so that the range bytes=2-5 (end included) gives exactly
            // "2345".
            File.WriteAllText(Path.Combine(dir, "coche.kn5"), "0123456789");
            // Sends one blocking request to the local model server with an Origin header and an
            // optional Range header.
            Func<HttpMethod, string, string, string, HttpResponseMessage> pedir = (metodo, ruta, origen, rango) =>
            {
                using (var c = new HttpClient())
                {
                    var req = new HttpRequestMessage(metodo, "http://127.0.0.1:47630" + ruta);
                    req.Headers.TryAddWithoutValidation("Origin", origen);
                    if (rango != null) req.Headers.TryAddWithoutValidation("Range", rango);
                    return c.SendAsync(req).Result;
                }
            };
            // /coches lists, for each id, its kn5 files by name and its skin folder names.
            var r = pedir(HttpMethod.Get, "/coches?ids=melderia_gt86", "http://rush.local", null);
            var coche = D(D(Json.DeserializeObject(r.Content.ReadAsStringAsync().Result))["melderia_gt86"]);
            Assert.Equal("coche.kn5", D(((object[])coche["kn5"])[0])["f"]);
            Assert.Contains("rojo", ((object[])coche["skins"]).Cast<string>());
            // A ranged request returns 206 with only the bytes asked for.
            r = pedir(HttpMethod.Get, "/f/melderia_gt86/coche.kn5", "http://rush.local", "bytes=2-5");
            Assert.Equal(206, (int)r.StatusCode);
            Assert.Equal("2345", r.Content.ReadAsStringAsync().Result);
            // Y como lo pide la página: por kn5.local, a través de la ventana.
            var k = puente.Traer("http://kn5.local/f/melderia_gt86/coche.kn5", "GET", Datos("Range", "bytes=2-5"));
            Assert.Equal(206, k["estado"]);
            Assert.Equal("2345", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)k["cuerpo"])));
            Assert.Contains("Access-Control-Allow-Origin: http://rush.local", (string)k["cabeceras"]);
            // Preflight OPTIONS returns 204 and other methods return 405, both from the window and
            // over HTTP; an unknown origin gets 403.
            Assert.Equal(204, puente.Traer("http://kn5.local/coches", "OPTIONS")["estado"]);
            Assert.Equal(405, puente.Traer("http://kn5.local/coches", "PUT")["estado"]);
            Assert.Equal(204, (int)pedir(HttpMethod.Options, "/coches", "http://rush.local", null).StatusCode);
            Assert.Equal(405, (int)pedir(HttpMethod.Post, "/coches", "http://rush.local", null).StatusCode);
            Assert.Equal(403, (int)pedir(HttpMethod.Get, "/coches", "http://otra.example", null).StatusCode);
            // Una web conocida sin permiso: se pregunta una vez y se recuerda.
            string web = "http://203.0.113.10";
            // A known site without permission is refused until it asks for permission.
            Assert.Equal(403, (int)pedir(HttpMethod.Get, "/coches?ids=melderia_gt86", web, null).StatusCode);
            // /permiso blocks while a question dialog is open, so it runs on another task while
            // Ui.Contestar answers Yes.
            var permiso = Task.Run(() => pedir(HttpMethod.Get, "/permiso", web, null));
            Assert.Equal("MISANIA RUSH", Ui.Contestar(DialogResult.Yes));
            Assert.Equal(200, (int)permiso.Result.StatusCode);
            // The answer is remembered: later requests get 200 without a new dialog, and the site
            // is written to permisos_vivo.txt.
            Assert.Equal(200, (int)pedir(HttpMethod.Get, "/permiso", web, null).StatusCode);
            Assert.Equal(200, (int)pedir(HttpMethod.Get, "/coches?ids=melderia_gt86", web, null).StatusCode);
            Assert.Contains(web, File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config", "MISANIA RUSH", "permisos_vivo.txt")));
        }
    }
}
