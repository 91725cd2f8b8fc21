/*
 * Drives the install assistant's asi.* actions through the shared Puente. It covers the state and
 * log calls, a one-time Content Manager install, a CSP update that resumes a partial download and
 * backs up old files, CSP refusals, and reading a server rejection from the game's log. Each test
 * points Asistente.DatosOverride or DocsOverride at a fresh temporary folder and sets it back to
 * null in finally. Those overrides are static, so a leftover value would leak into later tests of
 * the collection. The CSP tests call Sustituto.Iniciar first and then write the manifest that sets
 * the installed build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Xunit;
using static MeldeRia.Pruebas.Puente;

namespace MeldeRia.Pruebas
{
    // El asistente de instalación: Content Manager y Custom Shaders Patch, con el sustituto.
    [Collection("puente")]
    public class AsistenteTests
    {
        /// <summary>
        /// The Puente passed to the constructor is the one shared by the whole "puente" collection.
        /// </summary>
        readonly Puente puente;
        public AsistenteTests(Puente p) { puente = p; }

        /// <summary>
        /// Each call asks Sustituto.Temporal for a folder and adds "datos" to it. CreateDirectory
        /// does nothing if the folder already exists.
        /// </summary>
        static string Datos() { string d = Path.Combine(Sustituto.Temporal(), "datos"); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// The CSP manifest in the game folder. The tests set the installed build by writing a
        /// SHADERS_PATCH_BUILD line into it.
        /// </summary>
        static string Manifiesto { get { return Path.Combine(Sustituto.Ac, "extension", "config", "data_manifest.ini"); } }

        [Fact]
        public void EstadoYRegistro()
        {
            Asistente.DatosOverride = Datos();
            try
            {
                var r = D(puente.Pedir("asi.estado"));
                // With an empty temporary data folder, the state must report it as writable and
                // report no game.
                Assert.Equal(true, r["escribible"]);
                Assert.Equal(false, r["juego"]);
                // asi.log with t = "hola" must return true and add a "web: hola" line to
                // instalacion.log in the overridden folder.
                Assert.Equal(true, puente.Pedir("asi.log", Puente.Datos("t", "hola")));
                Assert.Contains("web: hola", File.ReadAllText(Path.Combine(Asistente.DatosOverride, "instalacion.log")));
                // An unknown action name comes back in the error text, here "asi.nada".
                Assert.Equal("accion desconocida asi.nada", D(puente.Pedir("asi.nada"))["error"]);
            }
            finally { Asistente.DatosOverride = null; }
        }

        [Fact]
        public void ContentManagerSeBajaUnaVezYSeRegistra()
        {
            // With SinRegistro set, the log must hold the "(prueba) se registraria" line checked
            // below. Both overrides are reset in finally.
            Asistente.DatosOverride = Datos(); Asistente.SinRegistro = true;
            try
            {
                var r = D(puente.Pedir("asi.cm"));
                Assert.Equal(true, r["ok"]);
                // The returned path must be the exe inside Asistente.CmDir, and the file must
                // exist on disk.
                Assert.Equal(Path.Combine(Asistente.CmDir, "Content Manager.exe"), r["ruta"]);
                Assert.True(File.Exists((string)r["ruta"]));
                Assert.Contains("(prueba) se registraria acmanager://", File.ReadAllText(Path.Combine(Asistente.DatosOverride, "instalacion.log")));
                // A second call must answer "already installed", which shows the first call's
                // result is detected on the next run.
                Assert.Equal("Content Manager ya estaba instalado", D(puente.Pedir("asi.cm"))["msg"]);
            }
            finally { Asistente.DatosOverride = null; Asistente.SinRegistro = false; }
        }

        [Fact]
        public void CspSeActualizaReanudandoYGuardaElViejo()
        {
            Sustituto.Iniciar();
            Asistente.DatosOverride = Datos();
            Directory.CreateDirectory(Path.GetDirectoryName(Manifiesto));
            // Build 3000 is installed before the update.
            File.WriteAllText(Manifiesto, "[VERSION]\nSHADERS_PATCH_BUILD=3000\n");
            // A dwrite.dll with known text. After the update exactly one dwrite.dll.bak-rush-*
            // copy of it must exist.
            File.WriteAllText(Path.Combine(Sustituto.Ac, "dwrite.dll"), "viejo");
            try
            {
                // Una descarga anterior que se cortó a medias.
                byte[] zip;
                // The real release zip is downloaded, which needs network access, only to take its
                // first 100 bytes.
                using (var c = new HttpClient()) zip = c.GetByteArrayAsync("https://acstuff.club/patch/?get=0.2.11").Result;
                string part = Path.Combine(Asistente.DatosOverride, "descargas", "csp-0.2.11.zip.part");
                Directory.CreateDirectory(Path.GetDirectoryName(part));
                // The 100-byte .part file stands for a cut-off download under the expected name.
                // The log must then show "reanudando en 100", meaning the download carries on from
                // offset 100 instead of starting over.
                File.WriteAllBytes(part, zip.Take(100).ToArray());
                var r = D(puente.Pedir("asi.csp"));
                Assert.Equal(true, r["ok"]);
                // After the update the result must report build 3600 and version 0.2.11.
                Assert.Equal(3600, r["build"]);
                Assert.Equal("0.2.11", r["version"]);
                Assert.Contains("reanudando en 100", File.ReadAllText(Path.Combine(Asistente.DatosOverride, "instalacion.log")));
                // The folder returned as "copia" must keep the old manifest, still at build 3000.
                Assert.Contains("SHADERS_PATCH_BUILD=3000", File.ReadAllText(Path.Combine((string)r["copia"], "config", "data_manifest.ini")));
                Assert.Single(Directory.GetFiles(Sustituto.Ac, "dwrite.dll.bak-rush-*"));
                // Asked again, the assistant must find CSP already current.
                Assert.Equal("Custom Shaders Patch ya está al día", D(puente.Pedir("asi.csp"))["msg"]);
            }
            finally { Asistente.DatosOverride = null; }
        }

        [Fact]
        public void CspRechazaUnZipQueNoEsONConElJuegoAbierto()
        {
            Sustituto.Iniciar();
            Asistente.DatosOverride = Datos();
            File.WriteAllText(Manifiesto, "[VERSION]\nSHADERS_PATCH_BUILD=3000\n");
            string versiones = Path.Combine(Sustituto.Contenido, "csp", "versiones.json");
            // The current versiones.json is kept so that finally can restore it for other tests.
            string antes = File.ReadAllText(versiones);
            try
            {
                // JuegoPrueba returning true makes the game count as running, so CSP must refuse.
                // It is reset to null before the next step.
                Controles.JuegoPrueba = () => true;
                Assert.Equal("Cierra Assetto Corsa: con el juego abierto no se toca nada", D(puente.Pedir("asi.csp"))["error"]);
                Controles.JuegoPrueba = null;
                // A version list with one 0.2.12 entry at build 3700, flagged sinDll. The download
                // must be rejected as "not the expected zip".
                File.WriteAllText(versiones, "{ \"versiones\": [ { \"version\": \"0.2.12\", \"build\": 3700, \"recomendada\": true, \"sinDll\": true } ] }");
                Assert.Equal("El zip de CSP no es el esperado: reintenta", D(puente.Pedir("asi.csp"))["error"]);
                // The manifest still reads 3000, which shows the rejected update changed nothing.
                Assert.Contains("SHADERS_PATCH_BUILD=3000", File.ReadAllText(Manifiesto));
            }
            finally { File.WriteAllText(versiones, antes); Controles.JuegoPrueba = null; Asistente.DatosOverride = null; }
        }

        [Fact]
        public void ElRechazoDelServidorSeLeeDelLogDelJuego()
        {
            string docs = Sustituto.Temporal();
            string log = Path.Combine(docs, "Assetto Corsa", "logs", "log.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            Asistente.DocsOverride = docs;
            try
            {
                // The helper writes the whole log text, then asks asi.rechazo with "desde", a time
                // in Unix milliseconds.
                Func<string, long, Dictionary<string, object>> rechazo = (texto, desde) => { File.WriteAllText(log, texto); return D(puente.Pedir("asi.rechazo", Puente.Datos("desde", desde))); };
                // With codes 62 and then 69 received before "Handshake FAILED", the reported code
                // must be 69 and the reason "sin_plaza".
                var r = rechazo("RECV: 62\nRECV: 69\nHandshake FAILED\n", 0);
                Assert.Equal("sin_plaza", r["motivo"]);
                Assert.Equal(69, r["codigo"]);
                // With only code 60 before the failure, the reason must be the generic
                // "rechazado".
                Assert.Equal("rechazado", rechazo("RECV: 60\nHandshake FAILED\n", 0)["motivo"]);
                // "HANDSHAKE OK" must report the client as connected.
                Assert.Equal(true, rechazo("RECV: 62\nHANDSHAKE OK\n", 0)["conectado"]);
                // Un log de antes de la partida no cuenta.
                Assert.Equal(false, rechazo("RECV: 69\nHandshake FAILED\n", DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds())["rechazo"]);
            }
            finally { Asistente.DocsOverride = null; }
        }
    }
}
