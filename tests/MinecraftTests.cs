/*
 * Exercises the mc.* bridge actions end to end and checks both the reply dictionaries and the
 * files left on disk. Each test first calls Limpiar to delete the two game folders under
 * HOME/.config, then sends requests through the Puente shared by the "puente" collection, so these
 * tests run one at a time against one window. The install test runs a fresh install, a repeat
 * install and an install over a broken profiles file in that order. Its later asserts depend on
 * the files left by the earlier steps.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;
using static MeldeRia.Pruebas.Puente;

namespace MeldeRia.Pruebas
{
    // Minecraft con los mods del servidor de la comunidad y Fabric, con el sustituto.
    [Collection("puente")]
    public class MinecraftTests
    {
        readonly Puente puente;
        public MinecraftTests(Puente p) { puente = p; }

        /// <summary>
        /// HOME must be set: Path.Combine throws ArgumentNullException on a null part, and this
        /// initializer runs before any test.
        /// </summary>
        static readonly string Config = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config");
        static readonly string Mc = Path.Combine(Config, ".minecraft");
        static readonly string Juego = Path.Combine(Config, ".minecraft-dravovan");
        /// <summary>
        /// Serves as the folder name and file stem under versions, and as the lastVersionId
        /// expected in the new profile.
        /// </summary>
        const string ID = "fabric-loader-0.16.9-1.21.1";

        static void Limpiar()
        {
            // Sustituto.Iniciar runs first, then both trees are deleted recursively, so no
            // manifest, mod or profiles file survives from an earlier test.
            Sustituto.Iniciar();
            foreach (string d in new[] { Mc, Juego }) if (Directory.Exists(d)) Directory.Delete(d, true);
        }

        [Fact]
        public void InstalarPreparaFabricElPerfilYLosMods()
        {
            Limpiar();
            Directory.CreateDirectory(Mc);
            // A profile the user already had, which install must keep while adding its own.
            File.WriteAllText(Path.Combine(Mc, "launcher_profiles.json"), "{\"profiles\":{\"mio\":{\"name\":\"Mi perfil\"}},\"version\":3}");
            Directory.CreateDirectory(Path.Combine(Juego, "mods"));
            File.WriteAllText(Path.Combine(Juego, "mods", "retirado.jar"), "viejo");
            // The manifest lists a jar the served list lacks, so install must delete it and
            // rewrite the manifest with only the served mod.
            File.WriteAllText(Path.Combine(Juego, "dravovan_mods.txt"), "mods/retirado.jar\n");
            Assert.Equal(false, D(puente.Pedir("mc.local"))["instalado"]);
            var r = D(puente.Pedir("mc.instalar"));
            Assert.Equal(true, r["ok"]);
            string version = File.ReadAllText(Path.Combine(Mc, "versions", ID, ID + ".json"));
            Assert.Contains("\"--quickPlayMultiplayer\",\"203.0.113.10:25565\"", version);
            Assert.True(File.Exists(Path.Combine(Mc, "versions", ID, ID + ".jar")));
            // The profiles file is parsed again from disk rather than trusted from the reply; D
            // casts each nested object to a dictionary.
            var perfiles = D(D(Json.DeserializeObject(File.ReadAllText(Path.Combine(Mc, "launcher_profiles.json"))))["profiles"]);
            Assert.Equal("Mi perfil", D(perfiles["mio"])["name"]);
            Assert.Equal(ID, D(perfiles["misania"])["lastVersionId"]);
            Assert.StartsWith("data:image/png;base64,", (string)D(perfiles["misania"])["icon"]);
            // The backup is taken before the profile is added, so it must not contain the new
            // profile name.
            Assert.DoesNotContain("misania", File.ReadAllText(Path.Combine(Mc, "launcher_profiles.json.antes-misania")));
            Assert.Equal("Mod de prueba del sustituto.\n", File.ReadAllText(Path.Combine(Juego, "mods", "rendimiento.jar")));
            Assert.False(File.Exists(Path.Combine(Juego, "mods", "retirado.jar")));
            Assert.Equal(new[] { "mods/rendimiento.jar" }, File.ReadAllLines(Path.Combine(Juego, "dravovan_mods.txt")));
            Assert.True(File.Exists(Path.Combine(Juego, "servers.dat")));
            Assert.Contains("lang:es_es", File.ReadAllText(Path.Combine(Juego, "options.txt")));
            var local = D(puente.Pedir("mc.local"));
            Assert.Equal(true, local["instalado"]);
            Assert.Equal("1.21.1", local["version"]);
            // Otra vez: el perfil de Fabric no se vuelve a escribir ni la copia se pisa.
            Assert.Equal("Todo al día (1 ficheros)", ((ArrayList)D(puente.Pedir("mc.instalar"))["hecho"])[0]);
            Assert.Equal("Listo", D(puente.Pedir("mc.progreso"))["texto"]);
            // Un launcher_profiles.json que no se puede leer no se pisa (la copia de antes ya está hecha).
            string lp = Path.Combine(Mc, "launcher_profiles.json");
            // Truncated JSON, so parsing fails after the backup from the first install already
            // exists.
            File.WriteAllText(lp, "{\"profiles\":{\"mio\":");
            var mal = D(puente.Pedir("mc.instalar"));
            Assert.Equal(false, mal["ok"]);
            Assert.StartsWith("launcher_profiles.json ilegible", (string)mal["error"]);
            // The unreadable file is left byte for byte as written.
            Assert.Equal("{\"profiles\":{\"mio\":", File.ReadAllText(lp));
        }

        [Fact]
        public void UnModQueNoCuadraConSuSha1NoSeEscribe()
        {
            Limpiar();
            string mod = Path.Combine(Sustituto.Contenido, "minecraft", "mods", "mods", "rendimiento.jar");
            string antes = File.ReadAllText(mod);
            // El mod cambia en el servidor justo después de dar la lista.
            Action<string> cambiar = linea => { if (linea.Contains("/minecraft/mods.json")) File.WriteAllText(mod, "Otro contenido"); };
            Sustituto.Pedido += cambiar;
            // The finally detaches the handler and restores the served jar, so later tests
            // download the original content.
            try
            {
                var r = D(puente.Pedir("mc.instalar"));
                Assert.Equal(false, r["ok"]);
                Assert.Contains("rendimiento (sha1 distinto)", (string)r["error"]);
                // A mod whose hash does not match never reaches the mods folder.
                Assert.False(File.Exists(Path.Combine(Juego, "mods", "rendimiento.jar")));
            }
            finally { Sustituto.Pedido -= cambiar; File.WriteAllText(mod, antes); }
        }

        [Fact]
        public void JugarSinLauncherMandaALaTienda()
        {
            Limpiar();
            // After Limpiar nothing is installed, and the reply must set tienda alongside ok
            // false.
            var r = D(puente.Pedir("mc.jugar"));
            Assert.Equal(false, r["ok"]);
            Assert.Equal(true, r["tienda"]);
            // servers.dat is written even though play is refused.
            Assert.True(File.Exists(Path.Combine(Juego, "servers.dat")));
            Assert.Equal(true, D(puente.Pedir("mc.carpeta"))["ok"]);
            // Only the type of ok is checked here, not its value.
            Assert.True(D(puente.Pedir("mc.copiar"))["ok"] is bool);
        }
    }
}
