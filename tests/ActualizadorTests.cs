/*
 * Runs a launcher self-update end to end against the stub server, on a throwaway copy of the
 * launcher's folder. It publishes version 1.7.5 in the stub's content, starts the copied launcher
 * under mono in bridge mode and sends numbered requests through ArranqueTests.Preguntar. The first
 * install attempt must fail on a SHA-256 mismatch and write nothing. After a fresh search, the
 * second attempt must succeed, close the old launcher and leave the new file in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MeldeRia.Pruebas
{
    // La actualización del launcher, en una copia de su carpeta, como la hace el programa de verdad.
    [Collection("puente")]
    public class ActualizadorTests
    {
        [Fact]
        public void BuscaBajaCompruebaYPoneElLauncherNuevo()
        {
            Sustituto.Iniciar();
            string dir = Path.Combine(Path.GetTempPath(), "melderia-launcher-" + Guid.NewGuid().ToString("N"));
            // HOME points to a fresh sibling folder, so the launcher's per-user files start empty
            // for each run.
            string casa = dir + "-casa";
            foreach (string f in new[] { "MeldeRia.exe", "MeldeRia.exe.config" }) { Directory.CreateDirectory(dir); File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(dir, f)); }
            Sustituto.Copiar(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"), Path.Combine(dir, "web"));
            string nuevo = Path.Combine(Sustituto.Contenido, "launcher");
            Directory.CreateDirectory(Path.Combine(nuevo, "archivos"));
            File.WriteAllText(Path.Combine(nuevo, "version.txt"), "1.7.5");
            File.WriteAllText(Path.Combine(nuevo, "archivos", "LEEME.txt"), "1.7.5");
            // The published build's executable is a copy of the current one, so the launcher it
            // starts after updating can actually run.
            File.Copy(Path.Combine(dir, "MeldeRia.exe"), Path.Combine(nuevo, "archivos", "MeldeRia.exe"));
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "MeldeRia.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MISANIA_PUENTE"] = "1";
            psi.EnvironmentVariables["HOME"] = casa;
            var p = Process.Start(psi);
            try
            {
                Assert.Equal("1.7.5", Puente.D(ArranqueTests.Preguntar(p, 1, "buscarActualizacion"))["version"]);
                // Lo que se baja ya no es lo que se anunció: no se pone.
                File.WriteAllText(Path.Combine(nuevo, "archivos", "LEEME.txt"), "1.7.5 corregida");
                // LEEME.txt changed after the search, so the hash from request 1 is stale.
                Assert.Equal("la descarga no coincide con su SHA-256", Puente.D(ArranqueTests.Preguntar(p, 2, "actualizar"))["error"]);
                Assert.False(File.Exists(Path.Combine(dir, "LEEME.txt")));
                // Searching again picks up the hash of the changed file, which lets request 4
                // pass.
                ArranqueTests.Preguntar(p, 3, "buscarActualizacion");
                Assert.Equal(true, Puente.D(ArranqueTests.Preguntar(p, 4, "actualizar"))["ok"]);
                Assert.True(p.WaitForExit(30000), "el launcher viejo no se cerró");
                Assert.Equal("1.7.5 corregida", File.ReadAllText(Path.Combine(dir, "LEEME.txt")));
            }
            finally
            {
                Directory.Delete(nuevo, true);
                // Kill throws if the old launcher has already exited; that case is ignored.
                try { p.Kill(); } catch { }
                // El launcher nuevo que arrancó el viejo.
                foreach (string proc in Directory.GetDirectories("/proc").Where(x => File.Exists(x + "/cmdline")))
                    try { if (File.ReadAllText(proc + "/cmdline").Contains(dir)) Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill(); } catch { }
            }
        }
    }
}
