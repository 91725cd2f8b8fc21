/*
 * Answers the ren.estado action with a read-out of the PC and the game: the graphics card, RAM in
 * megabytes and the recommendation Util.RecomendadoPc derives from both, Asistente.BuildCSP for
 * the given path, the FSR keys of extension\graphics_adjustments.ini, whether
 * video.ini.bak-melderia exists, and whether the game is open; every other action gets an "accion
 * desconocida" error.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MeldeRia
{
    // La pestaña de rendimiento (acciones ren.): qué se ve del PC y del juego, sin escribir nada.
    // Aplicar sigue en perfil, restaurar y fsr.
    internal static class Rendimiento
    {
        public static Dictionary<string, object> Accion(string accion, Dictionary<string, object> datos, string ac)
        {
            if (accion != "ren.estado") return new Dictionary<string, object> { { "ok", false }, { "error", "accion desconocida" } };
            string gpu = Util.Gpu();
            long ram = Util.RamMb();
            // Principal.CfgDir is used when it is not null; otherwise the folder is
            // Documents\Assetto Corsa\cfg.
            string cfg = Principal.CfgDir ?? Util.Documentos("Assetto Corsa\\cfg");
            string fsr = Path.Combine(cfg, "extension\\graphics_adjustments.ini");
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "gpu", gpu }, { "ram", ram }, { "recomendado", Util.RecomendadoPc(gpu, ram) },
                { "csp", Asistente.BuildCSP(ac) },
                { "fsr", new Dictionary<string, object> { { "activo", Util.LeerIni(fsr, "FSR", "ACTIVE") == "1" }, { "calidad", Util.LeerIni(fsr, "FSR", "QUALITY2") ?? "0.77" } } },
                { "copia", File.Exists(Path.Combine(cfg, "video.ini.bak-melderia")) },
                { "juegoAbierto", Controles.JuegoAbierto() },
            };
        }
    }
}
