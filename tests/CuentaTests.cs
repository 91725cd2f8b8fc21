/*
 * Checks account linking against the web service run by Sustituto. The steps are: get a code, post
 * the form a pilot would fill in, wait for the launcher's bridge events, and then check the state
 * both through the shared Puente and in a freshly launched launcher. The same account link also
 * drives the profile, TV and admin calls, cloud presets for controls.ini, the request files left
 * by misania links, and the games list reserved for the owner. Enlazar is the shared setup: it
 * unlinks, drains old sync events, gets a code, confirms it over HTTP, and waits for the link
 * event and then the first sync. Link state lives in cuenta.dat under Util.Datos, shared by every
 * test in the collection, which is why tests unlink at the start or end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;
using static MeldeRia.Pruebas.Puente;

namespace MeldeRia.Pruebas
{
    // La cuenta (con el sustituto de cuenta-club.example), los controles en la nube, las peticiones
    // de los enlaces misania:// y el mini-lanzador de juegos.
    [Collection("puente")]
    public class CuentaTests
    {
        readonly Puente puente;
        public CuentaTests(Puente p) { puente = p; }

        /// <summary>
        /// The SteamID the games tests treat as the owner. It is used both to link the account and
        /// as the local Steam override.
        /// </summary>
        const string DUENO = "76561198000000001";
        /// <summary>
        /// The account file. It exists only while linked; the tests check that unlinking deletes
        /// it.
        /// </summary>
        static readonly string Fichero = Path.Combine(Util.Datos, "cuenta.dat");

        /// <summary>
        /// A message without an "evento" key never matches.
        /// </summary>
        static bool Es(Dictionary<string, object> m, string evento) { return m.ContainsKey("evento") && Equals(m["evento"], evento); }

        // Lo que hace el piloto en la página /vincular del servicio: escribe el código y su SteamID.
        static HttpResponseMessage Confirmar(string codigo, string steamid, string nombre)
        {
            // Posts the three form fields to the service's /vincular page and blocks on .Result.
            // Callers only look at the status code.
            using (var http = new HttpClient())
                return http.PostAsync(Cuenta.WEB + "/vincular", new FormUrlEncodedContent(new Dictionary<string, string> { { "codigo", codigo }, { "steamid", steamid }, { "nombre", nombre } })).Result;
        }

        // Quita los avisos que ya hubiera de ese evento.
        void Vaciar(string evento)
        {
            // The loop only ends when Esperar throws TimeoutException. With a wait of 0, every
            // matching event already queued is consumed and dropped.
            try { while (true) puente.Esperar(m => Es(m, evento), 0); } catch (TimeoutException) { }
        }

        // Enlaza este kit como lo hace el piloto y espera a la primera sincronización.
        Dictionary<string, object> Enlazar(string nombre, string steamid = "76561198000000002")
        {
            // Unlinking first means cta.codigo always starts from an unlinked state, whatever the
            // previous test left.
            puente.Pedir("cta.desvincular");
            // Old sync events are drained so the sync wait below only sees the one caused by this
            // link.
            Vaciar("cta.sincronizado");
            var c = D(puente.Pedir("cta.codigo"));
            Assert.Equal(true, c["ok"]);
            // "esperando" must be a boolean true. Any other type becomes null through as bool? and
            // fails the assert.
            Assert.True(D(puente.Pedir("cta.estado"))["esperando"] as bool?);
            Assert.True(Confirmar((string)c["codigo"], steamid, nombre).IsSuccessStatusCode);
            // The link event is awaited before the sync event. Its "datos" is what the caller
            // receives.
            var vinculado = D(puente.Esperar(m => Es(m, "cta.vinculado"), 30)["datos"]);
            puente.Esperar(m => Es(m, "cta.sincronizado"), 30);
            return vinculado;
        }

        [Fact]
        public void EnlazarConUnCodigoYLeerloEnElSiguienteArranque()
        {
            puente.Pedir("cta.desvincular");
            Assert.Equal(false, D(puente.Pedir("cta.estado"))["vinculado"]);
            var v = Enlazar("Ana");
            Assert.Equal("Ana", v["nombre"]);
            Assert.Equal("76561198000000002", v["steamid"]);
            // The pilot's name must not appear as plain text in cuenta.dat.
            Assert.DoesNotContain("Ana", File.ReadAllText(Fichero));
            // El siguiente arranque (el programa de verdad) lo lee de cuenta.dat.
            var p = ArranqueTests.Lanzar("", true);
            try
            {
                var r = D(ArranqueTests.Preguntar(p, 5, "cta.estado"));
                Assert.Equal(true, r["vinculado"]);
                Assert.Equal("Ana", r["nombre"]);
            }
            finally { p.Kill(); }
            // Unlinking must report vinculado false and delete cuenta.dat.
            Assert.Equal(false, D(puente.Pedir("cta.desvincular"))["vinculado"]);
            Assert.False(File.Exists(Fichero));
        }

        [Fact]
        public void UnCodigoCanceladoNoEnlaza()
        {
            puente.Pedir("cta.desvincular");
            var c = D(puente.Pedir("cta.codigo"));
            // After the code is cancelled, the service still accepts the confirmation, but the
            // launcher must not become linked.
            Assert.Equal(true, puente.Pedir("cta.cancelar"));
            Assert.Equal(false, D(puente.Pedir("cta.estado"))["esperando"]);
            Assert.True(Confirmar((string)c["codigo"], "76561198000000002", "Ana").IsSuccessStatusCode);
            // The 4 s pause gives the launcher time to pick up the confirmation if it were still
            // waiting on that code.
            Thread.Sleep(4000);
            Assert.Equal(false, D(puente.Pedir("cta.estado"))["vinculado"]);
            // Un código que el servicio no dio se rechaza en su página.
            Assert.False(Confirmar("NOEXIS", "76561198000000002", "Ana").IsSuccessStatusCode);
        }

        [Fact]
        public void LaCuentaEnlazadaSincronizaPerfilTvYConsola()
        {
            Enlazar("Bea");
            // Los favoritos van con el inventario (los paquetes instalados) y vuelven como ajustes de la cuenta.
            string version = Path.Combine(Sustituto.Ac, "content", "cars", "melderia_gt86", ".melderia_version");
            Directory.CreateDirectory(Path.GetDirectoryName(version));
            // Existing content is kept, so the inventory check below compares against whatever
            // text is in the file.
            if (!File.Exists(version)) File.WriteAllText(version, "prueba");
            // Draining here means the sync read below is the one caused by cta.ajustes.
            Vaciar("cta.sincronizado");
            var e = D(puente.Pedir("cta.ajustes", Datos("servidor_fav", "barcelona", "coche_fav", "melderia_gt86")));
            Assert.Null(e["error"]);
            Assert.NotNull(e["ultimaSync"]);
            // The saved favourites come back in the sync event under datos.ajustes.
            var aj = D(D(puente.Esperar(m => Es(m, "cta.sincronizado"), 10)["datos"])["ajustes"]);
            Assert.Equal("barcelona", aj["servidor_fav"]);
            var perfil = D(puente.Pedir("cta.perfil"));
            Assert.Equal("Bea", perfil["nombre"]);
            Assert.Equal("melderia_gt86", D(perfil["ajustes"])["coche_fav"]);
            // The inventory maps each car id to the trimmed text of its version file.
            Assert.Equal(File.ReadAllText(version).Trim(), D(perfil["inventario"])["melderia_gt86"]);
            // Vista TV.
            Assert.Equal(true, D(puente.Pedir("cta.tv", Datos("accion", "pedir", "cam", "3", "piloto", "Bea", "larga", true)))["ok"]);
            var tv = (ArrayList)D(puente.Pedir("cta.tv", Datos("accion", "yo")))["peticiones"];
            Assert.Equal("3", D(tv[0])["cam"]);
            Assert.Equal("acción desconocida", D(puente.Pedir("cta.tv", Datos("accion", "otra")))["error"]);
            // Consola: las rutas de la lista blanca van con el token; las demás, ni se piden.
            var u = D(puente.Pedir("cta.admin", Datos("ruta", "usuarios")));
            Assert.Equal(200, u["_status"]);
            Assert.Contains("Bea", ((ArrayList)u["usuarios"]).Cast<object>().Select(x => D(x)["nombre"]));
            Assert.Equal(200, D(puente.Pedir("cta.admin", Datos("ruta", "config?servidor=tossa")))["_status"]);
            // Sustituto.Pedido reports each request the service receives. A route with ../ must
            // get 400 while the list stays empty, which proves it was refused before any request
            // went out.
            var pedidos = new List<string>();
            Action<string> oir = l => { lock (pedidos) pedidos.Add(l); };
            Sustituto.Pedido += oir;
            try { Assert.Equal(400, D(puente.Pedir("cta.admin", Datos("ruta", "../cuenta-api/disp/yo")))["_status"]); }
            finally { Sustituto.Pedido -= oir; }
            Assert.Empty(pedidos);
            // Los enlaces a la web salen por Util.Abrir sin fallar.
            Assert.Equal(true, puente.Pedir("cta.abrirWeb"));
            Assert.Equal(true, puente.Pedir("cta.abrirPerfil"));
            puente.Pedir("cta.desvincular");
            // After unlinking, the same allowed route must return 401.
            Assert.Equal(401, D(puente.Pedir("cta.admin", Datos("ruta", "usuarios")))["_status"]);
        }

        [Fact]
        public void UnTokenQueElServicioRechazaDesenlaza()
        {
            Enlazar("Carla");
            // The file's bytes are kept, then the account is unlinked and the old file written
            // back. That leaves a token the service no longer accepts.
            byte[] viejo = File.ReadAllBytes(Fichero);
            puente.Pedir("cta.desvincular");
            // Vuelve el cuenta.dat de un dispositivo ya desenlazado (una copia de seguridad).
            File.WriteAllBytes(Fichero, viejo);
            Assert.Equal("token no válido", D(puente.Pedir("cta.tv", Datos("accion", "yo")))["error"]);
            Vaciar("cta.revocado");
            // The sync must report unlinked and raise cta.revocado with vinculado false. It must
            // also delete cuenta.dat.
            Assert.Equal(false, D(puente.Pedir("cta.sincronizar"))["vinculado"]);
            Assert.Equal(false, D(puente.Esperar(m => Es(m, "cta.revocado"), 10)["datos"])["vinculado"]);
            Assert.False(File.Exists(Fichero));
        }

        [Fact]
        public void ControlesEnLaNube()
        {
            // LocalesTests.Controles_ gives the cfg folder, and LocalesTests.SinControles in
            // finally undoes that setup.
            string cfg = LocalesTests.Controles_(out string datos);
            string ctl = Path.Combine(cfg, "controls.ini");
            try
            {
                puente.Pedir("cta.desvincular");
                // Before linking, uploading must fail with a message that starts "Enlaza primero".
                Assert.StartsWith("Enlaza primero", (string)D(puente.Pedir("ctl.nubeSubir"))["error"]);
                Enlazar("Dani");
                // The uploaded setup: wheel on JOY 0, steering lock 900, throttle on axis 2 over
                // -1..1, gear up on button 4.
                File.WriteAllText(ctl, "[HEADER]\nINPUT_METHOD=WHEEL\n[CONTROLLERS]\nCON0=Logitech G29 Driving Force Racing Wheel USB\nPGUID0=C24F046D-0000-0000-0000-504944564944\n" +
                    "[STEER]\nJOY=0\nAXLE=0\nLOCK=900\n[THROTTLE]\nJOY=0\nAXLE=2\nMIN=-1\nMAX=1\n[GEARUP]\nJOY=0\nBUTTON=4\n");
                Assert.Equal(true, D(puente.Pedir("ctl.nubeSubir"))["ok"]);
                var id = D(puente.Pedir("ctl.nubeCompartir", Datos("nombre", "G29 de Dani")))["id"];
                // Otro volante en este PC: pedales en JOY 0 y el G29 en JOY 1.
                File.WriteAllText(ctl, "[HEADER]\nINPUT_METHOD=WHEEL\n[CONTROLLERS]\nCON0=Pedales Heusinkveld\nPGUID0=11112222-0000-0000-0000-504944564944\n" +
                    "CON1=Logitech G29 Driving Force Racing Wheel USB\nPGUID1=C24F046D-0000-0000-0000-504944564944\n[STEER]\nJOY=1\nAXLE=0\nLOCK=540\n" +
                    "[THROTTLE]\nJOY=0\nAXLE=1\nMIN=0\nMAX=1\n[HANDBRAKE]\nJOY=1\nBUTTON=4\n");
                var lista = D(puente.Pedir("ctl.nubePresets"));
                Assert.Equal(true, lista["enlazada"]);
                // Single fails if the shared preset is missing from the list or appears twice. The
                // preset must also be flagged as the caller's own.
                var mio = D(((ArrayList)lista["presets"]).Cast<object>().Single(x => Equals(D(x)["id"], id)));
                Assert.Equal(true, mio["mio"]);
                // One up-vote from this account gives a total of 1.
                Assert.Equal(1, D(puente.Pedir("ctl.nubeVotar", Datos("id", id, "voto", true)))["votos"]);
                // Aplicar: sus ajustes, con mis dispositivos y mis pedales.
                var r = D(puente.Pedir("ctl.nubeAplicar", Datos("id", id, "mantenerPedales", true)));
                Assert.Equal(true, r["aplicado"]);
                Func<string, string, string> ini = (s, k) => Util.LeerIni(ctl, s, k);
                Assert.Equal("900", ini("STEER", "LOCK"));
                Assert.Equal("1", ini("STEER", "JOY"));
                Assert.Equal("1", ini("THROTTLE", "AXLE"));
                Assert.Equal("0", ini("THROTTLE", "MIN"));
                Assert.Equal("1", ini("GEARUP", "JOY"));
                Assert.Equal("-1", ini("HANDBRAKE", "BUTTON"));
                Assert.Equal("Pedales Heusinkveld", ini("CONTROLLERS", "CON0"));
                // Bajar trae lo subido, y queda como perfil.
                Assert.Equal(true, D(puente.Pedir("ctl.nubeBajar"))["ok"]);
                Assert.Equal("2", ini("THROTTLE", "AXLE"));
                Assert.True(File.Exists(Path.Combine(cfg, "controllers", "savedsetups", "Nube Steam.ini")));
                Assert.Equal(true, D(puente.Pedir("ctl.nubeBorrarPreset", Datos("id", id)))["ok"]);
                // Sin cuenta, la biblioteca pública; un preset que no es un controls.ini no se aplica.
                Enlazar("Eva", "76561198000000003");
                File.WriteAllText(ctl, "[HEADER]\nINPUT_METHOD=KEYBOARD\n");
                var otro = D(puente.Pedir("ctl.nubeCompartir", Datos("nombre", "Teclado")))["id"];
                puente.Pedir("cta.desvincular");
                lista = D(puente.Pedir("ctl.nubePresets"));
                Assert.Equal(false, lista["enlazada"]);
                Assert.Equal("Teclado", D(((ArrayList)lista["presets"]).Cast<object>().Single())["volante_nombre"]);
                // A keyboard-only file is not a valid controls.ini to apply, and deleting requires
                // a linked account.
                Assert.Equal("Ese preset no es un controls.ini válido", D(puente.Pedir("ctl.nubeAplicar", Datos("id", otro)))["error"]);
                Assert.Equal("Enlaza primero tu cuenta de Steam (Ajustes → Cuenta de Steam)", D(puente.Pedir("ctl.nubeBorrarPreset", Datos("id", otro)))["error"]);
            }
            finally { LocalesTests.SinControles(); }
        }

        [Fact]
        public void PeticionesDeLosEnlacesMisania()
        {
            // descargar: con el launcher abierto la ventana avisa y la página pide los ids.
            Vaciar("cta.pedido");
            // The arguments are given as the link launch would receive them: one installed id and
            // one that does not exist.
            Cuenta.GuardarPeticion(new[] { "misania://descargar?ids=melderia_gt86,no_existe" });
            puente.Esperar(m => Es(m, "cta.pedido"), 10);
            var r = D(puente.Pedir("cta.pedido"));
            // Only the installed id is kept; the other one is counted as rejected.
            Assert.Equal(new object[] { "melderia_gt86" }, ((ArrayList)r["ids"]).ToArray());
            Assert.Equal(1, r["rechazados"]);
            // The request is consumed on reading, so a second read returns null.
            Assert.Null(puente.Pedir("cta.pedido"));
            // jugar: se recoge una vez.
            Cuenta.GuardarPeticion(new[] { "misania://jugar?servidor=barcelona&coche=melderia_gt86" });
            var j = D(puente.Pedir("peticionJugar"));
            Assert.Equal("barcelona", j["servidor"]);
            Assert.Equal("melderia_gt86", j["coche"]);
            Assert.Null(puente.Pedir("peticionJugar"));
        }

        [Fact]
        public void UnaPeticionDeMasDeCincoMinutosSeDescarta()
        {
            // Both files are stamped six minutes ago in round-trip ("o") format. Both reads must
            // return null.
            string viejo = DateTime.UtcNow.AddMinutes(-6).ToString("o");
            File.WriteAllText(Path.Combine(Util.Datos, "peticion_jugar.json"), "{\"accion\":\"jugar\",\"servidor\":\"barcelona\",\"t\":\"" + viejo + "\"}");
            Assert.Null(puente.Pedir("peticionJugar"));
            File.WriteAllText(Path.Combine(Util.Datos, "peticion.json"), "{\"ids\":[\"melderia_gt86\"],\"t\":\"" + viejo + "\"}");
            Assert.Null(puente.Pedir("cta.pedido"));
        }

        [Fact]
        public void LosJuegosSoloParaSuDueno()
        {
            puente.Pedir("cta.desvincular");
            // Unlinked, the reason is "cuenta". Once linked as the owner, and without the local
            // Steam override, it becomes "steam".
            Assert.Equal("cuenta", D(puente.Pedir("jue.estado"))["motivo"]);
            Enlazar("Dueño", DUENO);
            Assert.Equal("steam", D(puente.Pedir("jue.estado"))["motivo"]);
            // El Steam de este PC es el del dueño: lo confirma el servicio (disp/yo).
            Juegos.SteamLocalOverride = () => DUENO;
            try { Assert.Equal(true, D(puente.Pedir("jue.estado", Datos("caratulas", false)))["permitido"]); }
            finally { Juegos.SteamLocalOverride = null; puente.Pedir("cta.desvincular"); }
        }

        [Fact]
        public void ElDuenoVeLanzaYQuitaSusJuegos()
        {
            string dir = Sustituto.Temporal();
            // Games are kept in juegos.json inside a temporary folder. Both the linked and the
            // local Steam id report the owner.
            Juegos.DirOverride = dir; Juegos.VinculadoOverride = () => DUENO; Juegos.SteamLocalOverride = () => DUENO;
            try
            {
                Sustituto.CerrarJuego();
                var juegos = (ArrayList)D(puente.Pedir("jue.estado", Datos("caratulas", false)))["juegos"];
                // The starting list is tc2, ats, ets2 in that order, and it is written to
                // juegos.json.
                Assert.Equal(new object[] { "tc2", "ats", "ets2" }, juegos.Cast<object>().Select(x => D(x)["id"]).ToArray());
                string fichero = Path.Combine(dir, "juegos.json");
                Assert.True(File.Exists(fichero));
                // Con carátulas: la de ets2 es el header.jpg que sirve el sustituto (no tiene póster), las otras no hay.
                var caratulas = ((ArrayList)D(puente.Pedir("jue.estado"))["juegos"]).Cast<object>().Select(x => (string)D(x)["caratula"]).ToArray();
                string cabecera = Path.Combine(Sustituto.Contenido, "steam", "apps", "227300", "header.jpg");
                Assert.Equal(new[] { "", "", "data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(cabecera)) }, caratulas);
                // A listed game whose launcher is missing gets "no encuentro el lanzador". An id
                // outside the list gets its own error.
                Assert.StartsWith("no encuentro el lanzador", (string)D(puente.Pedir("jue.lanzar", Datos("id", "tc2")))["error"]);
                Assert.Equal("ese juego no está en tu lista", D(puente.Pedir("jue.lanzar", Datos("id", "gta")))["error"]);
                // Añadir el juego de prueba eligiéndolo en su diálogo.
                puente.Mandar("jue.anadir");
                Ui.Elegir(Path.Combine(Sustituto.Ac, "acs.exe"));
                Assert.Equal("acs", D(puente.Respuesta(puente.Ultima))["nombre"]);
                // The added game is fourth, after the three defaults. Its id is read from the
                // list.
                string ac = (string)D(((ArrayList)D(puente.Pedir("jue.estado", Datos("caratulas", false)))["juegos"])[3])["id"];
                Assert.Equal(true, D(puente.Pedir("jue.lanzar", Datos("id", ac)))["ok"]);
                // After launching, a second launch is refused while an acs process runs, and the
                // entry shows abierto.
                Assert.True(Sustituto.Esperar(() => Process.GetProcessesByName("acs").Length > 0));
                Assert.Equal("ya está abierto", D(puente.Pedir("jue.lanzar", Datos("id", ac)))["error"]);
                Assert.Equal(true, D(((ArrayList)D(puente.Pedir("jue.estado", Datos("caratulas", false)))["juegos"])[3])["abierto"]);
                // Removing ats succeeds once and then returns ok false. The id is also gone from
                // juegos.json.
                Assert.Equal(true, D(puente.Pedir("jue.quitar", Datos("id", "ats")))["ok"]);
                Assert.Equal(false, D(puente.Pedir("jue.quitar", Datos("id", "ats")))["ok"]);
                Assert.DoesNotContain("\"ats\"", File.ReadAllText(fichero));
                // Con juegos.json roto (falta una coma), añadir no lo pisa con una lista vacía.
                string roto = File.ReadAllText(fichero).Replace("},", "}");
                File.WriteAllText(fichero, roto);
                puente.Mandar("jue.anadir");
                Ui.Elegir(Path.Combine(Sustituto.Ac, "acs.exe"));
                Assert.StartsWith("juegos.json ilegible", (string)D(puente.Respuesta(puente.Ultima))["error"]);
                Assert.Equal(roto, File.ReadAllText(fichero));
            }
            finally { Sustituto.CerrarJuego(); Juegos.DirOverride = null; Juegos.VinculadoOverride = null; Juegos.SteamLocalOverride = null; }
        }
    }
}
