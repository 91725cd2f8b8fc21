/*
 * Sends bridge actions through the shared Puente and checks the reply dictionaries and the files
 * left behind. The ren and trk tests point static paths (Principal.CfgDir, Vehiculos.DocsPrueba
 * and Vehiculos.SteamPrueba) at fresh folders from Sustituto.Temporal. They build saves with
 * PartidaBsii, so each test reads only files it wrote itself. The navigation test reaches into the
 * window's private WebView2 field to watch which navigations are cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;
using static MeldeRia.Pruebas.Puente;

namespace MeldeRia.Pruebas
{
    // Lo que la página pide a la ventana por el puente (issue del arranque).
    [Collection("puente")]
    public class PuenteTests
    {
        readonly Puente puente;
        public PuenteTests(Puente p) { puente = p; }

        [Fact]
        public void ReconexionInicioPoneYQuitaElLauncherDelInicio()
        {
            // Each change is read back through estado, so the setting must outlast the reply
            // itself.
            var r = D(puente.Pedir("reconexionInicio", new Dictionary<string, object> { { "activo", true } }));
            Assert.Equal(true, r["activo"]);
            Assert.Equal(true, D(puente.Pedir("estado"))["reconexionInicio"]);
            r = D(puente.Pedir("reconexionInicio", new Dictionary<string, object> { { "activo", false } }));
            Assert.Equal(false, r["activo"]);
            Assert.Equal(false, D(puente.Pedir("estado"))["reconexionInicio"]);
        }

        [Fact]
        public void SoloLosHostsLocalesSeAbrenDentro()
        {
            // The private field "wv" is read by reflection; a rename of that field breaks this
            // test with a null reference.
            var wv = (Microsoft.Web.WebView2.WinForms.WebView2)typeof(RushForm).GetField("wv", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(puente.Ventana);
            var cancelada = new Dictionary<string, bool>();
            // Records the Cancel flag each navigation carries when this handler runs, keyed by
            // URI.
            EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs> mirar = (s, e) => cancelada[e.Uri] = e.Cancel;
            Ui.En(() => wv.CoreWebView2.NavigationStarting += mirar);
            // The second URL only begins with the local host name, so the check must match the
            // host as a whole, not a prefix.
            try { foreach (string u in new[] { "http://rush.local/index.html", "http://rush.local.example/" }) Ui.En(() => wv.Source = new Uri(u)); }
            finally { Ui.En(() => wv.CoreWebView2.NavigationStarting -= mirar); }
            Assert.False(cancelada["http://rush.local/index.html"]);
            Assert.True(cancelada["http://rush.local.example/"]);
        }

        [Fact]
        public void RenEstadoEnseñaFsrYCopiaSinEscribir()
        {
            string cfg = Sustituto.Temporal();
            Directory.CreateDirectory(Path.Combine(cfg, "extension"));
            // With ACTIVE=1 and QUALITY2=0.59, the reply must show activo true and calidad as the
            // string "0.59".
            File.WriteAllText(Path.Combine(cfg, "extension", "graphics_adjustments.ini"), "[FSR]\nACTIVE=1\nQUALITY2=0.59\n");
            // The backup file's presence makes copia true.
            File.WriteAllText(Path.Combine(cfg, "video.ini.bak-melderia"), "[VIDEO]\n");
            string antes = Principal.CfgDir;
            // CfgDir is static, so it is swapped for the test and restored in finally.
            Principal.CfgDir = cfg;
            try
            {
                var r = D(puente.Pedir("ren.estado"));
                Assert.Equal(true, r["ok"]);
                Assert.Equal(true, r["copia"]);
                Assert.Equal(true, D(r["fsr"])["activo"]);
                Assert.Equal("0.59", D(r["fsr"])["calidad"]);
                Assert.Equal(false, r["juegoAbierto"]);
                // Still two entries: reading the state wrote nothing.
                Assert.Equal(2, Directory.GetFileSystemEntries(cfg).Length);
                // This bridge does not know ren.aplicar.
                Assert.Equal("accion desconocida", D(puente.Pedir("ren.aplicar"))["error"]);
            }
            finally { Principal.CfgDir = antes; }
        }

        [Fact]
        public void TrkLocalYElegirCambianElVehiculoDeLaPartida()
        {
            string docs = Sustituto.Temporal();
            // Documents and Steam roots share one temporary folder.
            Vehiculos.DocsPrueba = docs; Vehiculos.SteamPrueba = docs;
            // The default profile folder of Guardar yields the "Piloto" name asserted below.
            string fich = PartidaBsii.Guardar(docs, "American Truck Simulator", PartidaBsii.Crear());
            var r = D(puente.Pedir("trk.local", new Dictionary<string, object> { { "juego", "ats" } }));
            Assert.Equal("Piloto", r["perfil"]);
            Assert.Equal("truck:kenworth.w900", r["actual"]);
            // Two vehicles from the save: the one truck and the one car it lists.
            Assert.Equal(2, ((System.Collections.ArrayList)r["vehiculos"]).Count);
            // Choosing the car key rewrites the save and leaves a .antes-misania backup next to
            // it.
            r = D(puente.Pedir("trk.elegir", new Dictionary<string, object> { { "juego", "ats" }, { "clave", "car:ford.f150" } }));
            Assert.Equal(true, r["ok"]);
            Assert.Equal("Car Mode con Ford F-150 2023", r["hecho"]);
            Assert.True(File.Exists(fich + ".antes-misania"));
            r = D(puente.Pedir("trk.local", new Dictionary<string, object> { { "juego", "ats" } }));
            Assert.Equal("car:ford.f150", r["actual"]);
            Assert.Equal("car", r["modo"]);
            // En ETS2, el perfil de coches ("Piloto Coche", con el mod) conduce un coche del mod.
            fich = PartidaBsii.Guardar(docs, "Euro Truck Simulator 2", PartidaBsii.Crear(camion: "alderix.golf"), "50696c6f746f20436f636865");
            // profile.sii sits two levels above save/1, in the profile folder, and lists one
            // active mod.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(fich), "..", "..", "profile.sii"), "active_mods: 1\nactive_mods[0]: \"melderia_coches|MeldeRia Coches\"\n");
            var coche = D(D(puente.Pedir("trk.local", new Dictionary<string, object> { { "juego", "ets2" } }))["modCoche"]);
            Assert.Equal("golf", coche["coche"]);
            Assert.Equal("Compacto", coche["cocheNombre"]);
        }

        [Fact]
        public void TrkLeeYEscribeUnaPartidaCifrada()
        {
            string docs = Sustituto.Temporal();
            Vehiculos.DocsPrueba = docs; Vehiculos.SteamPrueba = docs;
            // The save on disk is the encrypted ScsC form of the same body.
            string fich = PartidaBsii.Guardar(docs, "American Truck Simulator", PartidaBsii.Cifrar(PartidaBsii.Crear()));
            Assert.Equal("truck:kenworth.w900", D(puente.Pedir("trk.local", new Dictionary<string, object> { { "juego", "ats" } }))["actual"]);
            Assert.Equal(true, D(puente.Pedir("trk.elegir", new Dictionary<string, object> { { "juego", "ats" }, { "clave", "car:ford.f150" } }))["ok"]);
            // Se escribe en claro y la cifrada queda de copia.
            Assert.Equal("BSII", Encoding.ASCII.GetString(File.ReadAllBytes(fich), 0, 4));
            Assert.Equal("ScsC", Encoding.ASCII.GetString(File.ReadAllBytes(fich + ".antes-misania"), 0, 4));
        }

        [Fact]
        public void TrkElegirRechazaSinTocarLaPartida()
        {
            string docs = Sustituto.Temporal();
            Vehiculos.DocsPrueba = docs; Vehiculos.SteamPrueba = docs;
            // trabajo sets current_job, so the one valid request below is still refused.
            string fich = PartidaBsii.Guardar(docs, "American Truck Simulator", PartidaBsii.Crear(trabajo: true));
            byte[] antes = File.ReadAllBytes(fich);
            // Returns only the error text of each reply.
            Func<string, string, string> elegir = (juego, clave) => (string)D(puente.Pedir("trk.elegir", new Dictionary<string, object> { { "juego", juego }, { "clave", clave } }))["error"];
            // Each call hits a different refusal: unknown game, bad key, a game that does not
            // allow the change, and a job in progress.
            Assert.Equal("juego desconocido", elegir("fs22", "car:ford.f150"));
            Assert.Equal("vehículo no válido", elegir("ats", "avion:x"));
            Assert.Equal("En este juego el vehículo se cambia dentro del juego.", elegir("ets2", "car:ford.f150"));
            Assert.StartsWith("Tienes un trabajo en curso", elegir("ats", "car:ford.f150"));
            // No refusal touches the save or writes a backup.
            Assert.Equal(antes, File.ReadAllBytes(fich));
            Assert.False(File.Exists(fich + ".antes-misania"));
        }
    }
}
