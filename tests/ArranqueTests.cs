/*
 * Runs the launcher two ways: as a separate process under mono, and through its window classes
 * inside the test process. The tests check which window opens, that the window's bounds persist,
 * that a check mode refuses to play, and that a second launch with a misania link leaves its
 * request file and exits. Lanzar starts the child with stdin and stdout piped and the bridge
 * variable chosen. Preguntar writes one JSON request line and scans stdout for the reply that
 * carries the same id. Abrir unsets that variable in this process before building the window here.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace MeldeRia.Pruebas
{
    /// <summary>
    /// Every class in the "puente" collection runs one after another under xUnit, not in parallel.
    /// This matters because they share files under Util.Datos, child processes and environment
    /// variables.
    /// </summary>
    [Collection("puente")]
    public class ArranqueTests
    {
        /// <summary>
        /// The executable is expected beside the test assembly, in the app domain's base directory.
        /// </summary>
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeldeRia.exe");
        /// <summary>
        /// This is the log file the last test searches. It counts the lines already present so that
        /// only lines written during that test are read.
        /// </summary>
        static readonly string Log = Path.Combine(Util.Datos, "launcher.log");

        // El programa de verdad, como lo arranca una persona (mono MeldeRia.exe ...).
        internal static Process Lanzar(string args, bool puente)
        {
            // The exe path is wrapped in quotes so a path with spaces stays one argument. args is
            // appended as is, so callers must quote it themselves. Both stdin and stdout are
            // redirected because Preguntar talks to the child through them.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // The child inherits the test's environment, with only MISANIA_PUENTE forced to "1" or
            // "0".
            psi.EnvironmentVariables["MISANIA_PUENTE"] = puente ? "1" : "0";
            return Process.Start(psi);
        }

        // Manda una acción a un launcher arrancado con el puente y espera su respuesta.
        internal static object Preguntar(Process p, int id, string accion)
        {
            // For id 7 and "jugar" the line is {"id":7,"accion":"jugar","datos":{}}. accion is
            // pasted in without escaping, so it must not contain quotes. Flush pushes the line to
            // the child now instead of leaving it buffered.
            p.StandardInput.WriteLine("{\"id\":" + id + ",\"accion\":\"" + accion + "\",\"datos\":{}}");
            p.StandardInput.Flush();
            // Reading happens on a task so that the Wait below can time out. Every line before the
            // matching reply, such as log output or other replies, is read and discarded.
            var leer = Task.Run(() =>
            {
                string l;
                while ((l = p.StandardOutput.ReadLine()) != null)
                    if (l.StartsWith("{\"id\":" + id + ",\"datos\"")) return l;
                return null;
            });
            // The wait is 90 seconds. If it times out the assert fails, but the reader task keeps
            // blocking on the child's stdout until the caller kills the process.
            Assert.True(leer.Wait(90000), "sin respuesta");
            // Only the reply's "datos" member is returned to the caller.
            return Puente.D(Puente.Json.DeserializeObject(leer.Result))["datos"];
        }

        // Abre la ventana como el programa y espera a la sencilla (Principal), que sale sin WebView2.
        static RushForm Abrir(out Principal sencilla)
        {
            // The variable is cleared in the test process, so the RushForm built here does not see
            // a value left over from an earlier test.
            Environment.SetEnvironmentVariable("MISANIA_PUENTE", null);
            RushForm f = null;
            Ui.En(() => { f = new RushForm(false); f.Show(); });
            // The caller gets back the first open Principal, through the out parameter, together
            // with the RushForm that was created.
            sencilla = Ui.Esperar(() => Application.OpenForms.OfType<Principal>().FirstOrDefault());
            return f;
        }

        [Fact]
        public void SinRuntimeDeWebView2AbreLaVentanaSencilla()
        {
            Principal p;
            var f = Abrir(out p);
            Assert.NotNull(p);
            // The simple window must be the visible one while the RushForm stays hidden.
            Assert.True(Ui.En(() => p.Visible && !f.Visible));
            Ui.Cerrar(p);
            // Closing only the simple window must also leave the hidden RushForm disposed.
            Assert.True(Ui.En(() => f.IsDisposed));
        }

        [Fact]
        public void LaVentanaVuelveDondeSeCerro()
        {
            Principal p;
            var f = Abrir(out p);
            // The bounds are set just before Close so the position saved on close is (30,20) with
            // size 1000×640. The next RushForm must read that back.
            Ui.En(() => { f.Bounds = new Rectangle(30, 20, 1000, 640); f.Close(); });
            Ui.Cerrar(p);
            Ui.En(() =>
            {
                var g = new RushForm(false);
                Assert.Equal(new Rectangle(30, 20, 1000, 640), g.Bounds);
                Assert.Equal(FormWindowState.Normal, g.WindowState);
                g.Dispose();
                // Guardada fuera de toda pantalla, la ventana queda centrada.
                new Motor().GuardarConfig(new System.Collections.Generic.Dictionary<string, object> { { "ventana", "90000,90000,1000,640,1" } });
                var h = new RushForm(false);
                Assert.Equal(FormStartPosition.CenterScreen, h.StartPosition);
                Assert.Equal(FormWindowState.Normal, h.WindowState);
                h.Dispose();
            });
        }

        [Fact]
        public void EnModoComprobarNoSeJuega()
        {
            // The child is started in --comprobar mode with the bridge on, so a "jugar" request
            // gets a refusal instead of starting the game.
            var p = Lanzar("--comprobar", true);
            try
            {
                var r = Puente.D(Preguntar(p, 7, "jugar"));
                Assert.Equal(false, r["ok"]);
                Assert.Equal("modo comprobación", r["error"]);
            }
            finally { p.Kill(); }
        }

        [Fact]
        public void UnEnlaceMisaniaConElLauncherAbiertoDejaSuPeticionYSale()
        {
            // The number of log lines counted before this test. Only lines after that index are
            // searched for the WebView2 message.
            int antes = File.Exists(Log) ? File.ReadAllLines(Log).Length : 0;
            string peticion = Path.Combine(Util.Datos, "peticion.json");
            // Deleting any earlier request file makes sure the file read below was written by the
            // second launch.
            File.Delete(peticion);
            var abierto = Lanzar("", false);
            try
            {
                // El primero llega a su ventana (y la sencilla, sin WebView2) con el cerrojo puesto.
                for (int i = 0; i < 120 && !(File.Exists(Log) && File.ReadAllLines(Log).Skip(antes).Any(l => l.Contains("WebView2 no arranco"))); i++) Thread.Sleep(500);
                // The second launch carries only the link and has the bridge off. It must exit
                // within 60 s while the first instance stays up.
                var segundo = Lanzar("misania://descargar?ids=coche_a,pista_b", false);
                Assert.True(segundo.WaitForExit(60000), "el segundo launcher no terminó");
                Assert.False(abierto.HasExited);
                var p = Puente.D(Puente.Json.DeserializeObject(File.ReadAllText(peticion)));
                // The ids come out of the link's comma list in their original order, as an object
                // array.
                Assert.Equal(new object[] { "coche_a", "pista_b" }, (object[])p["ids"]);
            }
            finally { abierto.Kill(); }
        }
    }
}
