using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace MeldeRia
{
    // El arranque: argumentos, un solo launcher por usuario, la ventana y el registro de lo que pasa.
    internal static class Arranque
    {
        public const string VERSION = "1.7.4";
        // La carpeta que se sirve como rush.local: web, junto al exe.
        public static readonly string Web = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "web");
        // La vista con la que abre la web (--vista NOMBRE), o null.
        public static string Vista;
        // El Actualizador lo pone: al cerrar, arranca el exe nuevo.
        public static bool Reiniciar;

        public static void Log(string t)
        {
            try
            {
                Directory.CreateDirectory(Util.Datos);
                File.AppendAllText(Path.Combine(Util.Datos, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + t + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Ayudante elevado: da permiso de modificar la carpeta al grupo Usuarios y sale.
            int i = Array.IndexOf(args, "--permisos");
            if (i >= 0) { if (i + 1 < args.Length) DarPermisos(args[i + 1]); return; }
            bool comprobar = args.Contains("--comprobar");
            Actualizador.CanalPrueba = args.Contains("--canal-prueba");
            i = Array.IndexOf(args, "--vista");
            if (i >= 0 && i + 1 < args.Length) Vista = args[i + 1];
            // La petición misania:// se guarda siempre; si ya hay un launcher abierto, él la recoge.
            Cuenta.GuardarPeticion(args);
            Directory.CreateDirectory(Util.Datos);
            using (var cerrojo = new FileStream(Path.Combine(Util.Datos, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try { cerrojo.Lock(0, 1); }
                catch (IOException) { return; }
                MisaniaOnline.VersionLauncher = VERSION;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new RushForm(comprobar));
                MisaniaOnline.Salir().Wait(5000);
                cerrojo.Unlock(0, 1);
            }
            if (Reiniciar) Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false });
        }

        static void DarPermisos(string carpeta)
        {
            try
            {
                var acl = Directory.GetAccessControl(carpeta);
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(carpeta, acl);
            }
            catch (Exception ex) { Log("Permisos de " + carpeta + ": " + ex.Message); }
        }
    }
}
