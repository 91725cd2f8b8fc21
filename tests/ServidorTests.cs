/*
 * Runs the bridge's server requests end to end against the substitute servers and the test Assetto
 * Corsa folder. Requests go through `puente.Pedir` with a name and a `Datos` key/value bundle, and
 * replies are unwrapped with `D`. Emitted progress events are read back with `Eventos`. All
 * classes in the "puente" xUnit collection share one bridge and do not run in parallel. Several
 * tests change static switches or files under `Sustituto.Ac`, so each one sets up the state it
 * needs before asserting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;
using static MeldeRia.Pruebas.Puente;

namespace MeldeRia.Pruebas
{
    // Lo que lee del servidor de la comunidad y de sus servidores de juego, con el sustituto.
    [Collection("puente")]
    public class ServidorTests
    {
        /// <summary>
        /// Injected by the collection fixture, so state inside the bridge carries over between
        /// tests.
        /// </summary>
        readonly Puente puente;
        public ServidorTests(Puente p) { puente = p; }

        /// <summary>
        /// Does a recursive delete and does nothing when the folder is absent, so setup can call it
        /// unconditionally.
        /// </summary>
        static void Borrar(string d) { if (Directory.Exists(d)) Directory.Delete(d, true); }

        /// <summary>
        /// Builds the path of the marker file an installed item gets, for example
        /// content/cars/melderia_r34/.melderia_version.
        /// </summary>
        static string Marca(string tipo, string id) { return Path.Combine(Sustituto.Ac, "content", tipo, id, ".melderia_version"); }

        [Fact]
        public void InstalarBajaComprobandoYDejaLaVersion()
        {
            // Removes the car first, so the install must download it rather than find it already
            // present.
            Borrar(Path.Combine(Sustituto.Ac, "content", "cars", "melderia_r34"));
            var r = D(puente.Pedir("instalar", Datos("ids", new[] { "melderia_r34" })));
            // `Distinct` keeps the first-seen order, so this checks both which phases appear and
            // their sequence.
            var fases = puente.Eventos().Select(e => (string)D(e["datos"])["fase"]).Distinct().ToList();
            Assert.Equal(new[] { "bajando", "comprobando", "instalando", "hecho" }, fases);
            Assert.Equal(3, r["manifiesto"]);
            string version = (string)D(r["instalados"])["melderia_r34"];
            // The reported version is a 12-character string, and the marker file holds exactly
            // that text.
            Assert.Equal(12, version.Length);
            Assert.Equal(version, File.ReadAllText(Marca("cars", "melderia_r34")));
            Assert.True(File.Exists(Path.Combine(Sustituto.Ac, "content", "cars", "melderia_r34", "ui", "ui_car.json")));
            Assert.Contains("melderia_r34", ((ArrayList)r["coches"]).Cast<string>());
        }

        [Fact]
        public void ConElJuegoAbiertoSeInstalaAlCerrarlo()
        {
            Borrar(Path.Combine(Sustituto.Ac, "content", "cars", "melderia_gt86"));
            // Sin race.ini no se sabe en qué servidor se juega: todo está en uso.
            File.Delete(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Assetto Corsa", "cfg", "race.ini"));
            // Makes the bridge believe the game is running, so the install is deferred with phase
            // "pendiente" instead of happening now.
            Controles.JuegoPrueba = () => true;
            try
            {
                puente.Pedir("instalar", Datos("ids", new[] { "melderia_gt86" }));
                Assert.Equal("pendiente", D(puente.Eventos().Single()["datos"])["fase"]);
                Assert.False(File.Exists(Marca("cars", "melderia_gt86")));
            }
            finally { Controles.JuegoPrueba = () => false; }
            // El vigilante de la ventana (cada 2 s) lo instala en cuanto el juego se cierra.
            for (int i = 0; i < 100 && !File.Exists(Marca("cars", "melderia_gt86")); i++) Thread.Sleep(200);
            // The loop above polls for at most 100 × 200 ms = 20 s, which leaves room for several
            // 2 s watcher cycles.
            Assert.True(File.Exists(Marca("cars", "melderia_gt86")));
            // Clears the override instead of leaving it forced to false.
            Controles.JuegoPrueba = null;
        }

        [Fact]
        public void MisServidoresSeGuardanYSeLeen()
        {
            // Each saved server is a name, an IP and an HTTP port, and the port must come back as
            // the same number.
            var lista = new[] { Datos("nombre", "Casa", "ip", "192.0.2.5", "http", 9600) };
            Assert.Equal(true, puente.Pedir("guardarServidores", Datos("lista", lista)));
            var leida = (ArrayList)puente.Pedir("misServidores");
            Assert.Equal("Casa", D(leida[0])["nombre"]);
            Assert.Equal(9600, D(leida[0])["http"]);
        }

        [Fact]
        public void DetallesDeUnServidorOSuInfo()
        {
            var d = D(puente.Pedir("detalles", Datos("ip", "203.0.113.10", "http", 8081)));
            Assert.Contains("CUSTOM_UPDATE", ((ArrayList)d["features"]).Cast<string>());
            // Sin /api/details vale /INFO.
            d = D(puente.Pedir("detalles", Datos("ip", "203.0.113.10", "http", 8084)));
            Assert.False(d.ContainsKey("features"));
            Assert.Equal("melderia_s15", ((ArrayList)d["cars"])[0]);
            // Apagado, un host raro o un puerto imposible: null.
            Assert.Null(puente.Pedir("detalles", Datos("ip", "203.0.113.10", "http", 8083)));
            Assert.Null(puente.Pedir("detalles", Datos("ip", "203.0.113.10/x", "http", 8081)));
            // 70000 is above the largest TCP port, 65535.
            Assert.Null(puente.Pedir("detalles", Datos("ip", "203.0.113.10", "http", 70000)));
        }

        [Fact]
        public void MisaniaOnlineConfigYRuta()
        {
            // One letter is below the 2-letter minimum. The check works on letters, not on the raw
            // input.
            Assert.Equal("El nombre tiene que tener entre 2 y 24 letras.", D(puente.Pedir("lon.config", Datos("nombre", "A")))["error"]);
            Assert.Equal("Sala: solo letras, numeros, - y _ (max 24).", D(puente.Pedir("lon.config", Datos("sala", "la sala!")))["error"]);
            // Leading, trailing and repeated spaces are collapsed in the name, and the room is
            // lowercased.
            var r = D(puente.Pedir("lon.config", Datos("nombre", "  Piloto   Uno ", "sala", "Pruebas")));
            Assert.Equal("Piloto Uno", r["nombre"]);
            Assert.Equal("pruebas", r["sala"]);
            // Otro camionero de la misma sala se reporta en el servidor.
            using (var c = new HttpClient())
                c.PostAsync("http://203.0.113.10/lon-api/estado", new StringContent("{\"id\":\"otro\",\"nombre\":\"Otra\",\"sala\":\"pruebas\"}", Encoding.UTF8, "application/json")).Wait();
            // Setting a route also returns the other players already reported in the same room.
            r = D(puente.Pedir("lon.ruta", Datos("op", "poner", "origen", "madrid", "destino", "paris")));
            Assert.Equal(true, r["ok"]);
            Assert.Equal("paris", D(r["ruta"])["destino"]);
            Assert.Equal("Otra", D(((ArrayList)r["jugadores"])[0])["nombre"]);
            // El hilo de fondo se reporta con la sala nueva y el servidor le contesta.
            Assert.True(Sustituto.Esperar(() => { var e = D(puente.Pedir("lon.estado")); return Equals(e["conectado"], true) && Equals(D(e["servidor"])["sala"], "pruebas"); }, 30));
        }

        [Fact]
        public void TrkCocheInstalarRechazaUnFicheroQueNoEsElMod()
        {
            // A fresh, empty Documents folder that holds only the ETS2 folder, redirected through
            // `DocsPrueba`.
            string docs = Sustituto.Temporal();
            Directory.CreateDirectory(Path.Combine(docs, "Euro Truck Simulator 2"));
            Vehiculos.DocsPrueba = docs;
            var r = D(puente.Pedir("trk.cocheInstalar", Datos("juego", "ets2")));
            Assert.StartsWith("La descarga no coincide con la versión esperada", (string)r["error"]);
            // Passes when the mod folder was never created or was left empty.
            Assert.False(Directory.Exists(Path.Combine(docs, "Euro Truck Simulator 2", "mod")) && Directory.GetFiles(Path.Combine(docs, "Euro Truck Simulator 2", "mod")).Any());
        }
    }
}
