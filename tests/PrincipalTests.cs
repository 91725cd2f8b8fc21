/*
 * Drives the simple window Principal against the content Sustituto serves, reading its state only
 * through its controls. Abrir starts Sustituto and shows a new window on the single UI thread. The
 * helpers find a ListView by its first column header and a button by its text, and every control
 * access goes through Ui.En. The window fills its lists and runs downloads in the background, so
 * the tests poll with Ui.Esperar and close the window in finally through Ui.Cerrar, which also
 * disposes its timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MeldeRia.Pruebas
{
    // La ventana sencilla con el sustituto: servidores, descargas, coches y extras.
    [Collection("puente")]
    public class PrincipalTests
    {
        static Principal Abrir()
        {
            Sustituto.Iniciar();
            Principal p = null;
            // Built and shown on the UI thread; Ui.En waits for the lambda, so p is set when it
            // returns.
            Ui.En(() => { p = new Principal(false); p.Show(); });
            return p;
        }

        static IEnumerable<Control> Todos(Control c) { return Ui.Todos(c); }
        /// <summary>
        /// First throws if no list has that header yet, so callers only look after the window has
        /// built its pages.
        /// </summary>
        static ListView Lista(Principal p, string columna) { return Ui.En(() => Todos(p).OfType<ListView>().First(l => l.Columns[0].Text == columna)); }
        /// <summary>
        /// Each row becomes the texts of its subitems; in the Contenido list index 0 is the name
        /// and index 3 the status.
        /// </summary>
        static List<string[]> Filas(ListView l) { return Ui.En(() => l.Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToList()); }
        static void Pulsar(Principal p, string texto) { Ui.En(() => Todos(p).OfType<Button>().First(b => b.Text == texto).PerformClick()); }

        [Fact]
        public void EnseñaLosServidoresSusCochesYPoneLosExtras()
        {
            Sustituto.Iniciar();
            string cars = Path.Combine(Sustituto.Ac, "content", "cars");
            // Both cars start with dlc_ui_car.json present and no renamed copy, so the window's
            // renaming can be seen. File.Delete on a missing file does not throw.
            foreach (string id in new[] { "melderia_r34", "ks_mazda_mx5_cup" })
            {
                Directory.CreateDirectory(Path.Combine(cars, id, "ui"));
                File.WriteAllText(Path.Combine(cars, id, "ui", "dlc_ui_car.json"), "{}");
                File.Delete(Path.Combine(cars, id, "ui", "dlc_ui_car.json.alderix-off"));
            }
            string g29 = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Assetto Corsa", "cfg", "controllers", "savedsetups", "MeldeRia_G29.ini");
            // The controller setup file is removed so the test can see the window write it again.
            File.Delete(g29);
            var p = Abrir();
            try
            {
                // Waits for all four JUGAR buttons to exist, then requires exactly three of them
                // to be enabled.
                var jugar = Ui.Esperar(() => { var b = Todos(p).OfType<Button>().Where(x => x.Text == "JUGAR").ToList(); return b.Count == 4 ? b : null; });
                Assert.NotNull(jugar);
                Assert.Equal(3, Ui.En(() => jugar.Count(b => b.Enabled)));
                Assert.Contains(Ui.En(() => Todos(p).OfType<Label>().Select(l => l.Text).ToList()), t => t.StartsWith("2 jugando · 24 plazas"));
                // Polls until the Coche list has three rows; the traffic entry must stay out of
                // it.
                var coches = Ui.Esperar(() => { var f = Filas(Lista(p, "Coche")); return f.Count == 3 ? f : null; });
                Assert.NotNull(coches);
                Assert.Contains(coches, f => f[0] == "GT86 MeldeRia" && f[1] == "Descarga MeldeRia");
                Assert.Contains(coches, f => f[0] == "Mazda MX-5 Cup" && f[1] == "Viene con el juego" && f[2] == "Instalado");
                Assert.DoesNotContain(coches, f => f[0].Contains("traffic"));
                // Esperar only stops on a non-null reference, so "" stands for true here.
                Assert.NotNull(Ui.Esperar(() => File.Exists(g29) ? "" : null));
                // Only the first car's file gets the .alderix-off suffix; the second one's stays
                // in place.
                Assert.True(File.Exists(Path.Combine(cars, "melderia_r34", "ui", "dlc_ui_car.json.alderix-off")));
                Assert.True(File.Exists(Path.Combine(cars, "ks_mazda_mx5_cup", "ui", "dlc_ui_car.json")));
            }
            finally { Ui.Cerrar(p); }
        }

        [Fact]
        public void DescargarTodoComprueboCadaPaquete()
        {
            // Removes all three packages so every row starts as Pendiente.
            foreach (string d in new[] { "cars/melderia_gt86", "cars/melderia_r34", "tracks/melderia_montjuic" })
                if (Directory.Exists(Path.Combine(Sustituto.Ac, "content", d))) Directory.Delete(Path.Combine(Sustituto.Ac, "content", d), true);
            // Una instalación que se cortó: la carpeta está, su marca de versión no.
            Directory.CreateDirectory(Path.Combine(Sustituto.Ac, "content", "tracks", "melderia_montjuic", "ui"));
            // The track folder without its version marker must still count as pending, which makes
            // three rows.
            var p = Abrir();
            // The car.ini served by Sustituto; the try block changes it, and the finally restores
            // it.
            string carIni = Path.Combine(Sustituto.Contenido, "paquetes", "cars", "melderia_r34", "data", "car.ini");
            string antes = File.ReadAllText(carIni);
            try
            {
                var lista = Lista(p, "Contenido");
                // Column 3 is the status; waits until all three packages show Pendiente.
                Assert.NotNull(Ui.Esperar(() => Filas(lista).Count(f => f[3] == "Pendiente") == 3 ? "" : null));
                // El paquete cambia en el servidor después de leer la lista: su SHA-256 ya no cuadra.
                File.AppendAllText(carIni, "; cambiado\n");
                Pulsar(p, "Descargar todo");
                // Up to 60 seconds, until two packages are installed and one shows an error.
                var filas = Ui.Esperar(() => { var f = Filas(lista); return f.Count(x => x[3] == "Instalado") == 2 && f.Any(x => x[3].StartsWith("Error")) ? f : null; }, 60);
                Assert.NotNull(filas);
                Assert.Equal("Error: archivo dañado (sha256)", filas.Single(f => f[0] == "Skyline R34 MeldeRia")[3]);
                // A package that fails its check leaves no folder behind.
                Assert.False(Directory.Exists(Path.Combine(Sustituto.Ac, "content", "cars", "melderia_r34")));
                // The interrupted track installs over the leftover folder.
                Assert.True(File.Exists(Path.Combine(Sustituto.Ac, "content", "tracks", "melderia_montjuic", "ui", "ui_track.json")));
                // The marker holds a value of 12 characters.
                Assert.Equal(12, File.ReadAllText(Path.Combine(Sustituto.Ac, "content", "cars", "melderia_gt86", ".melderia_version")).Length);
                // Volver a comprobar lee la lista nueva, y entonces baja.
                Pulsar(p, "Volver a comprobar");
                // Rechecking fetches the list again with the new hash, so the changed package is
                // pending once more.
                Assert.NotNull(Ui.Esperar(() => Filas(lista).Any(f => f[3] == "Pendiente") ? "" : null));
                Pulsar(p, "Descargar todo");
                Assert.NotNull(Ui.Esperar(() => Filas(lista).All(f => f[3] == "Instalado") ? "" : null, 60));
                // The installed car.ini now carries the line the test appended on the server.
                Assert.Contains("; cambiado", File.ReadAllText(Path.Combine(Sustituto.Ac, "content", "cars", "melderia_r34", "data", "car.ini")));
            }
            finally { File.WriteAllText(carIni, antes); Ui.Cerrar(p); }
        }
    
        [Fact]
        public void JugarOfreceLoQueFaltaYEntraConSteamListo()
        {
            Sustituto.Iniciar();
            // Starts with Steam closed, no acmanager handler and the GT86 package missing, so
            // JUGAR has both a download and a missing handler to offer.
            Sustituto.CerrarSteam();
            string cm = @"Software\Classes\acmanager\shell\open\command";
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\acmanager", false);
            string gt86 = Path.Combine(Sustituto.Ac, "content", "cars", "melderia_gt86");
            if (Directory.Exists(gt86)) Directory.Delete(gt86, true);
            var p = Abrir();
            try
            {
                // Keeps a reference to the first enabled JUGAR button for the later clicks.
                var jugar = Ui.Esperar(() => Todos(p).OfType<Button>().FirstOrDefault(x => x.Text == "JUGAR" && x.Enabled));
                Assert.NotNull(Ui.Esperar(() => Filas(Lista(p, "Contenido")).Count == 3 ? "" : null));
                // Con descargas pendientes, las ofrece primero (desde la página de servidores).
                Ui.En(() => Todos(p).OfType<Button>().First(b => b.Text.Trim() == "Servidores").PerformClick());
                // The click opens a modal MessageBox, so it is queued with Despues; a waiting
                // Ui.En would block on the dialog. Contestar then clicks Yes and returns the box's
                // title.
                Ui.Despues(jugar.PerformClick);
                Assert.Equal("MeldeRia", Ui.Contestar(DialogResult.Yes));
                // Baja todas las pendientes (hasta que acaben, JUGAR las volvería a ofrecer).
                Assert.NotNull(Ui.Esperar(() => Filas(Lista(p, "Contenido")).All(f => f[3] == "Instalado") ? "" : null, 60));
                Assert.True(File.Exists(Path.Combine(gt86, ".melderia_version")));
                // After the offered download, the Contenido list's page is visible.
                Assert.True(Ui.En(() => Lista(p, "Contenido").Parent.Visible));
                // Sin Content Manager, ofrece su página.
                Ui.En(() => Todos(p).OfType<Button>().First(b => b.Text.Trim() == "Servidores").PerformClick());
                Ui.Despues(jugar.PerformClick);
                // Declining the handler offer must not start Steam, so PidSteam stays 0.
                Assert.Equal("MeldeRia", Ui.Contestar(DialogResult.No));
                Assert.Equal(0, Sustituto.PidSteam());
                // Con todo, entra en cuanto Steam está listo (y abre Steam para ello).
                using (var k = Registry.CurrentUser.CreateSubKey(cm)) k.SetValue("", "\"Content Manager.exe\" \"%1\"");
                // No dialog is expected now, so the click can wait in Ui.En.
                Ui.En(jugar.PerformClick);
                // Success is Steam being started by the window.
                Assert.True(Sustituto.Esperar(() => Sustituto.PidSteam() != 0));
            }
            finally
            {
                // Closes the window, deletes the handler key and closes Steam, so later tests
                // start without them.
                Ui.Cerrar(p);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\acmanager", false);
                Sustituto.CerrarSteam();
            }
        }
    }
}
