// Stand-in for the WebView2 control (Microsoft.Web.WebView2), which needs the Edge WebView2
// Runtime, a renderer no Linux machine has. Only the members that RushForm uses.
// Without MISANIA_PUENTE=1 in the environment, CreateAsync fails as on a PC without the runtime,
// and RushForm opens Principal. With it, the page is standard input/output: each line read is a
// message from the page (WebMessageReceived, on the UI thread) and each PostWebMessageAsString
// is written as one line. A line {"id":N,"fetch":URL,"metodo":...,"cabeceras":{...}} is the page
// fetching a URL: when a filter matches it raises WebResourceRequested and writes the response
// as {"id":N,"datos":{"estado","motivo","cabeceras","cuerpo" (base64)}}.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub ignores both folder arguments, unlike WebView2, which uses them to locate the
        /// runtime and to store user data.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // Como el de verdad, responde después, no dentro de quien lo llama.
            await Task.Yield();
            if (Environment.GetEnvironmentVariable("MISANIA_PUENTE") != "1")
                throw new FileNotFoundException("No se encontró WebView2 Runtime");
            return new CoreWebView2Environment();
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These settings have no effect in this stub and start false, while WebView2 applies them
        /// and starts each of them true.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content; public int StatusCode; public string ReasonPhrase; public string Headers;
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string GetHeader(string name) { return valores[name]; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
        public string Method { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2Deferral
    {
        internal Action Completar;
        public void Complete() { Completar(); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal Action Completar;
        internal bool Diferido;
        public CoreWebView2WebResourceRequest Request { get; set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { Diferido = true; return new CoreWebView2Deferral { Completar = Completar }; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string mensaje;
        public CoreWebView2WebMessageReceivedEventArgs(string m) { mensaje = m; }
        public string TryGetWebMessageAsString() { return mensaje; }
    }

    public class CoreWebView2
    {
        readonly Control control;
        readonly object salida = new object();
        internal CoreWebView2(CoreWebView2Environment env, Control c) { Environment = env; control = c; }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; internal set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// This stub ignores the mapping, unlike WebView2, which serves the folder's files under
        /// that host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }
        /// <summary>
        /// This stub treats only a trailing asterisk, as a prefix match, and ignores the context
        /// argument; WebView2 accepts wildcards anywhere in the URI.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filtros.Add(uri.TrimEnd('*')); }
        readonly List<string> filtros = new List<string>();

        // Un fetch de la página: lo que no pasa por un filtro no llega a nada (estado 0).
        void Traer(Dictionary<string, object> d)
        {
            var req = new CoreWebView2WebResourceRequest { Uri = (string)d["fetch"], Method = d.ContainsKey("metodo") ? (string)d["metodo"] : "GET" };
            if (d.ContainsKey("cabeceras")) foreach (var kv in (Dictionary<string, object>)d["cabeceras"]) req.Headers.valores[kv.Key] = (string)kv.Value;
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = req };
            e.Completar = () =>
            {
                var r = e.Response;
                var cuerpo = new MemoryStream();
                if (r != null && r.Content != null) r.Content.CopyTo(cuerpo);
                PostWebMessageAsString(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "id", d["id"] }, { "datos", new Dictionary<string, object> {
                    { "estado", r == null ? 0 : r.StatusCode }, { "motivo", r == null ? "" : r.ReasonPhrase }, { "cabeceras", r == null ? "" : r.Headers }, { "cuerpo", Convert.ToBase64String(cuerpo.ToArray()) } } } }));
            };
            if (filtros.Any(f => req.Uri.StartsWith(f))) WebResourceRequested?.Invoke(this, e);
            if (!e.Diferido) e.Completar();
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            lock (salida) { Console.Out.WriteLine(webMessageAsString); Console.Out.Flush(); }
        }

        // La "página": cada línea de la entrada estándar es un mensaje para la última vista abierta
        // que navegó, entregado en el hilo de su ventana.
        internal void Navegar(Uri uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri.ToString() };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            // The title is always this fixed text, unlike WebView2, which takes it from the loaded
            // page.
            DocumentTitle = "MISANIA RUSH";
            DocumentTitleChanged?.Invoke(this, null);
            vistas.Add(this);
            if (lector != null) return;
            lector = new Thread(() =>
            {
                string linea;
                while ((linea = Console.In.ReadLine()) != null)
                {
                    string m = linea;
                    var p = vistas.LastOrDefault(v => !v.control.IsDisposed);
                    Dictionary<string, object> d = null;
                    try { d = new JavaScriptSerializer().DeserializeObject(m) as Dictionary<string, object>; } catch { }
                    if (p != null && d != null && d.ContainsKey("fetch")) p.control.BeginInvoke((Action)(() => p.Traer(d)));
                    else if (p != null && m.Trim().Length > 0) p.control.BeginInvoke((Action)(() => p.WebMessageReceived?.Invoke(p, new CoreWebView2WebMessageReceivedEventArgs(m))));
                }
            }) { IsBackground = true };
            lector.Start();
        }
        static readonly List<CoreWebView2> vistas = new List<CoreWebView2>();
        static Thread lector;
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri fuente;
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, this);
            return Task.CompletedTask;
        }

        public Uri Source
        {
            get { return fuente; }
            // Before EnsureCoreWebView2Async has run, this stub only stores the value, while
            // WebView2 starts initialization when Source is set.
            set { fuente = value; CoreWebView2?.Navegar(value); }
        }
    }
}
