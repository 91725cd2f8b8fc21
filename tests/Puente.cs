using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeRia.Pruebas
{
    // La página de las pruebas: escribe en la entrada que lee el sustituto de WebView2 y recoge lo
    // que la ventana le manda por la salida, como hace la página de verdad.
    public sealed class Puente : IDisposable
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly BlockingCollection<string> entrada = new BlockingCollection<string>();
        static readonly List<Dictionary<string, object>> recibidos = new List<Dictionary<string, object>>();
        static int siguiente = 1000;
        internal RushForm Ventana;

        static Puente() { Console.SetIn(new Lector()); Console.SetOut(new Escritor()); }

        public Puente()
        {
            Sustituto.Iniciar();
            Environment.SetEnvironmentVariable("MISANIA_PUENTE", "1");
            Ui.En(() => { Ventana = new RushForm(false); Ventana.Show(); });
            // La ventana avisa de la actualización en cuanto la página está cargada.
            Esperar(m => m.ContainsKey("evento") && Equals(m["evento"], "actualizacion"), 90);
        }

        // El id de la última petición, para sus eventos.
        public int Ultima;

        public object Pedir(string accion, object datos = null, int segundos = 60) { return Respuesta(Mandar(accion, datos), segundos); }

        // Manda sin esperar; Respuesta espera la de ese id.
        public int Mandar(string accion, object datos = null)
        {
            return Ultima = Escribir(new Dictionary<string, object> { { "accion", accion }, { "datos", datos ?? new Dictionary<string, object>() } });
        }

        // Una línea de la página con su id nuevo.
        static int Escribir(Dictionary<string, object> mensaje)
        {
            int id = Interlocked.Increment(ref siguiente);
            mensaje["id"] = id;
            entrada.Add(Json.Serialize(mensaje));
            return id;
        }

        // Un fetch de la página: la respuesta que le da la ventana (estado, motivo, cabeceras, cuerpo en base64).
        public Dictionary<string, object> Traer(string url, string metodo = "GET", object cabeceras = null)
        {
            return D(Respuesta(Escribir(new Dictionary<string, object> { { "fetch", url }, { "metodo", metodo }, { "cabeceras", cabeceras ?? new Dictionary<string, object>() } })));
        }

        public object Respuesta(int id, int segundos = 60)
        {
            return Esperar(m => Equals(m["id"], id) && !m.ContainsKey("evento"), segundos)["datos"];
        }

        public Dictionary<string, object> Esperar(Func<Dictionary<string, object>, bool> condicion, int segundos)
        {
            DateTime fin = DateTime.Now.AddSeconds(segundos);
            lock (recibidos)
                while (true)
                {
                    var m = recibidos.FirstOrDefault(condicion);
                    if (m != null) { recibidos.Remove(m); return m; }
                    TimeSpan falta = fin - DateTime.Now;
                    if (falta <= TimeSpan.Zero) throw new TimeoutException("sin respuesta de la ventana");
                    Monitor.Wait(recibidos, falta);
                }
        }

        // Los eventos que la última petición ha ido mandando, por orden.
        public List<Dictionary<string, object>> Eventos()
        {
            lock (recibidos)
            {
                var r = recibidos.Where(m => Equals(m["id"], Ultima) && m.ContainsKey("evento")).ToList();
                recibidos.RemoveAll(r.Contains);
                return r;
            }
        }

        public static Dictionary<string, object> Datos(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

        public void Dispose() { Ui.En(Ventana.Close); }

        class Lector : TextReader
        {
            public override string ReadLine() { return entrada.Take(); }
        }

        class Escritor : TextWriter
        {
            readonly StringBuilder linea = new StringBuilder();
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char c)
            {
                if (c != '\n') { linea.Append(c); return; }
                string t = linea.ToString().Trim();
                linea.Clear();
                Dictionary<string, object> m = null;
                try { m = Json.Deserialize<Dictionary<string, object>>(t); } catch { }
                if (m == null || !m.ContainsKey("id")) return;
                lock (recibidos) { recibidos.Add(m); Monitor.PulseAll(recibidos); }
            }
        }
    }

    // El hilo de las ventanas: uno solo para todo el proceso (Mono lleva las continuaciones
    // async de Windows Forms al primer hilo que crea un control).
    static class Ui
    {
        static readonly Control control = Crear();

        static Control Crear()
        {
            Control c = null;
            var listo = new ManualResetEventSlim();
            var h = new Thread(() =>
            {
                // Las ventanas sencillas ya cerradas siguen con sus relojes (en el programa, cerrarla es salir): lo
                // que fallen ahí no debe abrir el diálogo de error de Windows Forms, que dejaría el hilo parado.
                Application.ThreadException += (s, e) => { };
                var x = new Control(); var _ = x.Handle; c = x; listo.Set(); Application.Run();
            }) { IsBackground = true };
            h.SetApartmentState(ApartmentState.STA);
            h.Start();
            listo.Wait();
            return c;
        }

        public static void En(Action a) { En<object>(() => { a(); return null; }); }
        // Sin esperar: para lo que abre un diálogo modal.
        public static void Despues(Action a) { control.BeginInvoke(a); }

        // Cierra una ventana sencilla y para sus relojes: en el programa, cerrarla es salir, y aquí
        // seguirían vivos entre una prueba y otra.
        public static void Cerrar(Form p)
        {
            if (p == null) return;
            En(() =>
            {
                p.Close();
                foreach (var f in p.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Where(x => x.FieldType == typeof(System.Windows.Forms.Timer)))
                    (f.GetValue(p) as System.Windows.Forms.Timer)?.Dispose();
            });
        }

        // Contesta el diálogo (MessageBox) que esté abierto; devuelve su título.
        public static string Contestar(DialogResult respuesta)
        {
            var f = Esperar(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm"));
            if (f == null) return null;
            return En(() => { string t = f.Text; Todos(f).OfType<Button>().First(b => b.Text == respuesta.ToString()).PerformClick(); return t; });
        }

        // Contesta el diálogo de ficheros o de carpetas que esté abierto como una persona: escribe la ruta
        // del fichero (o elige la carpeta en su árbol) y acepta; con null, cancela.
        public static void Elegir(string ruta)
        {
            var f = Esperar(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "DialogForm" && x.Visible));
            En(() =>
            {
                var arbol = Todos(f).FirstOrDefault(c => c.GetType().Name == "FolderBrowserTreeView");
                if (ruta != null && arbol != null) arbol.GetType().GetMethod("SetSelectedPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(arbol, new object[] { ruta });
                else if (ruta != null) Todos(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = ruta;
            });
            // Mientras se muestra o llena su árbol no atiende los botones: se pulsa hasta que se cierra.
            string[] aceptar = ruta == null ? new[] { "Cancel" } : new[] { "OK", "Open", "Save" };
            for (DateTime fin = DateTime.Now.AddSeconds(30); En(() => f.Visible) && DateTime.Now < fin; Thread.Sleep(200))
                En(() => Todos(f).OfType<Button>().First(x => aceptar.Contains(x.Text.Replace("&", ""))).PerformClick());
        }

        public static IEnumerable<Control> Todos(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Todos(x))); }
        // En el hilo de las ventanas, con un tope: una ventana que no contesta es un fallo, no una espera sin fin.
        // Desde ese mismo hilo, se hace ya (esperarse a sí mismo lo dejaría parado).
        public static T En<T>(Func<T> f)
        {
            if (!control.InvokeRequired) return f();
            var r = control.BeginInvoke(f);
            if (!r.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(120))) throw new TimeoutException("la ventana no contesta");
            return (T)control.EndInvoke(r);
        }

        // Espera, atendiendo la ventana, a que la condición dé algo.
        public static T Esperar<T>(Func<T> f, int segundos = 30) where T : class
        {
            T r = null;
            Sustituto.Esperar(() => (r = En(f)) != null, segundos);
            return r;
        }
    }

    [CollectionDefinition("puente")]
    public class ColeccionPuente : ICollectionFixture<Puente> { }
}
