using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldeRia
{
    // La pestaña de los juegos de camiones (acciones trk.): la puerta a Vehiculos.
    // datos["juego"] es ets2 o ats; sus datos (appid, carpeta de Documentos, proceso, carpeta de
    // Steam) son los de MisaniaOnline.
    internal static class Camiones
    {
        public static Task<object> Accion(string accion, Dictionary<string, object> datos)
        {
            string j = datos.ContainsKey("juego") ? Convert.ToString(datos["juego"]) : "";
            if (!MisaniaOnline.JUEGOS.ContainsKey(j)) return Task.FromResult<object>(Error("juego desconocido"));
            string[] g = MisaniaOnline.JUEGOS[j];
            string appid = g[0], docs = g[1], proceso = g[2];
            // Leer y escribir partidas o bajar el coche no se hace en el hilo de la ventana.
            return Task.Run<object>(() =>
            {
                switch (accion)
                {
                    case "trk.local":
                        var r = (Dictionary<string, object>)Vehiculos.Info(j, appid, docs, MisaniaOnline.CarpetaJuego(j), MisaniaOnline.Abierto(j));
                        r["nombrePerfilPropio"] = Vehiculos.NombrePerfilPropio(docs);
                        r["perfilesConMod"] = Vehiculos.PerfilesConMod(appid, docs);
                        return r;
                    case "trk.elegir": return Vehiculos.Elegir(j, appid, docs, Convert.ToString(datos["clave"]), proceso);
                    case "trk.cocheInstalar": return Vehiculos.CocheInstalar(docs, docs, proceso);
                    case "trk.cocheElegir": return Vehiculos.CocheElegir(docs, docs, Convert.ToString(datos["id"]), proceso);
                    case "trk.cochePerfil": return Vehiculos.CochePerfil(appid, docs, docs, proceso);
                    case "trk.reparar": return Vehiculos.RepararPerfil(docs, proceso);
                    case "trk.perfilDefecto": return Vehiculos.PerfilPorDefecto(appid, docs, Convert.ToBoolean(datos["coche"]), proceso);
                }
                return Error("accion desconocida");
            });
        }

        static Dictionary<string, object> Error(string e) { return new Dictionary<string, object> { { "ok", false }, { "error", e } }; }
    }
}
