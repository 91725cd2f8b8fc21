/*
 * Builds a minimal binary BSII save in memory and can wrap it in the encrypted ScsC form, for
 * tests that read and rewrite the player's vehicle. Crear writes the header and four structure
 * definitions through Definir. It then writes records whose values follow the field order of those
 * definitions, using Id, Ids and Texto to encode ids, id lists and strings. Cifrar compresses and
 * encrypts a finished body, and Guardar writes the bytes into a profile's save folder and returns
 * the path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MeldeRia.Pruebas
{
    // Una partida BSII mínima: el jugador en su camión (kenworth.w900), un coche (ford.f150) en su
    // garaje y tres vehículos propios. Cifrada, va en forma ScsC con la clave AES del formato.
    static class PartidaBsii
    {
        public static byte[] Crear(bool trabajo = false, string camion = "kenworth.w900")
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Signature, then format version 3 as a four-byte uint.
            w.Write(Encoding.ASCII.GetBytes("BSII")); w.Write(3u);
            // Structure ids 1 to 4 are the leading uint of each record below, and every record
            // writes its values in exactly this field order, so definitions and records must
            // change together.
            Definir(w, 1, "player", "assigned_vehicles", 0x39, "assigned_vehicles_mode", 0x37, "my_vehicles_mode", 0x37,
                "my_vehicles", 0x3C, "cars", 0x3C, "trucks", 0x3C, "current_job", 0x39, "current_car_job", 0x39);
            Definir(w, 2, "player_vehicle", "vehicle", 0x39, "stored_vehicle_placement", 0x19, "stored_vehicle_city", 0x3D, "stored_vehicle_country", 0x3D);
            Definir(w, 3, "vehicle", "accessories", 0x3C, "license_plate", 0x01, "odometer", 0x27);
            Definir(w, 4, "vehicle_accessory", "data_path", 0x01);
            // jugador: asignado S0, en modo camión; propios S1 (camión), S2 y S3
            w.Write(1u); Id(w, 1); Id(w, 10); w.Write(0u); w.Write(0u); Ids(w, 11, 12, 13); Ids(w, 21); Ids(w, 20);
            // With trabajo, current_job holds id 99 so a job is in progress; otherwise a single 0
            // byte replaces the 255-prefixed id.
            if (trabajo) Id(w, 99); else w.Write((byte)0);
            w.Write((byte)0);
            foreach (ulong s in new ulong[] { 10, 11, 12, 13 })
            {
                w.Write(2u); Id(w, s);
                // Placements 10 and 11 point at vehicle 20; 12 and 13 have no vehicle. Then follow
                // 32 zero bytes for the placement and one zero byte each for city and country.
                if (s <= 11) Id(w, 20); else w.Write((byte)0);
                w.Write(new byte[32]); w.Write((byte)0); w.Write((byte)0);
            }
            // Vehicle 20 carries accessory 30 and 1500 on the odometer; vehicle 21 carries
            // accessory 31 and 80.
            Vehiculo(w, 20, 30, "<b>TX 123</b>|us", 1500); Vehiculo(w, 21, 31, "CA 9", 80);
            // The camion parameter only changes this data path, which is how a test builds a save
            // with a different truck.
            Accesorio(w, 30, "/def/vehicle/truck/" + camion + "/data.sii");
            Accesorio(w, 31, "/def/vehicle/car/ford.f150/data.sii");
            return ms.ToArray();
        }

        public static byte[] Cifrar(byte[] cuerpo)
        {
            var z = new MemoryStream();
            // DeflateStream writes raw deflate, so the two zlib header bytes are written by hand
            // first.
            z.WriteByte(0x78); z.WriteByte(0x9C);
            // leaveOpen true keeps z usable after disposing the deflate stream, which flushes the
            // compressed data into it.
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(cuerpo, 0, cuerpo.Length);
            using (Aes a = Aes.Create())
            {
                // A 32-byte key, so the cipher runs as AES-256.
                a.Key = new byte[] { 0x48, 0x75, 0xf7, 0x24, 0xF6, 0x83, 0x2a, 0xbe, 0x43, 0x21, 0xa8, 0x8f, 0x13, 0x8a, 0xcc, 0xa4,
                    0xf4, 0x0C, 0x6A, 0x6F, 0x2d, 0xe0, 0x69, 0x36, 0xbd, 0x83, 0x4b, 0x29, 0xFD, 0x3c, 0x08, 0x7c };
                // The IV is random on each call, so two encryptions of the same body differ.
                a.GenerateIV();
                byte[] datos = a.CreateEncryptor().TransformFinalBlock(z.ToArray(), 0, (int)z.Length);
                var r = new MemoryStream();
                // Layout: "ScsC", 32 zero bytes, the 16-byte IV, the uncompressed body length as
                // four bytes in machine byte order, then the ciphertext.
                r.Write(Encoding.ASCII.GetBytes("ScsC"), 0, 4); r.Write(new byte[32], 0, 32); r.Write(a.IV, 0, 16);
                r.Write(BitConverter.GetBytes(cuerpo.Length), 0, 4); r.Write(datos, 0, datos.Length);
                return r.ToArray();
            }
        }

        // Guarda la partida en Documentos/<juego>/profiles/<perfil>/save/1/game.sii (el perfil, su nombre en hexadecimal).
        public static string Guardar(string docs, string juego, byte[] partida, string perfil = "50696c6f746f")
        {
            // Always save slot "1"; the profile folder name comes straight from perfil.
            string dir = Path.Combine(docs, juego, "profiles", perfil, "save", "1");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "game.sii"), partida);
            return Path.Combine(dir, "game.sii");
        }

        static void Definir(BinaryWriter w, uint id, string nombre, params object[] campos)
        {
            // Header of a definition: a zero uint, a one byte and the structure id, then the name;
            // a zero uint after the fields ends it.
            w.Write(0u); w.Write((byte)1); w.Write(id); Texto(w, nombre);
            for (int i = 0; i < campos.Length; i += 2)
            {
                // campos alternates name and type code, and the code is written before the name;
                // the codes must be boxed ints or the unboxing cast throws.
                w.Write((uint)(int)campos[i + 1]); Texto(w, (string)campos[i]);
                // Type 0x37 carries its own ordinal table of two entries: 0 is "truck", 1 is
                // "car".
                if ((int)campos[i + 1] == 0x37) { w.Write(2u); w.Write(0u); Texto(w, "truck"); w.Write(1u); Texto(w, "car"); }
            }
            w.Write(0u);
        }

        static void Vehiculo(BinaryWriter w, ulong id, ulong accesorio, string matricula, uint km)
        {
            w.Write(3u); Id(w, id); Ids(w, accesorio); Texto(w, matricula); w.Write(km);
        }

        static void Accesorio(BinaryWriter w, ulong id, string ruta) { w.Write(4u); Id(w, id); Texto(w, ruta); }
        static void Texto(BinaryWriter w, string t) { byte[] b = Encoding.UTF8.GetBytes(t); w.Write((uint)b.Length); w.Write(b); }
        /// <summary>
        /// A 255 marker byte, then the 8-byte id.
        /// </summary>
        static void Id(BinaryWriter w, ulong v) { w.Write((byte)255); w.Write(v); }
        /// <summary>
        /// Count first, then each id in the single-id form.
        /// </summary>
        static void Ids(BinaryWriter w, params ulong[] v) { w.Write((uint)v.Length); foreach (ulong x in v) Id(w, x); }
    }
}
