/*
 * Handles two actions: listing the ten newest screenshots from the Assetto Corsa screens folder,
 * and returning one screenshot, either the one named or the newest, as a JPEG data URL. Both
 * actions go through Ficheros, which filters the folder's images by extension and size and sorts
 * them newest first. Every result is a dictionary with an "ok" flag, and failures carry an "error"
 * message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace MeldeRia
{
	// Devuelve la captura más reciente (o la indicada) de Assetto Corsa (carpeta screens) redimensionada como data URL JPEG.

	internal static class Comunidad
	{
		/// <summary>
		/// Ficheros skips source files that are empty or 60 MiB and larger.
		/// </summary>
		private const long MaxOrigen = 60L * 1024 * 1024;
		/// <summary>
		/// The encoded JPEG must be at most 1500 KiB (1,536,000 bytes), or Captura reports an
		/// error.
		/// </summary>
		private const int MaxSalida = 1500 * 1024;

		public static object Accion(string accion, Dictionary<string, object> d)
		{
			switch (accion)
			{
				case "com.captura":
					// A null dictionary or a missing "nombre" key selects the newest capture.
					return Captura(d != null && d.ContainsKey("nombre") ? Convert.ToString(d["nombre"]) : null);
				case "com.capturas":
					return Lista();
			}
			return new Dictionary<string, object> { { "ok", false }, { "error", "accion desconocida" } };
		}

		private static string Carpeta
		{
			get { return Util.Documentos("Assetto Corsa\\screens"); }
		}

		private static readonly string[] Ext = { ".png", ".jpg", ".jpeg", ".bmp" };

		private static IEnumerable<FileInfo> Ficheros()
		{
			var dir = new DirectoryInfo(Carpeta);
			if (!dir.Exists) return Enumerable.Empty<FileInfo>();
			// The extension test is case-insensitive through ToLowerInvariant. The newest-first
			// order is what Lista's Take(10) and Captura's FirstOrDefault depend on.
			return dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
				.Where(f => Ext.Contains(f.Extension.ToLowerInvariant()) && f.Length > 0 && f.Length < MaxOrigen)
				.OrderByDescending(f => f.LastWriteTimeUtc);
		}

		private static object Lista()
		{
			return new Dictionary<string, object>
			{
				{ "ok", true },
				{ "capturas", Ficheros().Take(10).Select(f => (object)new Dictionary<string, object>
					{
						{ "nombre", f.Name },
						{ "fecha", f.LastWriteTime.ToString("dd/MM HH:mm") }
					}).ToList() }
			};
		}

		private static object Captura(string nombre)
		{
			FileInfo f;
			if (!string.IsNullOrEmpty(nombre))
			{
				// A name with any directory part, such as "..\x.png", is refused, and the lookup
				// below only searches the filtered folder listing.
				if (Path.GetFileName(nombre) != nombre) return Error("nombre no valido");
				f = Ficheros().FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
			}
			else
			{
				f = Ficheros().FirstOrDefault();
			}
			if (f == null) return Error(Directory.Exists(Carpeta) ? "No hay capturas en Documentos\\Assetto Corsa\\screens (en el juego: F8)" : "No existe la carpeta Documentos\\Assetto Corsa\\screens (haz una captura en el juego con F8)");

			try
			{
				byte[] data;
				int ancho, alto;
				// The share flags let the file open even if another process has it open for
				// writing or deletion.
				using (var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (var img = Image.FromStream(fs, false, true))
				{
					// The scale factor caps the width at 1920 and never enlarges. A 3840x2160
					// image gives e=0.5 and becomes 1920x1080, while a 1280-wide image keeps e=1.
					double e = Math.Min(1.0, 1920.0 / img.Width);
					ancho = Math.Max(1, (int)Math.Round(img.Width * e));
					alto = Math.Max(1, (int)Math.Round(img.Height * e));
					using (var bmp = new Bitmap(ancho, alto, PixelFormat.Format24bppRgb))
					{
						using (var g = Graphics.FromImage(bmp))
						{
							g.InterpolationMode = InterpolationMode.HighQualityBicubic;
							g.DrawImage(img, 0, 0, ancho, alto);
						}
						data = Jpeg(bmp, 85L);
						// Retries at quality 75, 65, 55 and 45 while the output is still over
						// MaxSalida, and stops at the first size that fits.
						for (long q = 75; data.Length > MaxSalida && q >= 45; q -= 10) data = Jpeg(bmp, q);
					}
				}
				if (data.Length > MaxSalida) return Error("La captura sale demasiado grande");

				return new Dictionary<string, object>
				{
					{ "ok", true },
					{ "nombre", f.Name },
					{ "fecha", f.LastWriteTime.ToString("dd/MM HH:mm") },
					{ "ancho", ancho },
					{ "alto", alto },
					{ "bytes", data.Length },
					{ "dataUrl", "data:image/jpeg;base64," + Convert.ToBase64String(data) }
				};
			}
			catch (Exception err)
			{
				return Error("No se pudo leer la captura: " + err.Message);
			}
		}

		private static byte[] Jpeg(Bitmap bmp, long calidad)
		{
			// The JPEG encoder is looked up on each call. If none exists, First throws, and
			// Captura's catch turns that into an error result.
			var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
			using (var p = new EncoderParameters(1))
			using (var ms = new MemoryStream())
			{
				p.Param[0] = new EncoderParameter(Encoder.Quality, calidad);
				bmp.Save(ms, enc, p);
				return ms.ToArray();
			}
		}

		private static Dictionary<string, object> Error(string e)
		{
			return new Dictionary<string, object> { { "ok", false }, { "error", e } };
		}
	}
}
