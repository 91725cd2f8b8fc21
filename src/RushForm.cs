/*
 * Hosts a local web page in a WebView2 control and connects it to the rest of the program through
 * string messages. The page posts JSON with an id and an action. Mensaje sends each action to the
 * engine or to a helper module, chosen by name or prefix, and Enviar posts the reply back with the
 * same id. Startup begins from Load: it builds the WebView2 environment, wires the navigation,
 * resource and message handlers, and prepares the engine. It then starts the helper services
 * unless in check mode, navigates, and starts the timers. If WebView2 cannot start, a fallback
 * window replaces this one. Window bounds are saved to the engine config on closing and restored
 * in the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MeldeRia
{
    // La ventana principal: la web dentro de un WebView2 y, por mensajes, las acciones del programa.
    internal partial class RushForm : Form
    {
        /// <summary>
        /// Matches the form's BackColor set below, so the control and the window share one colour
        /// until the page draws.
        /// </summary>
        readonly WebView2 wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(7, 8, 13) };
        readonly Motor motor = new Motor();
        /// <summary>
        /// Check mode: blocks installs, launches and most state-changing actions, keeps the helper
        /// services and the 2-second timer stopped, and limits updates to the test channel.
        /// </summary>
        readonly bool comprobar;
        /// <summary>
        /// Created in IniciarWebView on every start, but only started outside check mode.
        /// </summary>
        Timer vigilante;

        public RushForm(bool soloComprobar)
        {
            comprobar = soloComprobar;
            Text = "MISANIA RUSH";
            Size = new Size(1360, 820);
            MinimumSize = new Size(960, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(7, 8, 13);
            // If the icon cannot be read from the executable, the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Controls.Add(wv);
            // Runs after StartPosition is set to CenterScreen, so a valid saved position can
            // switch it to Manual and override the centring.
            RestaurarVentana();
            FormClosing += (s, e) => GuardarVentana();
            // Iniciar catches WebView2 startup failures itself, so this handler only awaits it.
            Load += async (s, e) => await Iniciar();
        }

        // Dónde estaba la ventana la última vez y en qué tamaño.
        void GuardarVentana()
        {
            try
            {
                // Leaves full screen first so the saved bounds and border belong to the normal
                // window, not the borderless maximized one.
                if (completa) PantallaCompleta(false);
                // When maximized or minimized, RestoreBounds holds the normal size. For example, a
                // window maximized from 100,50 at 1360x820 is saved as "100,50,1360,820,1".
                var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                motor.GuardarConfig(new Dictionary<string, object> { { "ventana", string.Join(",", r.X, r.Y, r.Width, r.Height, WindowState == FormWindowState.Maximized ? 1 : 0) } });
            }
            catch { }
        }

        // La otra mitad: vuelve a donde estaba si eso cae en alguna pantalla; si no, queda centrada.
        void RestaurarVentana()
        {
            try
            {
                if (!motor.Config.ContainsKey("ventana")) return;
                // Expects five comma-separated integers. A missing field or a non-number throws,
                // and the catch leaves the window centred.
                int[] v = Convert.ToString(motor.Config["ventana"]).Split(',').Select(int.Parse).ToArray();
                var r = new Rectangle(v[0], v[1], v[2], v[3]);
                // If the saved rectangle touches no screen's working area, for example after a
                // monitor is removed, the saved value is ignored.
                if (!Screen.AllScreens.Any(p => p.WorkingArea.IntersectsWith(r))) return;
                // Without Manual, CenterScreen would move the window again when it is shown and
                // discard these Bounds.
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
                if (v[4] == 1) WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        // Pantalla completa sin bordes; al salir se vuelve al borde y al estado de antes.
        public bool PantallaCompleta(bool on)
        {
            // Asking for the state already in effect changes nothing and returns the current
            // state, so the saved border and window state are never overwritten while in full
            // screen.
            if (on == completa) return completa;
            // Setting Normal before Maximized makes an already maximized window maximize again
            // under the new borderless style.
            if (on) { antesCompleta = WindowState; bordeAntes = FormBorderStyle; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized; }
            else { FormBorderStyle = bordeAntes; WindowState = antesCompleta; }
            completa = on;
            return completa;
        }
        bool completa;
        /// <summary>
        /// Hold the state and border from before entering full screen; they are read only when
        /// leaving it.
        /// </summary>
        FormWindowState antesCompleta; FormBorderStyle bordeAntes;

        async Task Iniciar()
        {
            try { await IniciarWebView(); }
            catch (Exception ex)
            {
                Arranque.Log("WebView2 no arranco: " + ex);
                // The fallback window gets the same check-mode flag. This form stays hidden but
                // open, so it is closed when the fallback closes.
                var principal = new Principal(comprobar);
                principal.FormClosed += (s, e) => Close();
                principal.Show();
                Hide();
            }
        }

        async Task IniciarWebView()
        {
            // A null browser folder uses the installed WebView2 runtime; the user data (profile,
            // cache) is kept under the program's data folder in "webview".
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Util.Datos, "webview"));
            await wv.EnsureCoreWebView2Async(env);
            var c = wv.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;               // sin herramientas de depuración para el usuario
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = false;    // nada de menú de clic derecho tipo navegador
            // La web se sirve de un dominio falso hacia sus propios archivos.
            c.SetVirtualHostNameToFolderMapping("rush.local", Arranque.Web, CoreWebView2HostResourceAccessKind.Allow);
            // The ac.local host exists only when the engine knows the game folder at this point.
            if (motor.Ac != null)
                c.SetVirtualHostNameToFolderMapping("ac.local", motor.Ac, CoreWebView2HostResourceAccessKind.Allow);
            c.NavigationStarting += (s, e) =>
            {
                // A null Uri becomes empty, so it is cancelled and passed to Util.Abrir like any
                // outside address.
                string url = e.Uri ?? "";
                // Only the two local hosts load inside the view; every other navigation is
                // cancelled and sent out. The prefix ends at the host's slash, so a host whose
                // name only begins with a local one is sent out too.
                if (url.StartsWith("http://rush.local/") || url.StartsWith("http://ac.local/")) return;
                e.Cancel = true;   // lo de fuera, en el navegador de siempre.
                // Links with the acmanager: scheme, in any letter case, go to
                // SteamListo.AbrirCuandoListo instead of Util.Abrir.
                if (url.StartsWith("acmanager:", StringComparison.OrdinalIgnoreCase)) SteamListo.AbrirCuandoListo(url);
                else Util.Abrir(url);
            };
            // Marking the request handled stops the view from opening its own window; the address
            // goes to Util.Abrir instead.
            c.NewWindowRequested += (s, e) => { e.Handled = true; Util.Abrir(e.Uri); };
            // Los archivos KN5 del juego llegan por aquí: kn5.local es un dominio falso que se pasa al
            // servidor local (Kn5Servidor).
            c.AddWebResourceRequestedFilter("http://kn5.local/*", CoreWebView2WebResourceContext.All);
            c.WebResourceRequested += async (s, e) =>
            {
                // The deferral keeps the request open while the handler awaits the local server.
                // It is completed in finally, so the request never waits forever, even on error.
                var deferral = e.GetDeferral();
                try
                {
                    var u = new Uri(e.Request.Uri);
                    // The page on rush.local makes cross-origin requests to kn5.local, so the
                    // preflight is answered here with 204, allowing GET and the Range header.
                    if (e.Request.Method == "OPTIONS")
                    { e.Response = c.Environment.CreateWebResourceResponse(null, 204, "No Content", "Access-Control-Allow-Origin: http://rush.local\r\nAccess-Control-Allow-Methods: GET\r\nAccess-Control-Allow-Headers: Range"); return; }
                    // Only GET is forwarded; other methods get 405 without reaching the local
                    // server.
                    if (e.Request.Method != "GET")
                    { e.Response = c.Environment.CreateWebResourceResponse(null, 405, "Method Not Allowed", ""); return; }
                    var req = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + Kn5Servidor.PUERTO + u.PathAndQuery);
                    req.Headers.TryAddWithoutValidation("Origin", "http://rush.local");
                    string rango = null;
                    // Any failure while reading the header counts as no Range, and the file is
                    // asked for whole.
                    try { rango = e.Request.Headers.GetHeader("Range"); } catch { }
                    if (!string.IsNullOrEmpty(rango)) req.Headers.TryAddWithoutValidation("Range", rango);
                    // Uses the shared client with its 2-minute timeout. A timeout or connection
                    // error throws and ends in the 502 reply below.
                    var resp = await Kn5Http.SendAsync(req);
                    // The whole body is buffered before answering; with a Range request, the
                    // server's partial body and status (such as 206) pass through as they are.
                    byte[] cuerpo = await resp.Content.ReadAsByteArrayAsync();
                    var cabeceras = new StringBuilder("Access-Control-Allow-Origin: http://rush.local\r\nAccess-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges\r\n");
                    // Only Content-Type and Content-Range are copied from the server's content
                    // headers; all others are dropped.
                    foreach (var h in resp.Content.Headers) if (h.Key == "Content-Type" || h.Key == "Content-Range") cabeceras.Append(h.Key).Append(": ").Append(string.Join(",", h.Value)).Append("\r\n");
                    cabeceras.Append("Accept-Ranges: bytes\r\nCache-Control: no-store");
                    e.Response = c.Environment.CreateWebResourceResponse(new MemoryStream(cuerpo), (int)resp.StatusCode, resp.ReasonPhrase ?? "", cabeceras.ToString());
                }
                catch (Exception exKn5)
                {
                    // Building the error response may itself fail, so that failure is ignored and
                    // only the log line remains.
                    try { e.Response = c.Environment.CreateWebResourceResponse(null, 502, "Bad Gateway", "Access-Control-Allow-Origin: http://rush.local"); } catch { }
                    Arranque.Log("kn5.local: " + exKn5.Message);
                }
                finally { deferral.Complete(); }
            };
            // Si el título de la página empieza por «(», se enseña en la barra de la ventana.
            c.DocumentTitleChanged += (s, e) => {
                // Titles starting with "(", for example "(3) Chat", are shown as they are; any
                // other title restores the fixed window name.
                try { string t = c.DocumentTitle ?? ""; Text = t.StartsWith("(") ? t : "MISANIA RUSH"; } catch { }
            };
            c.WebMessageReceived += async (s, e) => await Mensaje(e.TryGetWebMessageAsString());
            // The engine is prepared before the services start and before navigation, so the page
            // loads only once the engine is ready.
            await motor.Preparar();
            if (!comprobar) motor.InstalarExtras(); // en MODO COMPROBAR no se instala ni un extra.
            if (!comprobar) Controles.Iniciar();
            // Cuenta gets this form, a way to read the engine state and Enviar, so it can push
            // messages to the page itself.
            if (!comprobar) Cuenta.Iniciar(this, () => motor.Estado(), Enviar);
            // The consent callback may be called off the UI thread, so Invoke shows the dialog on
            // the form's thread. If Invoke fails, ok stays false and access is refused.
            if (!comprobar) Kn5Servidor.Iniciar(motor.Ac, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MISANIA RUSH"),
                // Antes de leer los modelos del juego, se pregunta al usuario.
                origen => { bool ok = false; try { Invoke((Action)(() => ok = MessageBox.Show(this, "La web de MISANIA (" + origen +
                    ") quiere usar los modelos de los coches de tu Assetto Corsa para la Vista en directo. Solo se " +
                    "leen en tu PC; no se envía nada. ¿Permitir?", "MISANIA RUSH", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes)); } catch { } return ok; });
            // Arranque.Vista becomes the URL fragment; for example, a value "garaje" loads
            // index.html#garaje, and null loads index.html alone.
            wv.Source = new Uri("http://rush.local/index.html" + (Arranque.Vista != null ? "#" + Arranque.Vista : ""));
            vigilante = new Timer { Interval = 2000 };
            // Each tick runs, in this order: reconnect watch, pending profile, pending
            // optimisation, pending installs.
            vigilante.Tick += (s, e) => { Util.VigilarReconexion(); motor.AplicarPerfilPendiente(); Optimizar.AplicarPendiente(); motor.InstalarPendientes(); };
            if (!comprobar) vigilante.Start();
            // The first check uses the cached Actualizador.Ultima without searching again (releer
            // is false).
            await RevisarActualizacion(false);
            // Cada 30 min se vuelve a buscar una versión nueva.
            var comprobador = new Timer { Interval = 1800000 };
            comprobador.Tick += async (s, e) => await RevisarActualizacion(true);
            comprobador.Start();
        }

        /// <summary>
        /// One client shared by every kn5.local request, so the 2-minute timeout applies to each
        /// request.
        /// </summary>
        private static readonly HttpClient Kn5Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        async Task RevisarActualizacion(bool releer)
        {
            if (releer) Actualizador.Ultima = await Actualizador.Buscar();
            Dictionary<string, object> d = Actualizador.Ultima;
            // The page is told about the update with id 0 even when there is none (datos null), so
            // it can clear its notice.
            Enviar(new Dictionary<string, object> { { "id", 0 }, { "evento", "actualizacion" }, { "datos", d } });
            // A mandatory update is applied only when "obligatoria" is true and updating is
            // allowed. No progress callback is passed, and failure is only logged.
            if (d != null && d.ContainsKey("obligatoria") && Convert.ToBoolean(d["obligatoria"]) && PuedeActualizar)
            {
                Enviar(new Dictionary<string, object> { { "id", 0 }, { "evento", "actualizando" }, { "datos", d["version"] } });
                string err = await Actualizador.Aplicar(d, null);
                if (err != null) Arranque.Log("Actualizacion obligatoria fallida: " + err);
            }
        }

        /// <summary>
        /// Outside check mode updates are always allowed; in check mode only when
        /// Actualizador.CanalPrueba is set.
        /// </summary>
        bool PuedeActualizar { get { return !comprobar || Actualizador.CanalPrueba; } } // en prueba, la obligatoria sirve para el canal probado

        void Enviar(object obj)
        {
            // Serialization or posting errors are swallowed, for example before CoreWebView2
            // exists, and that message is lost.
            try { wv.CoreWebView2.PostWebMessageAsString(Util.Json.Serialize(obj)); } catch { }
        }

        // El coche y el servidor que el juego dejó en race.ini la última vez.
        static Dictionary<string, object> CocheJuego()
        {
            // race.ini is read from the game's cfg folder under the user's Documents.
            string race = Util.Documentos("Assetto Corsa\\cfg\\race.ini");
            // Each value falls back in order, for example RACE/MODEL, then CAR_0/MODEL, then "".
            // No entry is ever null.
            return new Dictionary<string, object> {
                { "modelo", Util.LeerIni(race, "RACE", "MODEL") ?? Util.LeerIni(race, "CAR_0", "MODEL") ?? "" },
                { "http", Util.LeerIni(race, "REMOTE", "SERVER_HTTP_PORT") ?? "" },
                { "ip", Util.LeerIni(race, "REMOTE", "SERVER_IP") ?? "" },
                { "nombre", Util.LeerIni(race, "REMOTE", "NAME") ?? Util.LeerIni(race, "CAR_0", "DRIVER_NAME") ?? "" },
            };
        }

        async Task Mensaje(string txt)
        {
            Dictionary<string, object> msg;
            // Text that is not valid JSON is dropped with no reply, so the page gets no answer for
            // it.
            try { msg = Util.Json.Deserialize<Dictionary<string, object>>(txt); } catch { return; }
            object id = msg["id"];
            string accion = Convert.ToString(msg["accion"]);
            // When datos is missing or not an object, an empty dictionary is used. Reading a
            // required key then throws KeyNotFoundException, which the catch below turns into an
            // error reply.
            var datos = msg.ContainsKey("datos") && msg["datos"] is Dictionary<string, object> ? (Dictionary<string, object>)msg["datos"] : new Dictionary<string, object>();
            object r = null;
            try
            {
                switch (accion)
                {
                    case "perfil":
                        // In check mode the profile is not applied, but the page still gets ok.
                        r = comprobar ? new Dictionary<string, object> { { "ok", true } } : motor.Perfil(Convert.ToString(datos["nombre"]));
                        break;
                    case "restaurar":
                        r = motor.Restaurar();
                        break;
                    case "fsr":
                        r = motor.Fsr(Convert.ToBoolean(datos["activo"]), Convert.ToString(datos["calidad"]));
                        break;

                    // Las actualizaciones dentro de la ventana: buscar y aplicar.
                    case "buscarActualizacion":
                        Actualizador.Ultima = await Actualizador.Buscar();
                        r = Actualizador.Ultima;
                        break;
                    case "actualizar":
                        // Reuses the last search result; if a fresh search also returns null,
                        // there is no newer version.
                        if (Actualizador.Ultima == null) Actualizador.Ultima = await Actualizador.Buscar();
                        if (Actualizador.Ultima == null) r = new Dictionary<string, object> { { "ok", false }, { "error", "ya tienes la última versión" } };
                        else if (!PuedeActualizar) r = new Dictionary<string, object> { { "ok", false }, { "error", "modo comprobación" } };
                        else
                        {
                            // Progress events carry the request's own id so the page can match
                            // them to this request before the final reply.
                            string e = await Actualizador.Aplicar(Actualizador.Ultima, (h, t) => Enviar(new Dictionary<string, object> { { "id", id }, { "evento", "progreso" }, { "datos", new Dictionary<string, object> { { "hecho", h }, { "total", t } } } }));
                            r = e == null ? new Dictionary<string, object> { { "ok", true } } : new Dictionary<string, object> { { "ok", false }, { "error", e } };
                        }
                        break;

                    case "juegoAbierto":
                        r = Controles.JuegoAbierto();
                        break;
                    case "cocheJuego":
                        r = CocheJuego();
                        break;
                    case "peticionJugar":
                        r = Cuenta.LeerPeticionJugar();
                        break;

                    // El panel de arriba: Volver al juego y Pantalla completa.
                    case "volverJuego":
                        r = Util.VolverAlJuego();
                        break;
                    case "pantallaCompleta":
                        // Without "on", the current state is toggled; the reply is the new
                        // full-screen state.
                        r = PantallaCompleta(datos.ContainsKey("on") ? Convert.ToBoolean(datos["on"]) : !completa);
                        break;

                    case "reconexionInicio":
                        r = Actualizador.ReconexionInicio(Convert.ToBoolean(datos["activo"]));
                        break;

                    case "instalar":
                        if (comprobar) r = motor.Estado();
                        else
                        {
                            // The deserializer hands JSON arrays over as ArrayList, which this
                            // cast expects; each id is turned into a string.
                            var ids = ((ArrayList)datos["ids"]).Cast<object>().Select(Convert.ToString).ToList();
                            r = await motor.Instalar(ids, ev => Enviar(new Dictionary<string, object> { { "id", id }, { "evento", "progreso" }, { "datos", ev } }));
                            Cuenta.TrasDescargar();
                        }
                        break;

                    case "misServidores":
                        r = Motor.LeerMisServidores();
                        break;
                    case "guardarServidores":
                        r = Motor.GuardarMisServidores(datos.ContainsKey("lista") ? datos["lista"] : null);
                        break;
                    case "detalles":
                        r = await Motor.Detalles(Convert.ToString(datos["ip"]), Convert.ToInt32(datos["http"]));
                        break;
                    case "jugar":
                        r = comprobar ? new Dictionary<string, object> { { "ok", false }, { "error", "modo comprobación" } } : await motor.Jugar(datos);
                        break;
                    case "estado":
                        r = motor.Estado();
                        break;
                    case "fichas":
                        r = motor.Fichas(((ArrayList)datos["coches"]).Cast<object>().Select(Convert.ToString));
                        break;
                    case "previews":
                        r = motor.Previews(((ArrayList)datos["coches"]).Cast<object>().Select(Convert.ToString));
                        break;
                    case "config":
                        motor.GuardarConfig(datos);
                        r = true;
                        break;
                    case "abrir":
                        Util.Abrir(Convert.ToString(datos["url"]));
                        r = true;
                        break;
                    case "carpeta":
                        Util.Abrir(Convert.ToString(datos["ruta"]));
                        r = true;
                        break;
                    case "elegirAC":
                        // The folder is accepted only if it contains acs.exe. Otherwise nothing
                        // changes, but the current state is still returned.
                        using (var d = new FolderBrowserDialog { Description = "Elige la carpeta de Assetto Corsa (la que tiene acs.exe)" })
                            if (d.ShowDialog(this) == DialogResult.OK && File.Exists(Path.Combine(d.SelectedPath, "acs.exe")))
                            {
                                motor.Ac = d.SelectedPath;
                                motor.GuardarConfig(new Dictionary<string, object> { { "ac", d.SelectedPath } });
                                // The engine, the saved config and the model server are all
                                // switched to the new folder.
                                Kn5Servidor.CambiarAc(d.SelectedPath);
                            }
                        r = motor.Estado();
                        break;

                    // Lo demás va, por su prefijo, a cada módulo.
                    default:
                        // "ctl.nube" is tested before "ctl." because it also starts with "ctl.";
                        // swapping the two would send cloud actions to Controles.Accion.
                        if (accion.StartsWith("ctl.nube"))
                            r = await Controles.Nube(accion, datos);
                        else if (accion.StartsWith("ctl."))
                            r = Controles.Accion(this, accion, datos, Enviar);
                        else if (accion.StartsWith("asi."))
                            r = await Asistente.Accion(this, motor.Ac, accion, datos, d => Enviar(new Dictionary<string, object> { { "id", id }, { "evento", "progreso" }, { "datos", d } }));
                        else if (accion.StartsWith("com."))
                            r = Comunidad.Accion(accion, datos);
                        else if (accion.StartsWith("cta."))
                            r = await Cuenta.Accion(accion, datos);
                        else if (accion.StartsWith("opt."))
                            r = Optimizar.Accion(accion, datos);
                        else if (accion.StartsWith("jue."))
                            r = await Juegos.Accion(this, accion, datos);
                        else if (accion.StartsWith("ren."))
                            r = Rendimiento.Accion(accion, datos, motor.Ac);
                        else if (accion.StartsWith("trk."))
                            r = comprobar && accion != "trk.local" ? new Dictionary<string, object> { { "ok", false }, { "error", "modo comprobación" } }
                                : await Camiones.Accion(accion, datos);
                        else if (accion.StartsWith("lon."))
                            r = comprobar && accion != "lon.estado" ? new Dictionary<string, object> { { "ok", false }, { "error", "modo comprobación" } }
                                : await MisaniaOnline.Accion(accion, datos);
                        else if (accion.StartsWith("mc."))
                            r = comprobar && accion != "mc.local" && accion != "mc.progreso" ? new Dictionary<string, object> { { "ok", false }, { "error", "modo comprobación" } }
                                : await Minecraft.Accion(accion, datos);
                        else if (accion.StartsWith("steam."))
                            r = comprobar && accion != "steam.estado" ? new Dictionary<string, object> { { "ok", false }, { "error", "modo comprobación" } }
                                : await SteamListo.Accion(accion, datos, d => Enviar(new Dictionary<string, object> { { "id", id }, { "evento", "steam" }, { "datos", d } }));
                        // An unknown action leaves r null, so the reply carries null datos.
                        break;
                }
            }
            catch (Exception e) { r = new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }; }
            // Every parsed message gets exactly one final reply with its id, including errors;
            // events pushed from RevisarActualizacion use id 0 instead.
            Enviar(new Dictionary<string, object> { { "id", id }, { "datos", r } });
        }
    }
}
