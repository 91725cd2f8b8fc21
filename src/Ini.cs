/*
 * Keeps an INI file as its raw list of lines, so comments, blank lines and unknown content survive
 * a round trip. Every query rescans that list: a section runs from its header to the next header,
 * and names compare case-insensitively. Cargar or DeTexto builds the object, Seccion and Secciones
 * read it, Poner and Borrar edit lines in place, and Texto joins them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MeldeRia
{
    // Lectura/escritura de INI preservando comentarios y el resto del archivo.
    internal class Ini
    {
        private readonly List<string> lineas;
        private Ini(List<string> lineas) { this.lineas = lineas; }

        public static Ini Cargar(string ruta)
        {
            return new Ini(File.Exists(ruta) ? File.ReadAllLines(ruta).ToList() : new List<string>());
        }
        public static Ini DeTexto(string t)
        {
            return new Ini(t.Replace("\r\n", "\n").Split('\n').ToList());
        }

        /// <summary>
        /// Returns the trimmed text between '[' and the first ']', so "  [ Red ] ; x" gives "Red";
        /// any other line gives null, which is how headers are told from content.
        /// </summary>
        private static string NombreSec(string linea)
        {
            string s = linea.Trim();
            if (!s.StartsWith("[") || !s.Contains("]")) return null;
            return s.Substring(1, s.IndexOf(']') - 1).Trim();
        }

        public IEnumerable<string> Secciones()
        {
            return lineas.Select(NombreSec).Where(s => s != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Línea de inicio (y fin exclusivo) del bloque de una sección; -1 si no existe.
        private int Inicio(string sec)
        {
            // Only the first matching header counts; keys under a later repeat of it are ignored
            // everywhere.
            return lineas.FindIndex(x => string.Equals(NombreSec(x), sec, StringComparison.OrdinalIgnoreCase));
        }
        private int Fin(int ini)
        {
            int i = ini + 1;
            while (i < lineas.Count && NombreSec(lineas[i]) == null) i++;
            return i;
        }

        /// <summary>
        /// The value is everything after the first '=', cut at the first ';', so "Tecla = 5 ; nota"
        /// yields "5" and a value can never hold a ';'.
        /// </summary>
        private static bool EsClave(string linea, string clave, out string valor)
        {
            valor = null;
            string s = linea.Trim();
            if (s.StartsWith(";") || !s.Contains("=")) return false;
            string k = s.Substring(0, s.IndexOf('=')).Trim();
            if (!k.Equals(clave, StringComparison.OrdinalIgnoreCase)) return false;
            valor = s.Substring(s.IndexOf('=') + 1);
            int pc = valor.IndexOf(';'); if (pc >= 0) valor = valor.Substring(0, pc);
            valor = valor.Trim();
            return true;
        }

        public Dictionary<string, string> Seccion(string sec)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int ini = Inicio(sec);
            if (ini < 0) return d;
            for (int i = ini + 1, fin = Fin(ini); i < fin; i++)
            {
                string s = lineas[i].Trim();
                if (s.StartsWith(";") || !s.Contains("=")) continue;
                string k = s.Substring(0, s.IndexOf('=')).Trim();
                string v = s.Substring(s.IndexOf('=') + 1);
                int pc = v.IndexOf(';'); if (pc >= 0) v = v.Substring(0, pc);
                if (!d.ContainsKey(k)) d[k] = v.Trim();
            }
            return d;
        }

        public void Poner(string sec, string clave, string valor)
        {
            int ini = Inicio(sec);
            if (ini < 0)
            {
                while (lineas.Count > 0 && lineas[lineas.Count - 1].Trim() == "") lineas.RemoveAt(lineas.Count - 1);
                // Trailing blank lines are dropped first so exactly one blank line precedes the
                // new section.
                lineas.Add("");
                lineas.Add("[" + sec + "]");
                lineas.Add(clave + "=" + valor);
                return;
            }
            int fin = Fin(ini);
            for (int i = ini + 1; i < fin; i++)
                if (EsClave(lineas[i], clave, out _)) { lineas[i] = clave + "=" + valor; return; }
            // añadir al final de la sección, antes de líneas vacías
            int pos = fin;
            while (pos > ini + 1 && lineas[pos - 1].Trim() == "") pos--;
            lineas.Insert(pos, clave + "=" + valor);
        }

        public void Borrar(string sec, string clave)
        {
            int ini = Inicio(sec);
            if (ini < 0) return;
            // Walks backwards so RemoveAt does not shift lines still to be checked; every matching
            // line is removed.
            for (int i = Fin(ini) - 1; i > ini; i--)
                if (EsClave(lineas[i], clave, out _)) lineas.RemoveAt(i);
        }

        public string Texto()
        {
            // Adds a final CRLF unless the last line is already empty, so text from DeTexto ending
            // in a newline comes back with one, not two.
            return string.Join("\r\n", lineas) + (lineas.Count > 0 && lineas[lineas.Count - 1] != "" ? "\r\n" : "");
        }
    }
}
