/*
 * Switches the vehicle a player drives by editing the game's save files. Descifrar unwraps an
 * encrypted save, Leer parses the BSII records and keeps each value's byte offsets, and the edits
 * replace whole byte ranges. The result is parsed again and checked before EscribirPartida writes
 * it through a temporary file and File.Replace, keeping a backup. Where the catalog allows it,
 * Elegir and Aplicar switch between car mode and truck mode using vehicles the save already owns.
 * For the other game, CocheInstalar installs a mod, CochePerfil builds a separate profile from a
 * usable save, and CocheElegir, PonerEn and PonerCoche rewrite that profile's vehicle parts. Info,
 * EstadoCoche, RepararPerfil and PerfilPorDefecto report state, reset wear and choose the profile
 * the game starts with. JuegoAbierto is checked before any write and again just before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace MeldeRia
{
    // Cambio de vehículo en las partidas del juego: lee y reescribe el game.sii (BSII),
    // con catálogos de coches por juego, el mod de coches de ETS2 y un perfil propio
    // para conducirlos.
    internal static class Vehiculos
    {
        /// <summary>
        /// Base-38 alphabet used by Cod: digit 0 is a NUL character, digits 1 to 10 are '0' to '9',
        /// 11 to 36 are the letters and 37 is '_', so it has 38 entries.
        /// </summary>
        const string CH = "\00123456789abcdefghijklmnopqrstuvwxyz_";

        // El archivo del mod de coches se verifica por su SHA-256.
        const string SHA_COCHES = "15dc5452e7bac0079b7e383bc14b8f6849b0c0fa906a988e8c8f8822e9d172d7";
        /// <summary>
        /// Public and mutable: CocheInstalar reads it at call time, so a change takes effect on the
        /// next install.
        /// </summary>
        public static string UrlCoches = "http://203.0.113.10/camiones/melderia_coches.scs";

        /// <summary>
        /// File name written under Documents/&lt;game&gt;/mod; Info, EstadoCoche and CocheElegir
        /// look for this exact name.
        /// </summary>
        const string ARCHIVO_COCHES = "melderia_coches.scs";
        /// <summary>
        /// Written by ProfileCoche as the only active_mods entry; LlevaElMod recognises a profile
        /// by the substring before the '|'.
        /// </summary>
        const string ENTRADA_MOD = "melderia_coches|MeldeRia Coches";
        /// <summary>
        /// NombreNuevo appends it and NombreEsPropio requires it with an ordinal EndsWith, so case
        /// and the leading space both matter.
        /// </summary>
        const string SUFIJO_PERFIL = " Coche";
        /// <summary>
        /// With the six-character suffix this leaves 14 characters for the base name in
        /// NombreNuevo.
        /// </summary>
        const int MAX_NOMBRE_PERFIL = 20;
        /// <summary>
        /// Used as the HttpClient timeout; the timeout message divides it by 1000 and reports 60
        /// seconds.
        /// </summary>
        const int PLAZO_BAJADA_MS = 60000;
        /// <summary>
        /// 16 MiB cap on the buffered download; a larger body makes the request fail, which ends in
        /// the generic download error.
        /// </summary>
        const int TOPE_BAJADA = 16777216;

        /// <summary>
        /// Rows are [game model, display name, pack id]; CocheDe matches column 0 exactly against
        /// "alderix." + id, and Info looks up column 2 in PACKS_ETS2 without a check, so every pack
        /// id here must be a key there.
        /// </summary>
        public static readonly string[][] COCHES_ETS2 = new string[][]
        {
            new string[] { "alderix.golf", "Compacto", "alderix" },
            new string[] { "alderix.mustang15", "Deportivo", "alderix" },
            new string[] { "alderix.huracan", "Superdeportivo", "alderix" },
            new string[] { "alderix.berlina5", "Berlina deportiva", "alderix" },
            new string[] { "alderix.suvgrande", "SUV grande", "alderix" },
            new string[] { "alderix.berlinal", "Berlina de lujo", "alderix" },
            new string[] { "alderix.suvmedio", "SUV", "alderix" },
            new string[] { "alderix.clasico", "Berlina clásica", "alderix" },
            new string[] { "alderix.pickup", "Pickup", "alderix" },
            new string[] { "alderix.furgon", "Furgoneta", "alderix" },
            new string[] { "alderix.berlinagt", "Berlina GT", "alderix" },
        };

        /// <summary>
        /// The Steam appid is an empty string; the pattern is matched case-insensitively against
        /// .scs file names in the game folder and in Documents/&lt;game&gt;/mod.
        /// </summary>
        public static readonly Dictionary<string, string[]> PACKS_ETS2 = new Dictionary<string, string[]>
        {
            { "alderix", new string[] { "MeldeRia Coches", "", "^melderia_coches\\.scs$" } },
        };

        // Catálogos de coches por juego.
        //   Coches: [modelo del juego, nombre, id del pack] en el orden en que salen en la lista.
        //   Packs:  id de pack -> [nombre, appid de Steam, patrón del archivo].
        public class Catalogo
        {
            /// <summary>
            /// When true, Elegir accepts requests and Info marks owned vehicles as selectable; when
            /// false, Elegir refuses at once.
            /// </summary>
            public bool PermiteElegir; // el coche se elige entre los que tiene la partida
            /// <summary>
            /// When true, Info adds the mod status and the truck catalog to its result.
            /// </summary>
            public bool PorMod; // los coches los pone el mod de coches
            /// <summary>
            /// Defaults to empty so a Catalogo created by CatalogoDe for an unknown game reports no
            /// cars and no packs.
            /// </summary>
            public string[][] Coches = new string[0][];
            /// <summary>
            /// Keyed by pack id; Info indexes it with each car's pack id directly.
            /// </summary>
            public Dictionary<string, string[]> Packs = new Dictionary<string, string[]>();
        }

        // Camión del catálogo del mod: piezas (clase, ruta) y campos en hexadecimal por pieza.
        public class Camion
        {
            /// <summary>
            /// Compared with the id passed to CocheElegir, and preferred over a mod car with the
            /// same id by NombreDe, ListaCoche and ModeloDe.
            /// </summary>
            public string Id;
            public string Nombre;
            /// <summary>
            /// The model that Modelo extracts from data_path once the truck is fitted; PonerCoche
            /// compares against it in its final check.
            /// </summary>
            public string ModeloJuego;
            /// <summary>
            /// Pairs of [block class, data_path]; their order becomes the order of the vehicle's
            /// accessories.
            /// </summary>
            public string[][] Piezas;
            /// <summary>
            /// Parallel to Piezas by index: entry i holds hex overrides for piece i, and each hex
            /// string must decode to exactly as many bytes as the value it replaces.
            /// </summary>
            public List<Dictionary<string, string>> Campos;
        }

        // Catálogo: modelo del juego, nombre, id del pack.
        public static readonly string[][] COCHES_ATS = new string[][]
        {
            new string[] { "ford.mustang_67", "Ford Mustang Fastback 1967", "ford" },
            new string[] { "ford.f150", "Ford F-150 2023", "ford" },
            new string[] { "ford.bronco", "Ford Bronco 2023", "ford" },
            new string[] { "ford.victoria", "Ford Crown Victoria", "ford" },
            new string[] { "ram.1500", "RAM 1500 2025", "ramdodge" },
            new string[] { "dodge.charger", "Dodge Charger 1970", "ramdodge" },
            new string[] { "dodge.viper", "Dodge Viper 1996", "ramdodge" },
            new string[] { "dodge.challenger", "Dodge Challenger 2023", "ramdodge" },
        };

        /// <summary>
        /// The appid is handed to the UI; the second pattern accepts any .scs file starting with
        /// dlc_rt_ram or dlc_rt_dodge.
        /// </summary>
        public static readonly Dictionary<string, string[]> PACKS_ATS = new Dictionary<string, string[]>
        {
            { "ford", new string[] { "Road Trip: Ford Car Pack", "3793200", "^dlc_rt_ford\\.scs$" } },
            { "ramdodge", new string[] { "Road Trip: RAM & Dodge Car Pack", "3793190", "^dlc_rt_(ram|dodge).*\\.scs$" } },
        };

        /// <summary>
        /// Keyed by the game code passed to Info, Elegir and CatalogoDe; only these two codes have
        /// a catalog.
        /// </summary>
        public static readonly Dictionary<string, Catalogo> CATALOGOS = new Dictionary<string, Catalogo>
        {
            { "ats", new Catalogo { PermiteElegir = true, Coches = COCHES_ATS, Packs = PACKS_ATS } },
            { "ets2", new Catalogo { PorMod = true, Coches = COCHES_ETS2, Packs = PACKS_ETS2 } },
        };

        /// <summary>
        /// A null code is treated as "" and an unknown code gets a fresh empty Catalogo, so callers
        /// never receive null.
        /// </summary>
        static Catalogo CatalogoDe(string j)
        {
            // Holds the lookup result; TryGetValue leaves it null when the code is missing.
            Catalogo c;
            // Unknown codes fall back to a new Catalogo with both flags false and empty lists.
            return CATALOGOS.TryGetValue(j ?? "", out c) ? c : new Catalogo();
        }

        // El juego escribe el SII cifrado: cabecera, IV de 16 bytes en la posición 36 y,
        // desde la 56, datos AES-CBC con zlib dentro.
        static readonly byte[] CLAVE = { // los 32 bytes de la clave AES del formato
            0x2a, 0x5f, 0xcb, 0x17, 0x91, 0xd2, 0x2f, 0xb6, 0x02, 0x45, 0xb3, 0xd8, 0x36, 0x9e, 0xd0, 0xb2,
            0xc2, 0x73, 0x71, 0x56, 0x3f, 0xbf, 0x1f, 0x3c, 0x9e, 0xdf, 0x6b, 0x11, 0x82, 0x5a, 0x5d, 0x0a };

        // Tamaño (bytes) de cada tipo fijo del BSII.
        static readonly Dictionary<int, int> FIJO = new Dictionary<int, int>
        {
            {0x05,4}, {0x07,8}, {0x09,12}, {0x11,12}, {0x17,16}, {0x19,32}, {0x25,4}, {0x27,4},
            {0x29,2}, {0x2B,2}, {0x2F,4}, {0x31,8}, {0x33,8}, {0x35,1}, {0x37,4},
        };

        /// <summary>
        /// Reads a whole file with up to five attempts (i from 0 to 4) 400 ms apart, about 1.6 s of
        /// waiting in all, and shares ReadWrite and Delete so another process holding the file open
        /// does not block the read.
        /// </summary>
        static byte[] LeerFichero(string f)
        {
            // El juego puede tener la partida abierta o Steam sincronizándola:
            // se reintenta unos segundos antes de dar el error.
            for (int i = 0; ; i++)
            {
                // Each attempt opens the file afresh, so a file replaced between attempts is read
                // in its new state.
                try
                {
                    // The sharing flags let the read succeed while another process has the file
                    // open for writing or deletion.
                    using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        // The buffer is sized from the length at open time; if the file shrinks
                        // during the read, the loop stops short and the attempt counts as failed.
                        byte[] b = new byte[fs.Length];
                        // t counts bytes read so far; n is the size of the last chunk.
                        int t = 0, n;
                        while (t < b.Length && (n = fs.Read(b, t, b.Length - t)) > 0) t += n;
                        // Only a complete read returns; a short read falls through to the retry
                        // checks below.
                        if (t == b.Length) return b;
                    }
                }
                catch (IOException)
                {
                    // On the fifth attempt the original I/O exception is rethrown instead of
                    // retrying.
                    if (i >= 4) throw;
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied is retried in the same way and rethrown on the fifth attempt.
                    if (i >= 4) throw;
                }
                // Reached after a short read on the last attempt, or after an earlier failed
                // attempt; only the former throws here.
                if (i >= 4) throw new IOException("la partida está ocupada");
                // Waits before the next attempt; with five attempts there are at most four waits.
                Thread.Sleep(400);
            }
        }

        /// <summary>
        /// Returns the input unchanged unless it starts with "ScsC", so BSII and text saves pass
        /// through untouched and callers can always call it first.
        /// </summary>
        public static byte[] Descifrar(byte[] b)
        {
            // Inputs shorter than four bytes are also returned unchanged.
            if (b.Length < 4 || Encoding.ASCII.GetString(b, 0, 4) != "ScsC") return b; // texto (Text Format)
            // The IV comes from the 16 bytes at offset 36 of the encrypted file.
            byte[] iv = new byte[16];
            // Copies bytes 36 to 51 into the IV buffer.
            Array.Copy(b, 36, iv, 0, 16);
            // Aes.Create gives the platform implementation; it is disposed at the end of the
            // block.
            using (Aes a = Aes.Create())
            {
                // CBC with PKCS7 padding; wrong padding makes TransformFinalBlock throw, which the
                // callers turn into their error messages.
                a.Key = CLAVE; a.IV = iv; a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7;
                // Ciphertext runs from offset 56 to the end of the file.
                byte[] p = a.CreateDecryptor().TransformFinalBlock(b, 56, b.Length - 56);
                // DeflateStream reads raw deflate data, so the two-byte zlib header at the start
                // of the plaintext is skipped first.
                using (MemoryStream src = new MemoryStream(p, 2, p.Length - 2))
                using (DeflateStream z = new DeflateStream(src, CompressionMode.Decompress))
                using (MemoryStream o = new MemoryStream()) { z.CopyTo(o); return o.ToArray(); }
            }
        }

        /// <summary>
        /// Turns a 64-bit token into text, least significant base-38 digit first: 12 gives "b", and
        /// 12*38+11 gives "ab"; zero gives "".
        /// </summary>
        static string Cod(ulong v)
        {
            // Collects the characters as the digits are peeled off.
            StringBuilder s = new StringBuilder();
            // Each remainder selects a character from CH, then the value is divided by 38 until
            // nothing is left.
            while (v != 0) { s.Append(CH[(int)(v % 38)]); v /= 38; }
            // Returns the built text; for zero the loop never runs and the result is empty.
            return s.ToString();
        }

        /// <summary>
        /// Ord is set only for type 0x37 and maps each enum value to its name from the structure
        /// definition.
        /// </summary>
        class Campo { public int Tipo; public string Nombre; public Dictionary<uint, string> Ord; }
        /// <summary>
        /// Ini and Fin are byte offsets into the parsed buffer, Fin exclusive; Aplicar, PonerCoche
        /// and Reparar splice or copy values by these offsets.
        /// </summary>
        class Valor { public string Nombre; public int Tipo; public object V; public int Ini, Fin; }
        /// <summary>
        /// One record of the save: its struct name, its id and the byte span from its 4-byte struct
        /// id to the end of its last value.
        /// </summary>
        class Bloque
        {
            /// <summary>
            /// Tid is the struct id written back when a block is rebuilt; Ini and Fin mark the
            /// block's byte span.
            /// </summary>
            public string Tipo, Id; public uint Tid; public int Ini, Fin;
            /// <summary>
            /// Values in the order the definition lists them, which is also their order in the
            /// bytes.
            /// </summary>
            public List<Valor> Vals = new List<Valor>();
            /// <summary>
            /// Returns the first value with that name or null, so a missing field and a field whose
            /// value parsed as null look the same.
            /// </summary>
            public object this[string n] { get { Valor v = Vals.FirstOrDefault(x => x.Nombre == n); return v == null ? null : v.V; } }
            /// <summary>
            /// Unlike the indexer this returns the Valor itself, which carries the byte offsets
            /// needed for splicing.
            /// </summary>
            public Valor Campo(string n) { return Vals.FirstOrDefault(x => x.Nombre == n); }
        }
        /// <summary>
        /// Result of Leer: Defs maps struct id to name and fields; Bloques keeps file order, which
        /// PonerCoche relies on when it walks the buffer.
        /// </summary>
        class Bsii
        {
            /// <summary>
            /// A definition record seen again for the same id replaces the earlier one.
            /// </summary>
            public Dictionary<uint, Tuple<string, List<Campo>>> Defs = new Dictionary<uint, Tuple<string, List<Campo>>>();
            /// <summary>
            /// Filled in file order, so each block's Ini is larger than the previous block's.
            /// </summary>
            public List<Bloque> Bloques = new List<Bloque>();
            /// <summary>
            /// If two blocks share an id, the later one wins here.
            /// </summary>
            public Dictionary<string, Bloque> PorId = new Dictionary<string, Bloque>();
        }

        /// <summary>
        /// Parses a decrypted BSII buffer with one shared cursor p that all the local readers
        /// advance, so their calls must follow the byte order exactly. Each record starts with a
        /// struct id: 0 introduces a definition, any other value a block whose values follow in
        /// that definition's field order.
        /// </summary>
        static Bsii Leer(byte[] b)
        {
            // A text save starts with "SiiN" and is refused with a message telling the user to
            // change the vehicle in the game.
            if (b.Length >= 4 && Encoding.ASCII.GetString(b, 0, 4) == "SiiN")
                throw new Exception("la partida está en formato de texto (g_save_format 2): cambia el vehículo dentro del juego");
            // Anything that is not BSII after decryption is refused.
            if (b.Length < 8 || Encoding.ASCII.GetString(b, 0, 4) != "BSII") throw new Exception("la partida no es BSII");
            // The result object that the records are added to as they are parsed.
            Bsii s = new Bsii();
            // Parsing starts after the four magic bytes and the four bytes that follow them, which
            // are not read.
            int p = 8;
            // Reads four bytes at the cursor with BitConverter and advances it.
            Func<uint> u32 = () => { uint x = BitConverter.ToUInt32(b, p); p += 4; return x; };
            // Strings are a 32-bit byte length followed by UTF-8 bytes.
            Func<string> st = () => { int n = (int)u32(); string x = Encoding.UTF8.GetString(b, p, n); p += n; return x; };
            // Reads an id: a count byte, then either a 64-bit value when the count is 255, or that
            // many base-38 tokens joined by dots, so two tokens "ab" and "c" give "ab.c".
            Func<string> idv = () =>
            {
                // A count of 0 reads nothing more and yields "", which is how empty references
                // appear.
                int n = b[p++];
                // The 255 form becomes "_nameless." plus the value in lowercase hex, the form
                // IdBytes can encode again.
                if (n == 255) { ulong v = BitConverter.ToUInt64(b, p); p += 8; return "_nameless." + v.ToString("x"); }
                // Collects one decoded token per part of the id.
                List<string> r = new List<string>();
                // Each part is eight bytes decoded with Cod.
                for (int i = 0; i < n; i++) { r.Add(Cod(BitConverter.ToUInt64(b, p))); p += 8; }
                // The parts are joined with dots in the order they were read.
                return string.Join(".", r);
            };
            // Declared first and assigned after, so the lambda can call itself when it skips
            // arrays of fixed-size types.
            Func<int, Campo, object> val = null;
            // Reads one value of type t at the cursor and returns it, or null for types that are
            // only skipped; c supplies the enum table for type 0x37.
            val = (int t, Campo c) =>
            {
                // Variable-length types are handled here; everything else goes to the fixed-size
                // tables below.
                switch (t)
                {
                    // Type 0x01 is a single length-prefixed string.
                    case 0x01: return st();
                    // Type 0x02 is a 32-bit count followed by that many strings.
                    case 0x02: uint n1 = u32(); List<object> l1 = new List<object>(); for (uint i = 0; i < n1; i++) l1.Add(st()); return l1;
                    // Type 0x03 is one eight-byte token decoded with Cod.
                    case 0x03: ulong v3 = BitConverter.ToUInt64(b, p); p += 8; return Cod(v3);
                    // Type 0x04 is a count followed by eight-byte tokens.
                    case 0x04: uint n4 = u32(); List<object> l4 = new List<object>(); for (uint i = 0; i < n4; i++) { l4.Add(Cod(BitConverter.ToUInt64(b, p))); p += 8; } return l4;
                    // These three types hold a single id in the idv encoding.
                    case 0x3D: case 0x3B: case 0x39: return idv();
                    // These two types hold a count followed by ids, which is how accessories and
                    // vehicle lists arrive as List<object> of strings.
                    case 0x3C: case 0x3A: uint n3c = u32(); List<object> l3c = new List<object>(); for (uint i = 0; i < n3c; i++) l3c.Add(idv()); return l3c;
                    // Enum values are returned by name when the definition's table has them,
                    // otherwise as decimal text.
                    case 0x37: uint e = u32(); string eo; return c.Ord != null && c.Ord.TryGetValue(e, out eo) ? eo : e.ToString();
                }
                // Receives the byte size of a fixed-size type from FIJO.
                int z;
                // Fixed-size types always advance the cursor by their size; only a few are
                // decoded.
                if (FIJO.TryGetValue(t, out z))
                {
                    // Stays null for fixed types that are not decoded below.
                    object v = null;
                    // Only types 0x27 and 0x2F become uint, 0x25 int, 0x35 bool and 0x05 float;
                    // other fixed types come back as null, so code needing them reads the raw
                    // bytes through Ini and Fin.
                    if (t == 0x27 || t == 0x2F) v = BitConverter.ToUInt32(b, p);
                    else if (t == 0x25) v = BitConverter.ToInt32(b, p);
                    else if (t == 0x35) v = b[p] != 0;
                    else if (t == 0x05) v = BitConverter.ToSingle(b, p);
                    // The cursor moves by the table size whatever was decoded.
                    p += z; return v;
                }
                // Array de un tipo fijo: u32 del número de elementos y elementos de ese tipo.
                int z2;
                // An even type whose predecessor is a fixed type is an array of it: 0x06 with a
                // count of 2 consumes 4 + 2*4 = 12 bytes; element values are discarded.
                if (FIJO.TryGetValue(t - 1, out z2) && (t & 1) == 0)
                {
                    // Number of array elements that follow.
                    uint n = u32();
                    // Each element is read and dropped only to move the cursor past it.
                    for (uint i = 0; i < n; i++) val(t - 1, c);
                    // Arrays of fixed types always read as null.
                    return null;
                }
                // Any other type stops the whole parse, reporting the type and the cursor offset.
                throw new Exception("tipo BSII desconocido 0x" + t.ToString("x") + " en " + p);
            };
            // Records follow one another until the end of the buffer; data cut short makes
            // BitConverter throw.
            while (p < b.Length)
            {
                // Start offset of the record, kept as the block's Ini.
                int ini = p;
                // The struct id that opens every record.
                uint tid = u32();
                // Struct id 0 marks a definition record, not a block.
                if (tid == 0)
                {
                    // definición de estructura: byte de validez, id, nombre y campos
                    if (b[p++] != 0)
                    {
                        // Definition id and struct name, such as "player".
                        uint did = u32(); string dname = st();
                        // Fields of this definition in the order their values will appear.
                        List<Campo> camps = new List<Campo>();
                        // Fields are read until a zero type ends the list.
                        while (true)
                        {
                            // A zero field type ends the field list.
                            int ft = (int)u32(); if (ft == 0) break;
                            // Each field is a type followed by its name.
                            Campo c = new Campo { Tipo = ft, Nombre = st() };
                            // Enum fields carry their own table of value to name, which Aplicar
                            // later searches in reverse to write a mode.
                            if (ft == 0x37) { c.Ord = new Dictionary<uint, string>(); uint n = u32(); for (uint i = 0; i < n; i++) { uint ev = u32(); c.Ord[ev] = st(); } }
                            // Fields are kept in reading order.
                            camps.Add(c);
                        }
                        // Stores the definition under its id, replacing any earlier one.
                        s.Defs[did] = Tuple.Create(dname, camps);
                    }
                    // Definition records add no block and parsing continues with the next record.
                    continue;
                }
                // Receives the definition the block refers to.
                Tuple<string, List<Campo>> def;
                // A block that refers to a definition not yet seen stops the parse.
                if (!s.Defs.TryGetValue(tid, out def)) throw new Exception("estructura " + tid + " sin definir");
                // The block's own id follows its struct id, before the values.
                Bloque bl = new Bloque { Tipo = def.Item1, Id = idv(), Tid = tid, Ini = ini };
                // Values are read in the definition's field order.
                foreach (Campo c in def.Item2)
                {
                    // vi marks where the value starts, so Ini..Fin covers exactly its bytes.
                    int vi = p; object v = val(c.Tipo, c);
                    // Fin is the cursor after the read, one past the value's last byte.
                    bl.Vals.Add(new Valor { Nombre = c.Nombre, Tipo = c.Tipo, V = v, Ini = vi, Fin = p });
                }
                // The block ends where its last value ends.
                bl.Fin = p;
                // Blocks are kept in file order.
                s.Bloques.Add(bl);
                // Indexes the block by id so references can be followed.
                s.PorId[bl.Id] = bl;
            }
            // Returns the parsed save.
            return s;
        }

        /// <summary>
        /// Encodes an id for writing, the inverse of idv for two forms only: empty gives the single
        /// byte 0, and "_nameless.1a2b" gives 0xFF followed by the eight bytes of 0x1a2b. Token ids
        /// throw, so edits can only point at nameless blocks.
        /// </summary>
        static byte[] IdBytes(string id)
        {
            // A null id is written as empty too.
            if (string.IsNullOrEmpty(id)) return new byte[] { 0x00 };
            // Any id other than a nameless one is refused.
            if (!id.StartsWith("_nameless.")) throw new Exception("id no soportado: " + id);
            // One marker byte plus the eight bytes of the value.
            byte[] b = new byte[9]; b[0] = 0xFF;
            // Character 10 is just past "_nameless.", so the rest is parsed as hexadecimal.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt64(id.Substring(10), 16)), 0, b, 1, 8);
            // Returns the nine encoded bytes.
            return b;
        }

        // ---- perfiles y partidas ----

        // Raíces posibles de perfiles: la nube de Steam (userdata/<cuenta>/<appid>/remote/profiles)
        // y la carpeta Documentos/<juego> (profiles y steam_profiles).
        // SteamPrueba y DocsPrueba sustituyen las carpetas de Steam y Documentos.
        public static string DocsPrueba = null;
        public static string SteamPrueba = null;
        /// <summary>
        /// Lists candidate profile roots: one per Steam account under userdata for this appid, then
        /// Documents/&lt;game&gt;/profiles and steam_profiles. The Where is lazy, so existence is
        /// checked when the result is enumerated.
        /// </summary>
        static IEnumerable<string> RaicesPerfiles(string appid, string carpetaDocs)
        {
            // Steam roots are added first, the Documents roots after them.
            List<string> raices = new List<string>();
            // Any failure while reading the registry or listing accounts is swallowed, leaving
            // only the Documents roots.
            try
            {
                // With SteamPrueba set no registry key is opened; a null resource in using is
                // allowed.
                using (RegistryKey k = SteamPrueba != null ? null : Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam"))
                {
                    // The SteamPrueba value takes precedence over the registry path.
                    string st = SteamPrueba ?? (k == null ? null : Convert.ToString(k.GetValue("SteamPath")));
                    // Existence is checked on the path as read, while accounts are listed after
                    // forward slashes are turned into backslashes.
                    if (!string.IsNullOrEmpty(st) && Directory.Exists(Path.Combine(st, "userdata")))
                        foreach (string cu in Directory.GetDirectories(Path.Combine(st.Replace('/', '\\'), "userdata")))
                            raices.Add(Path.Combine(cu, appid, "remote", "profiles"));
                }
            }
            catch { }
            // The game's folder under Documents, or under DocsPrueba when set.
            string docs = Docs(carpetaDocs);
            // The local profiles root.
            raices.Add(Path.Combine(docs, "profiles"));
            // The Steam profiles root kept under Documents.
            raices.Add(Path.Combine(docs, "steam_profiles"));
            // Only roots that exist are returned.
            return raices.Where(Directory.Exists);
        }

        // Carpeta del juego en Documentos.
        static string Docs(string carpetaDocs)
        {
            // SpecialFolder.Personal is the user's Documents folder.
            return Path.Combine(DocsPrueba ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal), carpetaDocs);
        }

        // La partida en la que juegas: la más reciente de todos los perfiles de la cuenta.
        class Partida { public string Perfil, Carpeta; public DateTime Fecha; }
        /// <summary>
        /// Scans every root, profile and save slot that has a game.sii and keeps the one with the
        /// latest FechaPartida; multiplayer backups count too, ties keep the first found, and null
        /// means no save at all.
        /// </summary>
        static Partida Ultima(string appid, string carpetaDocs)
        {
            // The best candidate found so far.
            Partida mejor = null;
            // Every existing profile root is scanned.
            foreach (string raiz in RaicesPerfiles(appid, carpetaDocs))
                foreach (string perf in Directory.GetDirectories(raiz))
                {
                    // Each profile keeps its saves under a save folder.
                    string save = Path.Combine(perf, "save");
                    // Profiles without a save folder are skipped.
                    if (!Directory.Exists(save)) continue;
                    // Each subfolder of save is one save slot.
                    foreach (string p in Directory.GetDirectories(save))
                    {
                        // Only slots with a game.sii count as saves.
                        string fich = Path.Combine(p, "game.sii");
                        // A slot without game.sii is skipped.
                        if (!File.Exists(fich)) continue;
                        // The save time comes from info.sii when it can be read.
                        DateTime f = FechaPartida(p);
                        // Strictly later replaces, so the first of several equal times stays.
                        if (mejor == null || f > mejor.Fecha) mejor = new Partida { Perfil = perf, Carpeta = p, Fecha = f };
                    }
                }
            // Null when no profile has a save.
            return mejor;
        }

        // Cuándo se guardó la partida: file_time de info.sii (segundos desde 1970). Sin él vale
        // la fecha del archivo game.sii.
        static DateTime FechaPartida(string carpeta)
        {
            // Any failure reading or parsing info.sii falls back to the write time, so the result
            // is always UTC either way.
            try
            {
                // info.sii is decrypted when needed and searched as text; a binary file will not
                // match the pattern.
                string txt = Encoding.UTF8.GetString(Descifrar(LeerFichero(Path.Combine(carpeta, "info.sii"))));
                // Takes the first line starting with file_time and a run of digits.
                Match m = Regex.Match(txt, @"(?m)^\s*file_time:\s*(\d+)");
                // Seconds since 1970 UTC.
                if (m.Success) return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(m.Groups[1].Value));
            }
            catch { }
            // Fallback: the last write time of game.sii in UTC.
            return File.GetLastWriteTimeUtc(Path.Combine(carpeta, "game.sii"));
        }

        // El juego guarda cada perfil en una carpeta en hexadecimal del nombre en UTF-8.
        static string NombrePerfil(string perfil)
        {
            // The folder name holds the profile name as hex of its UTF-8 bytes: "4162" gives "Ab".
            string hex = Path.GetFileName(perfil);
            // Any conversion failure makes the method return the folder name as it is.
            try
            {
                // Pairs of characters are read as bytes; with an odd length the last character is
                // ignored.
                byte[] b = Enumerable.Range(0, hex.Length / 2)
                    .Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
                // The bytes are decoded as UTF-8 into the profile name.
                return Encoding.UTF8.GetString(b);
            }
            catch { return hex; }
        }

        /// <summary>
        /// Follows vehicle id, then its accessories, to the first accessory whose data_path
        /// matches; "/def/vehicle/car/ford.f150/data.sii" gives tipo "car" and "ford.f150". Returns
        /// null when the id is empty or unknown, or no accessory matches.
        /// </summary>
        static string Modelo(Bsii s, string vid, out string tipo)
        {
            // tipo stays null whenever no model is found.
            tipo = null;
            // Receives the vehicle block.
            Bloque v;
            // An empty or unknown vehicle id gives null.
            if (string.IsNullOrEmpty(vid) || !s.PorId.TryGetValue(vid, out v)) return null;
            // el modelo del juego cuelga del accesorio cuyo data_path apunta a /def/vehicle/<tipo>/<modelo>/data.sii
            List<object> acs = v["accessories"] as List<object>;
            // A vehicle whose accessories did not parse as a list has no model.
            if (acs == null) return null;
            // Accessory ids are strings as produced by idv.
            foreach (string aid in acs)
            {
                // Receives the accessory block.
                Bloque a;
                // Dangling accessory ids are skipped.
                if (!s.PorId.TryGetValue(aid, out a)) continue;
                // A missing data_path is treated as "" and cannot match.
                Match m = Regex.Match(Convert.ToString(a["data_path"] ?? ""), @"^/def/vehicle/(truck|car|bus)/([^/]+)/data\.sii$");
                // Accessories other than the model's data file are skipped.
                if (!m.Success) continue;
                // Group 1 is the vehicle kind: truck, car or bus.
                tipo = m.Groups[1].Value;
                // Group 2 is the model folder name.
                return m.Groups[2].Value;
            }
            // No accessory names a model.
            return null;
        }

        /// <summary>
        /// Builds a display name: cars and "alderix." models are first looked up by prefix in every
        /// catalog; otherwise the brand map and the rest of the model are used, so
        /// "volvo.fh16_2012" gives "Volvo FH16 2012" and "abc.x" gives "Abc X". A null model gives
        /// "?".
        /// </summary>
        public static string NombreModelo(string tipo, string modelo)
        {
            // Shown when Modelo found nothing.
            if (modelo == null) return "?";
            // los coches del mod llevan modelo alderix.*, aunque van como camiones
            if (tipo == "car" || modelo.StartsWith("alderix."))
            {
                // se busca en todos los catálogos
                string[] c = CATALOGOS.Values.SelectMany(k => k.Coches).FirstOrDefault(x => modelo.StartsWith(x[0]));
                // Prefix matching lets a variant of a catalog model take the catalog name.
                if (c != null) return c[1];
            }
            // modelos de TruckersMP
            if (modelo.StartsWith("tmp.")) return "Camión de TruckersMP";
            // Both spellings map to the same brand name.
            Dictionary<string, string> mk = new Dictionary<string, string>
            {
                {"daf","DAF"},{"man","MAN"},{"mercedes","Mercedes-Benz"},{"volvo","Volvo"},
                {"scania","Scania"},{"renault","Renault"},{"iveco","Iveco"},{"kenworth","Kenworth"},
                {"peterbilt","Peterbilt"},{"freightliner","Freightliner"},{"intnational","International"},
                {"international","International"},{"mack","Mack"},{"westernstar","Western Star"},
                {"ford","Ford"},{"dodge","Dodge"},{"ram","RAM"},
            };
            // Splits at the first dot only, so further dots stay in the model part.
            string[] p = modelo.Split(new char[] { '.' }, 2);
            // Unknown brands get their first letter capitalised; an empty brand stays empty.
            string marca; if (!mk.TryGetValue(p[0], out marca)) marca = p[0].Length > 0 ? char.ToUpper(p[0][0]) + p[0].Substring(1) : p[0];
            // The model part has underscores turned into spaces and is uppercased.
            string co = p.Length > 1 ? p[1].Replace('_', ' ').ToUpperInvariant() : "";
            // Trim drops the space left when the model part is empty.
            return (marca + " " + co).Trim();
        }

        /// <summary>
        /// Cleans license_plate for display: text from the first '|' is dropped and markup tags
        /// become spaces, so "&lt;offset&gt;AB 123|x" gives "AB 123"; an unknown vehicle gives "".
        /// </summary>
        static string Matricula(Bsii s, string vid)
        {
            // Receives the vehicle block.
            Bloque v;
            // An unknown vehicle has no plate.
            if (!s.PorId.TryGetValue(vid, out v)) return "";
            // A missing plate is treated as "".
            string mat = Convert.ToString(v["license_plate"] ?? "");
            mat = Regex.Replace(mat, @"\|.*$", ""); // quita lo que va tras '|'
            // Tags become spaces, double spaces are replaced in one pass and the result is
            // trimmed.
            return Regex.Replace(mat, "<[^>]*>", " ").Replace("  ", " ").Trim();
        }

        // Resumen para la pestaña: lo que hay en tu partida, tus vehículos, el catálogo del juego
        // y tus packs (con su appid de Steam).
        public static object Info(string j, string appid, string carpetaDocs, string carpetaJuego, bool abierto)
        {
            // Builds the tab's data in steps: catalog flags, packs found on disk, then the latest
            // save's state and owned vehicles. Failures while reading the save are stored as
            // errorPartida and the rest of the result is still returned.
            Catalogo cat = CatalogoDe(j);
            // Base fields that do not depend on the save.
            Dictionary<string, object> r = new Dictionary<string, object>
            {
                { "ok", true },
                { "juego", j },
                { "abierto", abierto },
                { "tieneCoches", cat.Coches.Length > 0 },
                { "permiteElegir", cat.PermiteElegir },
            };
            // One entry per pack of the catalog.
            List<object> packs = new List<object>();
            // archivos .scs de la carpeta del juego y de Documentos/mod
            Dictionary<string, bool> packOk = new Dictionary<string, bool>();
            // Games without packs skip the file scan.
            if (cat.Packs.Count > 0)
            {
                // Only top-level .scs files of the game folder and Documents/<game>/mod are
                // considered; a null or missing folder is skipped.
                string[] dlcs = new string[] { carpetaJuego, Path.Combine(Docs(carpetaDocs), "mod") }
                    .Where(c => c != null && Directory.Exists(c))
                    .SelectMany(c => Directory.GetFiles(c, "*.scs")).Select(Path.GetFileName).ToArray();
                // Each pack is checked against the file names found.
                foreach (KeyValuePair<string, string[]> kv in cat.Packs)
                {
                    // A pack counts as installed when any file name matches its pattern, ignoring
                    // case.
                    bool enc = dlcs.Any(f => Regex.IsMatch(f, kv.Value[2], RegexOptions.IgnoreCase));
                    // Remembered for the catalog entries built at the end.
                    packOk[kv.Key] = enc;
                    // Pack entry with id, name, appid and install state.
                    packs.Add(new Dictionary<string, object> { { "id", kv.Key }, { "nombre", kv.Value[0] }, { "appid", kv.Value[1] }, { "instalado", enc } });
                }
            }
            // Empty when the game has no packs.
            r["packs"] = packs;
            // True only when the game folder is known and exists.
            r["juegoInstalado"] = carpetaJuego != null && Directory.Exists(carpetaJuego);

            // Owned vehicles for the list.
            List<object> vehs = new List<object>();
            // Models the player owns; the catalog marks a car as owned when one of these starts
            // with its model.
            HashSet<string> tengo = new HashSet<string>();
            // Save-reading errors below end up in errorPartida.
            try
            {
                // The most recent save of any profile.
                Partida p = Ultima(appid, carpetaDocs);
                // No save at all is reported with its own flag.
                if (p == null) { r["sinPartida"] = true; }
                else
                {
                    // Reads, decrypts and parses the save's game.sii.
                    Bsii s = Leer(Descifrar(LeerFichero(Path.Combine(p.Carpeta, "game.sii"))));
                    // First throws when there is no player block, which is reported as
                    // errorPartida.
                    Bloque pj = s.Bloques.First(x => x.Tipo == "player");
                    // A missing mode is shown as truck.
                    string modo = Convert.ToString(pj["assigned_vehicles_mode"] ?? "truck");
                    // Id of the block that holds the assigned vehicle.
                    string vmc = Convert.ToString(pj["assigned_vehicles"] ?? "");
                    // Receives the blocks looked up from the player's references.
                    Bloque vm;
                    // el vehículo asignado ahora
                    string vidTruck = s.PorId.TryGetValue(vmc, out vm) ? Convert.ToString(vm["vehicle"] ?? "") : "";
                    // Owned vehicle slots; the first is the truck slot Aplicar uses.
                    List<object> mis = pj["my_vehicles"] as List<object> ?? new List<object>();
                    // el vehículo del primero de tus vehículos propios
                    string vidMio = mis.Count > 0 && s.PorId.TryGetValue(Convert.ToString(mis[0]), out vm)
                                    ? Convert.ToString(vm["vehicle"] ?? "") : "";
                    // Either kind of job in progress makes every vehicle unselectable.
                    bool trabajo = !string.IsNullOrEmpty(Convert.ToString(pj["current_job"] ?? ""))
                                   || !string.IsNullOrEmpty(Convert.ToString(pj["current_car_job"] ?? ""));
                    // Profile name decoded from its folder.
                    r["perfil"] = NombrePerfil(p.Perfil);
                    // Name of the save slot folder.
                    r["partida"] = Path.GetFileName(p.Carpeta);
                    // Shown in local time as day-month hour:minute.
                    r["fecha"] = p.Fecha.ToLocalTime().ToString("dd-MM HH:mm");
                    // Raw mode value from the save.
                    r["modo"] = modo;
                    // True while a job is in progress.
                    r["trabajo"] = trabajo;
                    // vehículo asignado actual
                    string mo = Modelo(s, vidTruck, out string tipoM);
                    // The "kind:model" form is the same key Elegir expects as clave.
                    r["actual"] = mo == null ? "" : (tipoM + ":" + mo);
                    // Display name of the assigned vehicle.
                    r["actualNombre"] = NombreModelo(tipoM, mo);
                    // tus vehículos: dentro del juego solo se elige entre los que ya tienes
                    HashSet<string> vistos = new HashSet<string>();
                    // Cars are listed before trucks.
                    foreach (Tuple<string, string> sec in new Tuple<string, string>[]
                        { Tuple.Create("cars", "car"), Tuple.Create("trucks", "truck") })
                    foreach (object vo in (pj[sec.Item1] as List<object>) ?? new List<object>())
                    {
                        // Vehicles whose model cannot be found are left out.
                        string mod = Modelo(s, Convert.ToString(vo), out _);
                        // Skips vehicles with no model.
                        if (mod == null) continue;
                        // Key in the "kind:model" form Elegir expects.
                        string clave = sec.Item2 + ":" + mod;
                        // Only the first vehicle of each kind and model is listed.
                        if (!vistos.Add(clave)) continue;
                        // Marks the model as owned for the catalog.
                        tengo.Add(mod);
                        // Looked up again for the odometer.
                        Bloque vb; s.PorId.TryGetValue(Convert.ToString(vo), out vb);
                        // Any odometer that did not parse as uint shows 0.
                        uint km = vb != null && vb["odometer"] is uint ? (uint)vb["odometer"] : 0;
                        // seleccionable: el juego deja elegir, y es un coche (con 3 vehículos propios) o tu camión
                        bool elegible = cat.PermiteElegir && (sec.Item2 == "car" ? mis.Count > 2 : Convert.ToString(vo) == vidMio);
                        // seleccionable needs no job: a car also needs at least three owned slots,
                        // since Aplicar writes into slot 3, and a truck must be the one in the
                        // first owned slot.
                        vehs.Add(new Dictionary<string, object> {
                            {"id", clave}, {"tipo", sec.Item2}, {"modelo", mod},
                            {"nombre", NombreModelo(sec.Item2, mod)}, {"matricula", Matricula(s, Convert.ToString(vo))}, {"km", km},
                            {"activo", Convert.ToString(vo) == vidTruck},
                            {"seleccionable", elegible && !trabajo}
                        });
                    }
                    // An assigned vehicle the player does not own is added as the company's,
                    // active but not selectable.
                    if (mo != null && !vistos.Contains(Convert.ToString(r["actual"])))
                        vehs.Add(new Dictionary<string, object> {
                            {"id", r["actual"]}, {"tipo", tipoM}, {"modelo", mo},
                            {"nombre", NombreModelo(tipoM, mo) + " (de la empresa)"}, {"matricula", Matricula(s, vidTruck)}, {"km", 0},
                            {"activo", true}, {"seleccionable", false}
                        });
                }
            }
            catch (Exception ex) { r["errorPartida"] = ex.Message; }
            // Empty when the save could not be read.
            r["vehiculos"] = vehs;
            // Every car's pack id must be a key of Packs, since it is indexed directly here,
            // outside the try.
            if (cat.Coches.Length > 0)
                r["catalogo"] = cat.Coches.Select(c => (object)new Dictionary<string, object> {
                    {"modelo", c[0]}, {"nombre", c[1]}, {"pack", c[2]}, {"appid", cat.Packs[c[2]][1]},
                    {"packInstalado", packOk.ContainsKey(c[2]) && packOk[c[2]]},
                    {"tengo", tengo.Any(t => t.StartsWith(c[0]))}
                }).ToList();
            // Only for games whose cars come from the mod: mod status plus [id, name, model] for
            // each catalog truck.
            if (cat.PorMod) { r["modCoche"] = EstadoCoche(carpetaDocs); r["camionesCat"] = Camiones().Select(c => (object)new object[] { c.Id, c.Nombre, c.ModeloJuego }).ToList(); }
            // The whole result goes back to the caller.
            return r;
        }

        /// <summary>
        /// Checks run in order: clave format, catalog support, game closed, latest save. The save
        /// is edited first, and only if that succeeds is the newest multiplayer backup edited too;
        /// the backup's result is ignored.
        /// </summary>
        public static object Elegir(string j, string appid, string carpetaDocs, string clave, string proceso)
        {
            // Accepts "car:" or "truck:" plus 1 to 40 characters from lowercase letters, digits,
            // '_' and '.', for example "car:ford.f150".
            Match cm = Regex.Match(clave ?? "", @"^(car|truck):([a-z0-9_.]{1,40})$");
            // Any other clave is refused.
            if (!cm.Success) return Err("vehículo no válido");
            // Games without PermiteElegir are refused here.
            if (!CatalogoDe(j).PermiteElegir) return Err("En este juego el vehículo se cambia dentro del juego.");
            // The game would overwrite the save on exit.
            if (JuegoAbierto(proceso))
                return Err("Cierra el juego antes: reescribe la partida al salir.");
            // The save to edit.
            Partida pa;
            // Any failure while scanning profiles becomes a message.
            try { pa = Ultima(appid, carpetaDocs); }
            catch (Exception ex) { return Err("No se pudo leer tus partidas (" + ex.Message + ")."); }
            // No save in any profile.
            if (pa == null) return Err("No hay partida: abre el juego y crea tu perfil primero.");
            // la partida que usas + la copia de respaldo de convoy más reciente
            List<string> objetivos = new List<string> { pa.Carpeta };
            // Errors while looking for backups are ignored and only the save is edited.
            try
            {
                // Backups of this profile with a game.sii, newest first by FechaPartida.
                string[] copias = Directory.GetDirectories(Path.Combine(pa.Perfil, "save"), "multiplayer_backup*")
                    .Where(d => File.Exists(Path.Combine(d, "game.sii")))
                    .OrderByDescending(FechaPartida).ToArray();
                // The latest save may itself be a backup; it is then not added twice.
                if (copias.FirstOrDefault() is string c && !string.Equals(c, pa.Carpeta, StringComparison.OrdinalIgnoreCase))
                    objetivos.Insert(0, c);
            }
            catch { }
            // primero la de verdad (si esta falla no se toca ninguna otra), luego las copias
            string hecho = Aplicar(Path.Combine(pa.Carpeta, "game.sii"), cm.Groups[1].Value, cm.Groups[2].Value, proceso);
            // Aplicar's failures start with "ERROR " (six characters), which is cut off for the
            // user.
            if (hecho.StartsWith("ERROR")) return Err(hecho.Substring(6));
            // Backups are edited after the save; their results are discarded.
            foreach (string c in objetivos.Where(d => d != pa.Carpeta))
                Aplicar(Path.Combine(c, "game.sii"), cm.Groups[1].Value, cm.Groups[2].Value, proceso);
            // Success reports Aplicar's text, profile name and slot.
            return new Dictionary<string, object> { { "ok", true }, { "hecho", hecho }, { "perfil", NombrePerfil(pa.Perfil) }, { "partida", Path.GetFileName(pa.Carpeta) } };
        }

        // Mientras el juego esté abierto no se toca NADA: al salir reescribe la partida
        // desde memoria (perderías el cambio).
        static bool JuegoAbierto(string proceso)
        {
            // Matches the process name without extension; a null or empty name, or any failure
            // while listing processes, counts as closed.
            try { return !string.IsNullOrEmpty(proceso) && Process.GetProcessesByName(proceso).Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Returns a message, with failures prefixed "ERROR ". Edits are gathered as (start, end,
        /// new bytes) over whole values, applied from the end backwards, and the result is parsed
        /// and checked before anything is written.
        /// </summary>
        static string Aplicar(string fichero, string tipo, string modelo, string proceso)
        {
            // Any exception becomes an "ERROR" text saying nothing was touched.
            try
            {
                // orig is kept for EscribirPartida's backup decision; body is what gets parsed and
                // edited.
                byte[] orig = LeerFichero(fichero), body = Descifrar(orig);
                // Offsets in s refer to body.
                Bsii s = Leer(body);
                // The player block holds the mode, the jobs and the vehicle lists.
                Bloque pj = s.Bloques.First(x => x.Tipo == "player");
                // A job in progress blocks the switch.
                if (!string.IsNullOrEmpty(Convert.ToString(pj["current_job"] ?? "")) ||
                    !string.IsNullOrEmpty(Convert.ToString(pj["current_car_job"] ?? "")))
                    return "ERROR Tienes un trabajo en curso: termínalo o cancélalo en el juego antes de cambiar de vehículo.";
                // Owned vehicle slots.
                List<object> mis0 = pj["my_vehicles"] as List<object> ?? new List<object>();
                // Holds the assigned-vehicle block.
                Bloque player;
                // Without it there is nothing to switch.
                if (!s.PorId.TryGetValue(Convert.ToString(pj["assigned_vehicles"] ?? ""), out player))
                    return "ERROR la partida no tiene vehículo asignado";
                // The currently assigned model and kind.
                string tipoAct, modeloAct = Modelo(s, Convert.ToString(player["vehicle"] ?? ""), out tipoAct);
                // Already in that mode with that model: success without writing.
                if (Convert.ToString(pj["assigned_vehicles_mode"]) == tipo && modeloAct == modelo)
                    return (tipo == "car" ? "Car Mode con " : "Truck Mode con ") + NombreModelo(tipo, modelo);
                // Car mode writes owned slot 3 and truck mode slot 1, so at least 3 or 1 slots are
                // needed.
                if (mis0.Count < (tipo == "car" ? 3 : 1)) return "ERROR esta partida no admite ese modo";

                // Edits as (start, end, new bytes) offsets into body.
                List<Tuple<int, int, byte[]>> cambios = new List<Tuple<int, int, byte[]>>();
                // Records the replacement of one whole value; a missing field throws, and the new
                // bytes must be a valid encoding of that field's type.
                Action<Bloque, string, byte[]> poner = (bl, campo, raw) =>
                {
                    // Finds the value with its byte offsets.
                    Valor v = bl.Campo(campo);
                    // A missing field aborts the whole edit before anything is written.
                    if (v == null) throw new Exception("falta " + campo);
                    // The value's whole span is replaced.
                    cambios.Add(Tuple.Create(v.Ini, v.Fin, raw));
                };

                // vehículos propios: el primero (camión) y el tercero (coche)
                Bloque a0 = s.PorId[Convert.ToString(mis0[0])];
                // Slot 3 (index 2) is only needed for car mode; a missing block makes the indexer
                // throw, which is caught.
                Bloque a1 = tipo == "car" ? s.PorId[Convert.ToString(mis0[2])] : null;
                // coche a usar: el que tengas en tu partida
                string destino = null;
                // Car mode uses a car the save already owns.
                if (tipo == "car")
                {
                    foreach (string vo in (pj["cars"] as List<object>) ?? new List<object>())
                        if (Modelo(s, vo, out _) == modelo) { destino = vo; break; }
                    // Only cars already in the save can be used.
                    if (destino == null) return "ERROR No tienes ese coche en tu partida: cómpralo en un concesionario de coches del juego.";
                    // Both owned slot 3 and the assigned record point at the chosen car; IdBytes
                    // throws for non-nameless ids.
                    poner(a1, "vehicle", IdBytes(destino));
                    // The assigned record is pointed at the same car.
                    poner(player, "vehicle", IdBytes(destino));
                }
                else
                {
                    // camión: el de tu primer vehículo propio
                    destino = Convert.ToString(a0["vehicle"] ?? "");
                    // Truck mode accepts only the truck in the first owned slot whose model
                    // matches.
                    if (string.IsNullOrEmpty(destino) || Modelo(s, destino, out _) != modelo)
                        return "ERROR Ese camión no es el tuyo (los de tus garajes los llevan tus conductores): cámbialo en el juego.";
                    // The assigned record is pointed at that truck.
                    poner(player, "vehicle", IdBytes(destino));
                    // The assigned record's placement bytes are copied as they are into slot 1, so
                    // both records agree on where the vehicle stands.
                    Valor lugar = player.Campo("stored_vehicle_placement");
                    // Buffer the size of the placement value.
                    byte[] lr = new byte[lugar.Fin - lugar.Ini];
                    // The bytes come from the unedited body.
                    Array.Copy(body, lugar.Ini, lr, 0, lr.Length);
                    // Slot 1 receives the same placement bytes.
                    poner(a0, "stored_vehicle_placement", lr);
                    poner(a0, "stored_vehicle_city", new byte[] { 0x00 });   // `token` vacío
                    // The country field is emptied in the same way as the city.
                    poner(a0, "stored_vehicle_country", new byte[] { 0x00 });
                }

                // modos: código del enum según la tabla de la definición de player
                KeyValuePair<uint, Tuple<string, List<Campo>>> plDef = s.Defs.First(d => d.Value.Item1 == "player");
                // Both mode fields get the same value.
                foreach (string campo in new string[] { "my_vehicles_mode", "assigned_vehicles_mode" })
                {
                    // The field's definition holds the enum table.
                    Campo c = plDef.Value.Item2.First(x => x.Nombre == campo);
                    // Reverse lookup in the definition's table: if it maps 1 to "car", code 1 is
                    // written as four bytes; a missing name throws.
                    uint code = c.Ord.First(e => e.Value == tipo).Key;
                    // Each mode is written as its four-byte code.
                    poner(pj, campo, BitConverter.GetBytes(code));
                }

                // cambios ordenados de atrás adelante para no mover los posteriores
                List<byte> w = new List<byte>(body);
                // Largest start first: with edits at 100..108 and 40..41, changing 100 first
                // leaves offset 40 valid.
                foreach (Tuple<int, int, byte[]> c in cambios.OrderByDescending(x => x.Item1)) { w.RemoveRange(c.Item1, c.Item2 - c.Item1); w.InsertRange(c.Item1, c.Item3); }
                // The edited body.
                byte[] res = w.ToArray();
                // la comprobación sobre el resultado ANTES de escribir nada en disco
                Bsii r = Leer(res);
                // The player block of the edited save.
                Bloque prj = r.Bloques.First(x => x.Tipo == "player");
                // Follows the new assigned record to its vehicle and model.
                string modN = Modelo(r, Convert.ToString(r.PorId[Convert.ToString(prj["assigned_vehicles"])]["vehicle"]), out tipoAct);
                // The check must find the requested mode and model.
                if (Convert.ToString(prj["assigned_vehicles_mode"]) != tipo || modN != modelo)
                    return "ERROR la comprobación de la partida no cuadra: no se ha tocado nada";

                // EscribirPartida returns null on success, which becomes the success text.
                return EscribirPartida(fichero, orig, res, proceso)
                    ?? ((tipo == "car" ? "Car Mode con " : "Truck Mode con ") + NombreModelo(tipo, modelo));
            }
            catch (Exception ex) { return "ERROR no se pudo preparar la partida (" + ex.Message + "): no se ha tocado"; }
        }

        // copia de seguridad y reemplazo con reintentos (el juego puede tener la partida abierta)
        static string EscribirPartida(string fichero, byte[] orig, byte[] res, string proceso)
        {
            // For an encrypted original the backup is overwritten every time; otherwise it is made
            // only once. The written body is decrypted BSII, so after the first edit the file no
            // longer starts with "ScsC" and the backup keeps the pre-edit copy.
            if (Encoding.ASCII.GetString(orig, 0, 4) == "ScsC" || !File.Exists(fichero + ".antes-misania"))
                File.Copy(fichero, fichero + ".antes-misania", true);
            // The temporary file sits next to the save on the same volume.
            string tmp = fichero + ".misania-tmp";
            // The result is written in full before the swap.
            File.WriteAllBytes(tmp, res);
            // El juego puede haberse abierto mientras se preparaba: si escribiéramos ahora, al salir
            // reescribiría su copia en memoria y perderíamos el cambio.
            if (JuegoAbierto(proceso)) { File.Delete(tmp); return "ERROR Se ha abierto el juego mientras se preparaba la partida: no se ha tocado."; }
            // Up to five attempts, 500 ms apart.
            for (int i = 0; ; i++)
            {
                // A null backup name just swaps the temporary file in.
                try { File.Replace(tmp, fichero, null); break; }
                catch (IOException)
                {
                    // After five failures the temporary file is removed and an "ERROR" text is
                    // returned.
                    if (i >= 4) { try { File.Delete(tmp); } catch { } return "ERROR La partida está ocupada (¿Steam sincronizando?): no se ha tocado, vuelve a intentarlo."; }
                    // Waits before trying again.
                    Thread.Sleep(500);
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied is handled the same way.
                    if (i >= 4) { try { File.Delete(tmp); } catch { } return "ERROR La partida está ocupada (¿Steam sincronizando?): no se ha tocado, vuelve a intentarlo."; }
                    // Same wait as for I/O errors.
                    Thread.Sleep(500);
                }
            }
            // Null means written.
            return null;
        }

        /// <summary>
        /// Every failure result has ok false and an error text.
        /// </summary>
        static Dictionary<string, object> Err(string t) { return new Dictionary<string, object> { { "ok", false }, { "error", t } }; }

        /// <summary>
        /// Lowercase hex digest, the same form as SHA_COCHES.
        /// </summary>
        static string Sha256De(byte[] b)
        {
            // The hash object is disposed after one digest.
            using (SHA256 h = SHA256.Create())
                return string.Concat(h.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        // Coche del catálogo del mod por su id (alderix.<id>).
        static string[] CocheDe(string id)
        {
            // Exact match against column 0; null when the id is not a mod car.
            return COCHES_ETS2.FirstOrDefault(c => c[0] == "alderix." + id);
        }

        // Modelo del juego -> id del coche (alderix.<id>)
        static string IdDeModelo(string modelo)
        {
            // "alderix.golf" gives "golf"; any other model or null gives null.
            if (modelo == null || !modelo.StartsWith("alderix.")) return null;
            // Returns the text after the prefix.
            return modelo.Substring("alderix.".Length);
        }

        // Instala el coche en la carpeta de mods del juego. Una sola vez: si ya está con el SHA
        // esperado no se toca nada. Descarga, comprueba el SHA-256 y escribe con archivo temporal
        // y cambio atómico: o está el coche entero o no está.
        public static object CocheInstalar(string carpetaDocs, string nombreJuego, string proceso)
        {
            // Order: Documents folder present, file already up to date, game closed, download,
            // hash check, temporary file, game closed again, swap.
            string docs = Docs(carpetaDocs);
            // The Documents folder appears once the game has run.
            if (!Directory.Exists(docs))
                return Err("Abre " + nombreJuego + " una vez y crea tu perfil antes de instalar los coches.");
            // The game's mod folder.
            string dir = Path.Combine(docs, "mod");
            // Full path of the mod file.
            string dest = Path.Combine(dir, ARCHIVO_COCHES);
            // A file with the expected hash ends the call as already installed; errors in this
            // check are ignored and the download goes ahead.
            try { if (File.Exists(dest) && Sha256De(LeerFichero(dest)) == SHA_COCHES) return new Dictionary<string, object> { { "ok", true }, { "yaEstaba", true } }; } catch { }
            // con el juego abierto no se escribe en su carpeta de mods
            if (JuegoAbierto(proceso)) return Err("Cierra " + nombreJuego + " para instalar los coches.");
            // Downloaded bytes.
            byte[] datos;
            // Network failures become user messages.
            try
            {
                // Synchronous request with the timeout and size cap above.
                using (HttpClient c = new HttpClient { Timeout = TimeSpan.FromMilliseconds(PLAZO_BAJADA_MS), MaxResponseContentBufferSize = TOPE_BAJADA })
                using (HttpResponseMessage r = c.GetAsync(UrlCoches).GetAwaiter().GetResult())
                {
                    // A missing file is reported as not yet available.
                    if (r.StatusCode == HttpStatusCode.NotFound)
                        return Err("Los coches aún no están disponibles en el servidor. Prueba más tarde.");
                    // Other HTTP errors include the status code.
                    if (!r.IsSuccessStatusCode) return Err("El servidor no ha entregado los coches (error " + (int)r.StatusCode + "). Prueba más tarde.");
                    // The whole body is read into memory.
                    datos = r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException) { return Err("El servidor no ha respondido en " + (PLAZO_BAJADA_MS / 1000) + " segundos. Revisa tu conexión y vuelve a intentarlo."); }
            catch (Exception) { return Err("No se han podido descargar los coches. Revisa tu conexión y vuelve a intentarlo."); }
            // On a hash mismatch nothing has been written.
            if (Sha256De(datos) != SHA_COCHES) return Err("La descarga no coincide con la versión esperada de los coches: no se ha instalado. Actualiza el launcher o prueba más tarde.");
            // Temporary name next to the destination.
            string tmp = dest + ".misania-tmp";
            // Write failures remove the temporary file.
            try
            {
                // Creates the mod folder when it is missing.
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // The temporary file holds the full download.
                File.WriteAllBytes(tmp, datos);
                // El juego pudo abrirse mientras se descargaba: no se escribe en su carpeta de mods con él dentro.
                if (JuegoAbierto(proceso)) { File.Delete(tmp); return Err("Cierra " + nombreJuego + " para instalar los coches."); }
                // File.Replace needs an existing target, so an older file is replaced and a
                // missing one is moved in.
                if (File.Exists(dest)) File.Replace(tmp, dest, null); else File.Move(tmp, dest);
            }
            catch (Exception ex)
            {
                // Cleanup errors are ignored.
                try { File.Delete(tmp); } catch { }
                // Reports the write failure with its message.
                return Err("No se han podido guardar los coches en tu carpeta de mods (" + ex.Message + ").");
            }
            // Reports a fresh install.
            return new Dictionary<string, object> { { "ok", true }, { "yaEstaba", false } };
        }

        // Valor vacío: null, false o cadena vacía.
        static bool Vacio(object v)
        {
            // Null, false and "" are empty; other values such as 0 are not. Empty ids read by idv
            // come back as "".
            if (v == null || (v is bool && !(bool)v)) return true;
            // Only an empty string counts among strings.
            return v is string && (string)v == "";
        }

        static bool EsCopiaConvoy(string carpeta)
        {
            // Compares the slot folder name, ignoring case.
            return Path.GetFileName(carpeta).StartsWith("multiplayer_backup", StringComparison.OrdinalIgnoreCase);
        }

        // Partidas de un perfil, de la más reciente a la más antigua.
        static List<Partida> PartidasDe(string perfil)
        {
            // Saves sit under the profile's save folder.
            string save = Path.Combine(perfil, "save");
            // A profile without save has no saves.
            if (!Directory.Exists(save)) return new List<Partida>();
            // Includes backups; FechaPartida is read once per slot for sorting.
            return Directory.GetDirectories(save)
                .Where(c => File.Exists(Path.Combine(c, "game.sii")))
                .Select(c => new Partida { Perfil = perfil, Carpeta = c, Fecha = FechaPartida(c) })
                .OrderByDescending(p => p.Fecha).ToList();
        }

        // Modelo del vehículo asignado (null si no hay).
        static string ModeloConducido(Bsii s)
        {
            // First throws when there is no player block.
            Bloque pj = s.Bloques.First(x => x.Tipo == "player");
            // Receives the assigned-vehicle block.
            Bloque av;
            // Without an assigned record there is no model.
            if (!s.PorId.TryGetValue(Convert.ToString(pj["assigned_vehicles"] ?? ""), out av)) return null;
            // Null when the vehicle has no model.
            return Modelo(s, Convert.ToString(av["vehicle"] ?? ""), out _);
        }

        // Por qué no se puede poner el coche en esta partida (null = se puede).
        static string MotivoNoVale(Bsii s)
        {
            // Checks run in order and the first failing message is returned.
            Bloque pj = s.Bloques.First(x => x.Tipo == "player");
            Bloque av;
            // A missing assigned record or an empty vehicle id fails.
            if (!s.PorId.TryGetValue(Convert.ToString(pj["assigned_vehicles"] ?? ""), out av) || Vacio(av["vehicle"]))
                return "La partida no tiene vehículo: acaba la entrega y guarda.";
            // Any mode other than truck is refused, since the mod's cars are fitted as trucks.
            if (Convert.ToString(pj["assigned_vehicles_mode"]) != "truck")
                return "La partida no está en modo camión.";
            // All three kinds of job block the change.
            if (!Vacio(pj["current_job"]) || !Vacio(pj["current_bus_job"]) || !Vacio(pj["current_car_job"]))
                return "Tienes una entrega en curso: acaba la entrega y guarda.";
            // A false my_trailer_attached counts as empty through Vacio.
            if (!Vacio(pj["assigned_trailer"]) || !Vacio(pj["my_trailer"]) || !Vacio(pj["my_trailer_attached"]))
                return "Llevas un remolque: acaba la entrega y guarda.";
            // Null means the save can take the car.
            return null;
        }

        // Catálogo de camiones del mod, leído una vez del recurso web/camiones_ets2.json.
        static List<Camion> camiones;
        /// <summary>
        /// Guards the lazy load of camiones.
        /// </summary>
        static readonly object cerrojoCamiones = new object();

        /// <summary>
        /// Loads once under the lock; a missing resource caches an empty list for good. Entries
        /// need id, nombre, modelo and accesorios, each with clase, ruta and campos of name to hex;
        /// a wrong shape throws and nothing is cached.
        /// </summary>
        public static List<Camion> Camiones()
        {
            // Only one thread loads the catalog.
            lock (cerrojoCamiones)
            {
                // Later calls return the cached list.
                if (camiones != null) return camiones;
                // Filled before being published to camiones.
                List<Camion> lista = new List<Camion>();
                // Looked up by the resource name given here.
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("web/camiones_ets2.json"))
                {
                    // A missing resource leaves the list empty.
                    if (st != null)
                        using (StreamReader sr = new StreamReader(st, Encoding.UTF8))
                        {
                            // Allows JSON text up to 8,388,608 characters.
                            JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 8388608 };
                            // The top level must be an array of objects.
                            foreach (Dictionary<string, object> e in (object[])js.DeserializeObject(sr.ReadToEnd()))
                            {
                                // Pieces of this truck.
                                List<string[]> piezas = new List<string[]>();
                                // Hex overrides parallel to the pieces.
                                List<Dictionary<string, string>> campos = new List<Dictionary<string, string>>();
                                // Each accessory gives one piece and its field overrides.
                                foreach (Dictionary<string, object> h in (object[])e["accesorios"])
                                {
                                    // Pair of class and path.
                                    piezas.Add(new string[] { (string)h["clase"], (string)h["ruta"] });
                                    // Overrides keep their order by piece index.
                                    campos.Add(((Dictionary<string, object>)h["campos"]).ToDictionary(k => k.Key, k => (string)k.Value));
                                }
                                // One Camion per catalog entry.
                                lista.Add(new Camion { Id = (string)e["id"], Nombre = (string)e["nombre"], ModeloJuego = (string)e["modelo"], Piezas = piezas.ToArray(), Campos = campos });
                            }
                        }
                }
                // Published only after a full load.
                camiones = lista;
                // Returns the cached list.
                return camiones;
            }
        }

        static Camion CamionDe(string id)
        {
            // Exact id match, or null.
            return Camiones().FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// Ids not in the truck catalog are assumed to be mod cars, "alderix.&lt;id&gt;".
        /// </summary>
        static string ModeloDe(string id)
        {
            Camion c = CamionDe(id);
            return c == null ? "alderix." + id : c.ModeloJuego;
        }

        static string NombreDe(string id)
        {
            // Catalog trucks first, then mod cars; null makes CocheElegir reject the id.
            Camion c = CamionDe(id);
            // A catalog truck gives its own name.
            if (c != null) return c.Nombre;
            // Otherwise the id is looked up as a mod car.
            string[] co = CocheDe(id);
            // Null when the id is neither.
            return co != null ? co[1] : null;
        }

        static byte[] DeHex(string h)
        {
            // An odd length drops the last character; non-hex text throws.
            byte[] b = new byte[h.Length / 2];
            // Each pair of characters becomes one byte.
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            // Returns the decoded bytes.
            return b;
        }

        // Piezas (clase, data_path) del vehículo: las del catálogo de camiones o las del coche del mod.
        static string[][] ListaCoche(string id)
        {
            // Catalog trucks use their own pieces; any other id gets the 19 fixed pieces below,
            // whose order becomes the accessory order that PonerCoche checks index by index.
            Camion c = CamionDe(id);
            // Catalog pieces take precedence.
            if (c != null) return c.Piezas;
            // Every mod-car path starts from the id's vehicle folder.
            string b = "/def/vehicle/truck/alderix." + id;
            // Seven base parts, three addons, eight wheel parts and a paint job.
            return new string[][]
            {
                new string[] { "vehicle_accessory", b + "/data.sii" },
                new string[] { "vehicle_accessory", b + "/chassis/base.sii" },
                new string[] { "vehicle_accessory", b + "/cabin/base.sii" },
                new string[] { "vehicle_accessory", b + "/interior/base.sii" },
                new string[] { "vehicle_accessory", b + "/engine/base.sii" },
                new string[] { "vehicle_accessory", b + "/transmission/base.sii" },
                new string[] { "vehicle_accessory", b + "/head_light/base.sii" },
                new string[] { "vehicle_addon_accessory", b + "/accessory/mirror/base.sii" },
                new string[] { "vehicle_addon_accessory", b + "/accessory/steering_w/base.sii" },
                new string[] { "vehicle_addon_accessory", b + "/accessory/drv_plate/base.sii" },
                new string[] { "vehicle_wheel_accessory", "/def/vehicle/f_tire/pa_" + id + ".sii" },
                new string[] { "vehicle_wheel_accessory", "/def/vehicle/r_tire/pa_" + id + ".sii" },
                new string[] { "vehicle_wheel_accessory", "/def/vehicle/f_disc/pa_vacio.sii" },
                new string[] { "vehicle_wheel_accessory", "/def/vehicle/r_disc/pa_vacio.sii" },
                new string[] { "vehicle_wheel_accessory", "/def/vehicle/f_hub/pa_vacio.sii" },
                new string[] { "vehicle_wheel_accessory", "/def/vehicle/r_hub/pa_vacio.sii" },
                new string[] { "vehicle_wheel_accessory", "/def/vehicle/f_nuts/pa_vacio.sii" },
                new string[] { "vehicle_wheel_accessory", "/def/vehicle/r_nuts/pa_vacio.sii" },
                new string[] { "vehicle_paint_job_accessory", b + "/paint_job/color0.sii" },
            };
        }

        /// <summary>
        /// Appends the whole array.
        /// </summary>
        static void Copiar(MemoryStream o, byte[] b) { o.Write(b, 0, b.Length); }
        /// <summary>
        /// Appends bytes ini..fin, fin exclusive.
        /// </summary>
        static void Copiar(MemoryStream o, byte[] b, int ini, int fin) { o.Write(b, ini, fin - ini); }

        // Ajustes del vehículo que se ponen a cero al cambiar a un camión del catálogo.
        static readonly string[] A_CERO = { "user_head_offset", "user_fov", "user_wheel_up_down", "user_wheel_front_back", "user_mouse_left_right_default", "user_mouse_up_down_default", "sliding_axle_offset" };

        // Cambia las piezas del vehículo asignado por las del coche: reutiliza los bloques de
        // accesorio de la misma clase, crea los que falten y quita los que sobren. Comprueba el
        // resultado antes de devolverlo.
        static byte[] PonerCoche(byte[] b, Bsii s, string coche)
        {
            // Rebuilds the assigned vehicle's record with the car's pieces and writes the changed
            // blocks into a copy of b, which must be the buffer s was parsed from. The copy is
            // parsed again and checked for model, pieces in order and block count; any mismatch
            // throws.
            Bloque jugador = s.Bloques.First(x => x.Tipo == "player");
            // Follows player to its assigned record and then to the vehicle; any missing step
            // throws.
            Bloque veh = s.PorId[Convert.ToString(s.PorId[Convert.ToString(jugador["assigned_vehicles"])]["vehicle"])];
            // The vehicle's current accessory ids.
            List<string> viejas = ((List<object>)veh["accessories"]).Cast<string>().ToList();
            // Old accessory blocks grouped by struct name, to be reused piece by piece.
            Dictionary<string, List<Bloque>> porClase = new Dictionary<string, List<Bloque>>();
            // Every old accessory is grouped.
            foreach (string aid in viejas)
            {
                // A dangling accessory id throws.
                Bloque a = s.PorId[aid];
                // List for this class.
                List<Bloque> l;
                // Creates the list on first sight of the class.
                if (!porClase.TryGetValue(a.Tipo, out l)) porClase[a.Tipo] = l = new List<Bloque>();
                // Keeps the accessory order within its class.
                l.Add(a);
            }
            // New ids start 4096 above the largest nameless id and step by 16: with a maximum of
            // 0x5000 they are 0x6000, 0x6010 and so on. A save with no nameless block makes Max
            // throw.
            ulong libre = s.Bloques.Where(x => x.Id.StartsWith("_nameless.")).Max(x => Convert.ToUInt64(x.Id.Substring(10), 16)) + 4096;
            // Bytes of created blocks, placed after the vehicle record.
            MemoryStream nuevos = new MemoryStream();
            // Accessory ids in piece order.
            List<string> ids = new List<string>();
            // Block id to new bytes, or null to delete the block.
            Dictionary<string, byte[]> reemplazos = new Dictionary<string, byte[]>();
            // Old blocks already reused.
            HashSet<string> usados = new HashSet<string>();
            // Count of created blocks, used by the block-count check.
            int creados = 0;
            // Target pieces.
            string[][] piezas = ListaCoche(coche);
            // Null for mod cars.
            Camion cam = CamionDe(coche);
            // One accessory per piece, in piece order.
            for (int p = 0; p < piezas.Length; p++)
            {
                // Class and path of this piece.
                string clase = piezas[p][0], ruta = piezas[p][1];
                // Overrides only exist for catalog trucks and follow the piece index.
                Dictionary<string, string> campos = cam != null ? cam.Campos[p] : null;
                // Old accessories of the same class.
                List<Bloque> mismas;
                // Null when the vehicle has none of this class.
                porClase.TryGetValue(clase, out mismas);
                // The first old block of this class that is not reused yet.
                Bloque sinUsar = mismas != null ? mismas.FirstOrDefault(x => !usados.Contains(x.Id)) : null;
                // The block copied as a template, and the id to write.
                Bloque molde; string id;
                // A reused block keeps its id and is rewritten in place.
                if (sinUsar != null) { molde = sinUsar; usados.Add(molde.Id); id = molde.Id; }
                else
                {
                    // Otherwise the template is an already used block of the class, or the first
                    // block of that class anywhere in the save; a class the save lacks makes First
                    // throw.
                    molde = mismas == null ? s.Bloques.First(x => x.Tipo == clase) : mismas[0];
                    // A fresh nameless id.
                    id = "_nameless." + libre.ToString("x");
                    // Moves to the next free id.
                    libre += 16;
                }
                // The new record's bytes.
                MemoryStream w = new MemoryStream();
                // Struct id first, as Leer expects.
                Copiar(w, BitConverter.GetBytes(molde.Tid));
                // Then the record's id.
                Copiar(w, IdBytes(id));
                // Values are written in the template's order.
                foreach (Valor v in molde.Vals)
                {
                    // Override value, if any.
                    string hex;
                    // The path is always replaced by the piece's route.
                    if (v.Nombre == "data_path")
                    {
                        // Encoded as UTF-8.
                        byte[] rb = Encoding.UTF8.GetBytes(ruta);
                        // A 32-bit byte length before the bytes.
                        Copiar(w, BitConverter.GetBytes(rb.Length));
                        // The route's bytes.
                        Copiar(w, rb);
                    }
                    else if (campos != null && campos.TryGetValue(v.Nombre, out hex))
                    {
                        // Hex override for this field.
                        byte[] raw = DeHex(hex);
                        // An override must have exactly the template value's size.
                        if (raw.Length != v.Fin - v.Ini) throw new Exception("campo " + v.Nombre + " de tamaño inesperado");
                        // The override's bytes.
                        Copiar(w, raw);
                    }
                    else Copiar(w, b, v.Ini, v.Fin);
                }
                // Overrides naming fields the template lacks make the whole change fail.
                if (campos != null && campos.Keys.Any(k => !molde.Vals.Any(c => c.Nombre == k)))
                    throw new Exception("campos que no están en la partida");
                // Reused blocks replace their own bytes; new ones are collected for insertion.
                if (id == molde.Id) reemplazos[id] = w.ToArray();
                else { Copiar(nuevos, w.ToArray()); creados++; }
                // Ids are added in piece order.
                ids.Add(id);
            }
            // Count of removed blocks, used by the final check.
            int quitados = 0;
            // Old accessories not reused are deleted.
            foreach (string aid in viejas)
                if (!usados.Contains(aid)) { reemplazos[aid] = null; quitados++; }

            // The new vehicle record.
            MemoryStream vm = new MemoryStream();
            // Same struct id.
            Copiar(vm, BitConverter.GetBytes(veh.Tid));
            // Same vehicle id.
            Copiar(vm, IdBytes(veh.Id));
            // Every value is copied, changed or rebuilt.
            foreach (Valor v in veh.Vals)
            {
                // accessories becomes the new id list.
                if (v.Nombre == "accessories")
                {
                    // Count followed by the ids in piece order.
                    Copiar(vm, BitConverter.GetBytes(ids.Count));
                    // Each id encoded with IdBytes.
                    foreach (string aid in ids) Copiar(vm, IdBytes(aid));
                    continue;
                }
                // For catalog trucks user_mirror_rot becomes four zero bytes and the A_CERO fields
                // are zero-filled at their original size.
                if (cam != null && v.Nombre == "user_mirror_rot") Copiar(vm, BitConverter.GetBytes(0));
                else if (cam != null && A_CERO.Contains(v.Nombre)) Copiar(vm, new byte[v.Fin - v.Ini]);
                else if (v.Nombre == "wheels_wear" || v.Nombre == "wheels_wear_unfixable")
                {
                    // array de floats: siempre dos ruedas
                    if (v.Tipo != 0x06) throw new Exception(v.Nombre + " tiene un tipo inesperado");
                    // Element count from the first four bytes of the value.
                    int n = (int)BitConverter.ToUInt32(b, v.Ini);
                    // Resized to exactly two elements: with n = 6 the first two are kept, with n =
                    // 0 both become 0.
                    Copiar(vm, BitConverter.GetBytes(2));
                    // Two elements are written.
                    for (int i = 0; i < 2; i++)
                    {
                        // Existing elements keep their bytes; missing ones become 0f.
                        if (i < n) Copiar(vm, b, v.Ini + 4 + i * 4, v.Ini + 8 + i * 4);
                        else Copiar(vm, BitConverter.GetBytes(0f));
                    }
                }
                else Copiar(vm, b, v.Ini, v.Fin);
            }
            // los bloques nuevos van justo detrás del vehículo
            Copiar(vm, nuevos.ToArray());

            // Output buffer with some spare capacity.
            MemoryStream o = new MemoryStream(b.Length + 8192);
            // Offset up to which b has been copied.
            int hasta = 0;
            // Blocks are in file order, so the gaps between changed blocks are copied in order.
            foreach (Bloque bl in s.Bloques)
            {
                // The new bytes for the block, or null to drop it.
                byte[] nuevo = null;
                // Whether this block is rewritten.
                bool cambia = false;
                // The vehicle record carries the new blocks after it.
                if (bl.Id == veh.Id) { nuevo = vm.ToArray(); cambia = true; }
                else if (reemplazos.ContainsKey(bl.Id)) { nuevo = reemplazos[bl.Id]; cambia = true; }
                // Only changed blocks interrupt the copy.
                if (cambia)
                {
                    // Copies the gap before the block.
                    Copiar(o, b, hasta, bl.Ini);
                    // A null entry deletes the block.
                    if (nuevo != null) Copiar(o, nuevo);
                    // Skips the old block.
                    hasta = bl.Fin;
                }
            }
            // Copies the tail after the last changed block.
            Copiar(o, b, hasta, b.Length);
            // The edited save.
            byte[] res = o.ToArray();

            // The result must parse again.
            Bsii r = Leer(res);
            // The player block of the result.
            Bloque prj = r.Bloques.First(x => x.Tipo == "player");
            // The vehicle as found in the result.
            Bloque nv = r.PorId[Convert.ToString(r.PorId[Convert.ToString(prj["assigned_vehicles"])]["vehicle"])];
            // Its accessory ids.
            List<string> acc = ((List<object>)nv["accessories"]).Cast<string>().ToList();
            // Expected pieces, in order.
            string[][] lista = ListaCoche(coche);
            // The driven model must be the expected one, with one accessory per piece.
            if (ModeloConducido(r) != ModeloDe(coche) || acc.Count != lista.Length) throw new Exception("la comprobación del coche no cuadra");
            // Each accessory is checked against its piece.
            for (int i = 0; i < lista.Length; i++)
            {
                Bloque pz;
                // Each accessory must have the piece's class and path at the same index.
                if (!r.PorId.TryGetValue(acc[i], out pz) || pz.Tipo != lista[i][0] || Convert.ToString(pz["data_path"]) != lista[i][1])
                    throw new Exception("la comprobación de las piezas no cuadra");
            }
            // Block count must grow by created blocks and shrink by removed ones.
            if (r.Bloques.Count != s.Bloques.Count + creados - quitados) throw new Exception("número de bloques inesperado");
            // Only a checked result is returned.
            return res;
        }

        /// <summary>
        /// Order: known id, game closed, mod file present (not its hash), own profile, main save.
        /// The main save is the newest that is not a backup, or the newest backup if there is no
        /// other; its failure stops everything and backups are edited after.
        /// </summary>
        public static object CocheElegir(string carpetaDocs, string nombreJuego, string id, string proceso)
        {
            // Display name, also used as the success text.
            string nombre = NombreDe(id ?? "");
            // Unknown ids are refused.
            if (nombre == null) return Err("Ese vehículo no existe.");
            // con el juego abierto la partida se escribe al salir y lo del launcher se pierde sin aviso
            if (JuegoAbierto(proceso)) return Err("Cierra " + nombreJuego + " antes de cambiar de coche: el juego reescribe la partida al salir.");
            // Unexpected errors become a message.
            try
            {
                // Only checks that the file exists.
                if (!File.Exists(Path.Combine(Docs(carpetaDocs), "mod", ARCHIVO_COCHES))) return Err("Primero hay que instalar los coches.");
                // The profile made by CochePerfil.
                string perfil = PerfilPropio(carpetaDocs);
                // Without it there is nothing to edit.
                if (perfil == null) return Err("Primero hay que crear tu perfil de coches.");
                // Every save of the profile, newest first.
                List<Partida> todas = PartidasDe(perfil);
                // Saves that are not convoy backups.
                List<Partida> listas = todas.Where(p => !EsCopiaConvoy(p.Carpeta)).ToList();
                // Newest regular save, or the newest backup when there is no other.
                Partida principal = listas.Count > 0 ? listas[0] : todas.FirstOrDefault();
                // The profile has no saves.
                if (principal == null) return Err("Tu perfil de coches no tiene partida.");
                // The main save must take the car first.
                string err = PonerEn(Path.Combine(principal.Carpeta, "game.sii"), id, proceso);
                // Its failure stops everything.
                if (err != null) return Err(err);
                // las copias de respaldo de convoy también llevan el coche
                foreach (Partida c in todas.Where(p => EsCopiaConvoy(p.Carpeta) && p.Carpeta != principal.Carpeta))
                    PonerEn(Path.Combine(c.Carpeta, "game.sii"), id, proceso);
                // Reports the name, profile and slot.
                return new Dictionary<string, object> { { "ok", true }, { "hecho", nombre }, { "perfil", NombrePerfil(perfil) }, { "partida", Path.GetFileName(principal.Carpeta) } };
            }
            catch (Exception ex) { return Err("No se ha podido poner el coche (" + ex.Message + "): no se ha tocado."); }
        }

        /// <summary>
        /// Null means done or nothing to do; any other text is the reason, already without "ERROR
        /// ".
        /// </summary>
        static string PonerEn(string fichero, string id, string proceso)
        {
            // Exceptions become a message.
            try
            {
                // orig for the backup decision, cuerpo for editing.
                byte[] orig = LeerFichero(fichero), cuerpo = Descifrar(orig);
                // Parsed from cuerpo, the buffer PonerCoche edits.
                Bsii s = Leer(cuerpo);
                // The model now driven.
                string actual = ModeloConducido(s);
                // Saves driven with a TruckersMP model are left alone.
                if (actual != null && actual.StartsWith("tmp.")) return "Ese perfil se ha usado con TruckersMP: no se toca.";
                // Returns the first reason the save is refused.
                string no = MotivoNoVale(s);
                // The reason is handed back as it is.
                if (no != null) return no;
                // Already driving that model: no write.
                if (actual == ModeloDe(id)) return null; // ya está: sin reescribir la partida
                // PonerCoche throws on any failed check, so nothing is written then.
                string e = EscribirPartida(fichero, orig, PonerCoche(cuerpo, s, id), proceso);
                // Strips "ERROR " from EscribirPartida's message.
                return e == null ? null : e.Substring(6);
            }
            catch (Exception ex) { return "No se ha podido preparar la partida (" + ex.Message + "): no se ha tocado."; }
        }


        // Desgaste del vehículo asignado: los campos *_wear y *_wear_unfixable (float o array
        // de floats) se ponen a cero sin cambiar el tamaño de la partida.
        static bool EsDesgaste(string nombre) { return nombre.EndsWith("_wear") || nombre.EndsWith("_wear_unfixable"); }

        /// <summary>
        /// Repairs every save of the own profile; "ya" counts neither as repaired nor as failed,
        /// and ok is true only when nothing failed.
        /// </summary>
        public static object RepararPerfil(string carpetaDocs, string proceso)
        {
            // Refused while the game runs.
            if (JuegoAbierto(proceso)) return Err("Juego abierto: no se repara.");
            // Unexpected errors become a message.
            try
            {
                // Only the own profile is repaired.
                string perfil = PerfilPropio(carpetaDocs);
                // No profile, nothing to repair.
                if (perfil == null) return Err("Sin perfil de coches.");
                // Count of rewritten saves.
                int ok = 0;
                // One line per save that failed.
                List<string> fallos = new List<string>();
                // Backups are repaired too.
                foreach (Partida p in PartidasDe(perfil))
                {
                    // Each save is handled on its own.
                    string e = Reparar(Path.Combine(p.Carpeta, "game.sii"), proceso);
                    // Null means rewritten and checked.
                    if (e == null) ok++;
                    else if (e != "ya") fallos.Add(Path.GetFileName(p.Carpeta) + ": " + e);
                }
                // Summary of the run.
                return new Dictionary<string, object> { { "ok", fallos.Count == 0 }, { "reparadas", ok }, { "fallos", fallos } };
            }
            catch (Exception ex) { return Err("No se ha podido reparar (" + ex.Message + "): no se ha tocado."); }
        }

        // null = reescrita y comprobada; "ya" = no tenía daños; otro texto = el error.
        static string Reparar(string fichero, string proceso)
        {
            // Zeroes wear only in the assigned vehicle's record, keeping its size, so the rest of
            // the file is copied unchanged around it.
            try
            {
                // orig for the backup decision, cuerpo for editing.
                byte[] orig = LeerFichero(fichero), cuerpo = Descifrar(orig);
                // Offsets refer to cuerpo.
                Bsii s = Leer(cuerpo);
                // The driven model, checked again after the edit.
                string actual = ModeloConducido(s);
                // TruckersMP saves are not touched.
                if (actual != null && actual.StartsWith("tmp.")) return "perfil de TruckersMP";
                // The player block.
                Bloque jugador = s.Bloques.First(x => x.Tipo == "player");
                // Follows player to the assigned vehicle; any missing step throws.
                Bloque veh = s.PorId[Convert.ToString(s.PorId[Convert.ToString(jugador["assigned_vehicles"])]["vehicle"])];
                // Set when any wear value is not zero.
                bool alguno = false;
                // The rebuilt vehicle record.
                MemoryStream o = new MemoryStream();
                // Struct id first.
                Copiar(o, BitConverter.GetBytes(veh.Tid));
                // Then the vehicle id.
                Copiar(o, IdBytes(veh.Id));
                // Values in their original order.
                foreach (Valor v in veh.Vals)
                {
                    // Single float wear fields of exactly four bytes.
                    if (EsDesgaste(v.Nombre) && v.Tipo == 0x05 && v.Fin - v.Ini == 4)
                    {
                        // Any nonzero value marks the save as worn.
                        if (BitConverter.ToSingle(cuerpo, v.Ini) != 0f) alguno = true;
                        // Written back as 0f.
                        Copiar(o, BitConverter.GetBytes(0f));
                    }
                    else if (EsDesgaste(v.Nombre) && v.Tipo == 0x06)
                    {
                        // Element count of the float array.
                        int n = (int)BitConverter.ToUInt32(cuerpo, v.Ini);
                        // A float array must take 4 + 4n bytes: n = 3 gives 16.
                        if (v.Fin - v.Ini != 4 + 4 * n) throw new Exception(v.Nombre + " de tamaño inesperado");
                        // Any nonzero element marks the save as worn.
                        for (int i = 0; i < n; i++) if (BitConverter.ToSingle(cuerpo, v.Ini + 4 + 4 * i) != 0f) alguno = true;
                        // The count is kept.
                        Copiar(o, BitConverter.GetBytes(n));
                        // Each element becomes 0f.
                        for (int i = 0; i < n; i++) Copiar(o, BitConverter.GetBytes(0f));
                    }
                    else Copiar(o, cuerpo, v.Ini, v.Fin);
                }
                // Nothing to reset: no write.
                if (!alguno) return "ya";
                // The rebuilt save.
                MemoryStream s2 = new MemoryStream(cuerpo.Length);
                // Bytes before the vehicle record.
                Copiar(s2, cuerpo, 0, veh.Ini);
                // The new record.
                Copiar(s2, o.ToArray());
                // Bytes after it.
                Copiar(s2, cuerpo, veh.Fin, cuerpo.Length);
                // The edited save.
                byte[] res = s2.ToArray();
                // Zeroing never changes sizes, so a different length means something went wrong.
                if (res.Length != cuerpo.Length) throw new Exception("tamaño distinto");
                // The result must parse again.
                Bsii r = Leer(res);
                // The player block of the result.
                Bloque prj = r.Bloques.First(x => x.Tipo == "player");
                // The vehicle as found in the result.
                Bloque nv = r.PorId[Convert.ToString(r.PorId[Convert.ToString(prj["assigned_vehicles"])]["vehicle"])];
                // Same block count, same model and same vehicle id.
                if (r.Bloques.Count != s.Bloques.Count || ModeloConducido(r) != actual || nv.Id != veh.Id) throw new Exception("la comprobación no cuadra");
                // Float wear fields must read zero; arrays are not checked again.
                foreach (Valor v in nv.Vals) if (EsDesgaste(v.Nombre) && v.Tipo == 0x05 && BitConverter.ToSingle(res, v.Ini) != 0f) throw new Exception("desgaste sin poner a cero");
                // Writes through the shared routine.
                string e = EscribirPartida(fichero, orig, res, proceso);
                // Strips "ERROR " from its message.
                return e == null ? null : e.Substring(6);
            }
            catch (Exception ex) { return ex.Message; }
        }

        // Estado del mod de coches y del coche que lleva el perfil propio.
        static object EstadoCoche(string carpetaDocs)
        {
            // Defaults returned when there is no mod or profile.
            Dictionary<string, object> r = new Dictionary<string, object> {
                {"modInstalado", false}, {"modAlDia", false}, {"perfil", null}, {"coche", null}, {"cocheNombre", null}, {"trabajo", false}
            };
            // Errors are reported as an error field.
            try
            {
                // The game's Documents folder.
                string docs = Docs(carpetaDocs);
                // Path of the mod file.
                string dest = Path.Combine(docs, "mod", ARCHIVO_COCHES);
                // modAlDia is true only when the file's hash matches.
                if (File.Exists(dest)) { r["modInstalado"] = true; r["modAlDia"] = Sha256De(LeerFichero(dest)) == SHA_COCHES; }
                // The own profile, or null.
                string perfil = PerfilPropio(carpetaDocs);
                // Without a profile only the mod fields are filled.
                if (perfil == null) return r;
                // Profile name decoded from its folder.
                r["perfil"] = NombrePerfil(perfil);
                // Saves of the profile, newest first.
                List<Partida> todas = PartidasDe(perfil);
                // se lee la partida de verdad y, si no hay, la copia de convoy
                List<Partida> listas = todas.Where(p => !EsCopiaConvoy(p.Carpeta)).ToList();
                // Same choice of save as CocheElegir.
                Partida part = listas.Count > 0 ? listas[0] : todas.FirstOrDefault();
                // A profile without saves.
                if (part == null) return r;
                // Reads the chosen save.
                Bsii s = Leer(Descifrar(LeerFichero(Path.Combine(part.Carpeta, "game.sii"))));
                // The model now driven.
                string modeloAct = ModeloConducido(s);
                // "alderix.golf" gives "golf"; other models give null.
                string id = IdDeModelo(modeloAct);
                // si el modelo es de un camión del catálogo, vale su id
                Camion cat = Camiones().FirstOrDefault(x => x.ModeloJuego == modeloAct);
                // A catalog truck with exactly this model gives its id instead.
                if (cat != null) id = cat.Id;
                // Name only for known ids.
                string nombre = id == null ? null : NombreDe(id);
                // Filled only when the id is known.
                if (nombre != null) { r["coche"] = id; r["cocheNombre"] = nombre; }
                // trabajo: la partida no sirve ahora para cambiar de coche
                r["trabajo"] = MotivoNoVale(s) != null;
            }
            catch (Exception ex) { r["error"] = ex.Message; }
            // Returns the state built so far.
            return r;
        }

        // Perfil propio: su nombre acaba en el sufijo.
        static string NombreEsPropio(string dir) { string n = NombrePerfil(dir); return n.EndsWith(SUFIJO_PERFIL, StringComparison.Ordinal) ? n : null; }

        // El perfil lleva el mod de coches.
        static bool LlevaElMod(string dir)
        {
            // Plain text search of the decrypted profile.sii; any read or decrypt error counts as
            // no mod.
            try { return Encoding.UTF8.GetString(Descifrar(LeerFichero(Path.Combine(dir, "profile.sii")))).Contains("melderia_coches"); }
            catch { return false; }
        }

        // Perfil de coches propio: el que se tocó por última vez de entre los que ya llevan su sufijo.
        static string PerfilPropio(string carpetaDocs)
        {
            // Only the Documents profiles root is searched, not the Steam ones.
            string raiz = Path.Combine(Docs(carpetaDocs), "profiles");
            // No root, no profile.
            if (!Directory.Exists(raiz)) return null;
            // Needs both the suffix and the mod; the profile whose profile.sii was written last
            // wins.
            return Directory.GetDirectories(raiz)
                .Where(d => NombreEsPropio(d) != null && LlevaElMod(d))
                .OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, "profile.sii")))
                .FirstOrDefault();
        }

        // Nombre nuevo = nombre del perfil de partida + sufijo, sin pasarse de 20 caracteres.
        static string NombreNuevo(string origen)
        {
            // FormD splits accents from letters so the filter below drops them: "Camión" becomes
            // "Camion".
            string n = origen.Normalize(NormalizationForm.FormD);
            // Keeps letters, digits, spaces, '_' and '-'.
            n = Regex.Replace(n, "[^A-Za-z0-9 _-]", "").Trim();
            // An empty result gets a default name.
            if (n.Length == 0) n = "Mi perfil";
            // Room left before the suffix: 20 - 6 = 14.
            int hueco = MAX_NOMBRE_PERFIL - SUFIJO_PERFIL.Length;
            // "Transportes del Norte" is cut to "Transportes de", giving "Transportes de Coche",
            // 20 characters.
            if (n.Length > hueco) n = n.Substring(0, hueco).TrimEnd();
            // The suffix marks the profile as its own.
            return n + SUFIJO_PERFIL;
        }

        static string HexNombre(string nombre)
        {
            // Uppercase hex of the UTF-8 bytes, the folder form NombrePerfil decodes: "Ab" gives
            // "4162".
            return string.Concat(Encoding.UTF8.GetBytes(nombre).Select(x => x.ToString("X2")));
        }

        // profile.sii en texto (SiiNunit): nombre nuevo y el mod de coches como único activo.
        static string ProfileCoche(string texto, string nombre)
        {
            // Only text profiles are accepted.
            if (!texto.StartsWith("SiiNunit")) throw new Exception("el perfil no se puede leer");
            // The profile_name line, keeping its indentation.
            Match mN = Regex.Match(texto, @"(?m)^([ \t]*)profile_name:[^\r\n]*");
            // Matches the active_mods count line and all the entries that follow it.
            Match mM = Regex.Match(texto, @"(?m)^( *)active_mods: *\d+ *\r?\n(?: *active_mods\[\d*\]: *""[^""\n]*"" *\r?\n)*");
            // Either line missing stops the change.
            if (!mN.Success || !mM.Success) throw new Exception("el perfil no tiene el formato esperado");
            // Same indentation as the original.
            string sangria = mM.Groups[1].Value; // misma sangría que el original
            // A single entry with the mod.
            string bloque = sangria + "active_mods: 1\n" + sangria + "active_mods[0]: \"" + ENTRADA_MOD + "\"\n";
            // The new name line.
            string fila = mN.Groups[1].Value + "profile_name: \"" + nombre + "\"";
            // The later match is replaced first so the earlier index stays valid.
            foreach (Tuple<int, int, string> e in new Tuple<int, int, string>[] {
                Tuple.Create(mN.Index, mN.Length, fila), Tuple.Create(mM.Index, mM.Length, bloque) }.OrderByDescending(x => x.Item1))
                texto = texto.Substring(0, e.Item1) + e.Item3 + texto.Substring(e.Item1 + e.Item2);
            // The edited text.
            return texto;
        }

        // Partida de la que sacar el perfil de coches: de los perfiles sin el mod, la más reciente
        // que no sea de TruckersMP ni lleve ya un coche del mod y que MotivoNoVale acepte.
        static Partida ElegirOrigen(string appid, string carpetaDocs, out string motivo)
        {
            // motivo stays null when a save is found.
            motivo = null;
            // perfiles de la cuenta que NO llevan el mod y tienen alguna partida
            List<Tuple<string, List<Partida>>> perfiles = new List<Tuple<string, List<Partida>>>();
            // Profiles with a profile.sii, no mod and at least one save.
            foreach (string raiz in RaicesPerfiles(appid, carpetaDocs))
                foreach (string d in Directory.GetDirectories(raiz))
                    if (File.Exists(Path.Combine(d, "profile.sii")) && !LlevaElMod(d))
                    {
                        List<Partida> ps = PartidasDe(d);
                        if (ps.Count > 0) perfiles.Add(Tuple.Create(d, ps));
                    }
            // No profile qualifies.
            if (perfiles.Count == 0) { motivo = "No hay partida: abre el juego y crea tu perfil primero."; return null; }
            // Profiles are tried newest first by their latest save, which is item 0 since
            // PartidasDe sorts newest first.
            foreach (Tuple<string, List<Partida>> per in perfiles.OrderByDescending(x => x.Item2[0].Fecha))
            {
                // Set once a profile has a usable candidate.
                bool conduceOtro = false;
                // The first reason a save of this profile was refused.
                string malMotivo = null;
                // Backups are not used as a source.
                foreach (Partida p in per.Item2.Where(x => !EsCopiaConvoy(x.Carpeta)))
                {
                    // The parsed save.
                    Bsii s;
                    // Unreadable saves are skipped.
                    try { s = Leer(Descifrar(LeerFichero(Path.Combine(p.Carpeta, "game.sii")))); } catch { continue; }
                    // The model it drives.
                    string m = ModeloConducido(s);
                    // ni partidas de TruckersMP ni las que ya llevan un coche del mod
                    if (m == null || m.StartsWith("tmp.") || m.StartsWith("alderix.")) continue;
                    // A profile with a driven save stops the search here, even if all its saves
                    // are refused.
                    conduceOtro = true;
                    // Null means the save can take the car.
                    string no = MotivoNoVale(s);
                    // The first accepted save wins.
                    if (no == null) return p;
                    // Keeps the first reason.
                    if (malMotivo == null) malMotivo = no;
                }
                // Reports that profile's first reason.
                if (conduceOtro) { motivo = "Ninguna partida de tu perfil " + NombrePerfil(per.Item1) + " sirve ahora. " + malMotivo; return null; }
            }
            // No profile had a driven save.
            motivo = "No encuentro ninguna partida que sirva: juega con tu perfil normal, acaba la entrega y guarda.";
            return null;
        }

        // Ajustes del perfil que se copian al perfil de coches.
        static readonly Regex RE_AJUSTES = new Regex(@"^(controls\.sii|config[^.]*\.cfg|gearbox_layout_[^.]*\.sii)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns an existing own profile without changes. Otherwise it picks a source save,
        /// test-fits a car, and builds the new profile in a temporary folder under
        /// Documents/&lt;game&gt;. The folder is moved into profiles in one step, and the temporary
        /// folder is removed on any failure.
        /// </summary>
        public static object CochePerfil(string appid, string carpetaDocs, string nombreJuego, string proceso)
        {
            // Refused while the game runs.
            if (JuegoAbierto(proceso)) return Err("Cierra " + nombreJuego + " antes de preparar tu perfil de coches.");
            // Set while a temporary folder exists.
            string staging = null;   // carpeta temporal en Documentos: se retira si algo falla
            // Any failure removes the temporary folder.
            try
            {
                // An own profile already present.
                string existente = PerfilPropio(carpetaDocs);
                // Reports the existing profile and whether it lacks controls.sii.
                if (existente != null)
                    return new Dictionary<string, object>
                    {
                        { "ok", true }, { "creado", false },
                        { "perfil", NombrePerfil(existente) },
                        { "sinControles", !File.Exists(Path.Combine(existente, "controls.sii")) }
                    };
                // motivo explains a null result.
                Partida origen = ElegirOrigen(appid, carpetaDocs, out string motivo);
                // No usable save.
                if (origen == null) return Err(motivo);
                // comprobación: el coche se puede poner en esta partida
                byte[] cuerpo = Descifrar(LeerFichero(Path.Combine(origen.Carpeta, "game.sii")));
                // Test run on the source save; a failed check throws before anything is written,
                // and the result is dropped.
                PonerCoche(cuerpo, Leer(cuerpo), "golf");
                // New name from the source profile's name.
                string nombre = NombreNuevo(NombrePerfil(origen.Perfil));
                // el mismo hex en cualquier raíz de perfiles ya existe: no se pisa
                string hex = HexNombre(nombre), docs = Docs(carpetaDocs), destino = Path.Combine(docs, "profiles", hex);
                // The same folder name in any root is never overwritten.
                foreach (string raiz in RaicesPerfiles(appid, carpetaDocs))
                    if (Directory.Exists(Path.Combine(raiz, hex)))
                        return Err("Ya tienes un perfil llamado «" + nombre + "» que no es de MISANIA RUSH y no se toca. Cámbiale el nombre en el juego y vuelve a intentarlo.");

                // profile.sii nuevo: con el nombre nuevo y el mod de coches activo
                string profile = ProfileCoche(Encoding.UTF8.GetString(Descifrar(LeerFichero(Path.Combine(origen.Perfil, "profile.sii"))))
                    , nombre);
                // Ensures the profiles root exists.
                Directory.CreateDirectory(Path.Combine(docs, "profiles"));
                // Temporary folder on the same volume as the target, so Directory.Move can work.
                string temp = Path.Combine(docs, "misania-tmp-" + Guid.NewGuid().ToString("N"));
                // Marks the folder for cleanup.
                staging = temp;
                // Only the source save slot is copied, under its own name.
                string carpeta = Path.Combine(temp, "save", Path.GetFileName(origen.Carpeta));
                // Creates the profile and save folders.
                Directory.CreateDirectory(carpeta);
                // Top-level files only, without the profile files, backups and temporary files.
                foreach (string f in Directory.GetFiles(origen.Perfil))
                {
                    // File name for the filters.
                    string archivo = Path.GetFileName(f);
                    // These files are skipped.
                    if (archivo.Equals("profile.sii", StringComparison.OrdinalIgnoreCase) || archivo.Equals("profile.bak.sii", StringComparison.OrdinalIgnoreCase)
                        || archivo.EndsWith(".antes-misania", StringComparison.OrdinalIgnoreCase) || archivo.EndsWith(".misania-tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    // Copied through LeerFichero so a busy file is retried.
                    File.WriteAllBytes(Path.Combine(temp, archivo), LeerFichero(f));
                }
                // Los ajustes (controls.sii, config*.cfg, gearbox_layout_*.sii) se copian en su versión
                // más reciente de entre todas las raíces donde esté el perfil de origen.
                string hexOrigen = Path.GetFileName(origen.Perfil);
                // The copy with the latest write time of each settings file wins across the roots.
                foreach (IGrouping<string, string> g in RaicesPerfiles(appid, carpetaDocs).Select(raiz => Path.Combine(raiz, hexOrigen))
                        .Where(Directory.Exists).SelectMany(Directory.GetFiles)
                        .Where(f => RE_AJUSTES.IsMatch(Path.GetFileName(f))).GroupBy(f => Path.GetFileName(f).ToLowerInvariant()))
                    File.WriteAllBytes(Path.Combine(temp, Path.GetFileName(g.OrderByDescending(File.GetLastWriteTimeUtc).First())), LeerFichero(g.OrderByDescending(File.GetLastWriteTimeUtc).First()));
                // Sin controls.sii el juego pide la configuración de controles al arrancar.
                bool sinControles = !File.Exists(Path.Combine(temp, "controls.sii"));
                // The profile is written as text, UTF-8 without a BOM.
                File.WriteAllText(Path.Combine(temp, "profile.sii"), profile, new UTF8Encoding(false));
                // The save slot's files, without backups and temporary files.
                foreach (string f in Directory.GetFiles(origen.Carpeta))
                {
                    // Backups and temporary files are skipped.
                    string archivo = Path.GetFileName(f); if (archivo.EndsWith(".antes-misania", StringComparison.OrdinalIgnoreCase) || archivo.EndsWith(".misania-tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    // Copied through LeerFichero so a busy file is retried.
                    File.WriteAllBytes(Path.Combine(carpeta, archivo), LeerFichero(f));
                }
                // El juego puede haberse abierto mientras se preparaba: no se crea el perfil.
                if (JuegoAbierto(proceso)) { Directory.Delete(temp, true); return Err("Se ha abierto " + nombreJuego + " mientras se preparaba el perfil: no se ha creado."); }
                // The profile appears in one move.
                Directory.Move(temp, destino); // aparece entero o no aparece
                // Cleared so the catch does not delete the moved folder.
                staging = null;
                // Reports the new profile and its source.
                return new Dictionary<string, object> { { "ok", true }, { "creado", true }, { "perfil", nombre }, { "origen", NombrePerfil(origen.Perfil) }, { "partida", Path.GetFileName(origen.Carpeta) }, { "sinControles", sinControles } };
            }
            catch (Exception ex)
            {
                // Cleanup errors are ignored.
                if (staging != null) try { Directory.Delete(staging, true); } catch { }
                // Reports the failure and that existing profiles were not changed.
                return Err("No se ha podido preparar tu perfil de coches (" + ex.Message + "). Tus perfiles no se han tocado.");
            }
        }

        // save_time del perfil: el juego preselecciona al arrancar el perfil con el valor mayor.
        static readonly Regex RE_SAVE_TIME = new Regex(@"(?m)^([ \t]*save_time:[ \t]*)(\d+)");
        /// <summary>
        /// Null when the profile cannot be read or has no save_time.
        /// </summary>
        static long? SaveTime(string dir)
        {
            // Group 2 holds the digits.
            try { Match m = RE_SAVE_TIME.Match(Encoding.UTF8.GetString(Descifrar(LeerFichero(Path.Combine(dir, "profile.sii"))))); long t; return m.Success && long.TryParse(m.Groups[2].Value, out t) ? t : (long?)null; }
            catch { return null; }
        }

        // Perfil de coches propio (para el aviso de elección de perfil al arrancar el juego).
        public static string RutaPerfilPropio(string carpetaDocs)
        { try { return PerfilPropio(carpetaDocs); } catch { return null; } }
        // Nombre del perfil de coches propio tal y como lo muestra el juego (null = no hay perfil de coches).
        public static string NombrePerfilPropio(string carpetaDocs)
        { string p = RutaPerfilPropio(carpetaDocs); return p == null ? null : NombrePerfil(p); }

        // Todos los perfiles de la cuenta (con profile.sii), en todas las raíces de perfiles.
        static IEnumerable<string> TodosLosPerfiles(string appid, string carpetaDocs)
        {
            // A profile in several roots appears once per root.
            return RaicesPerfiles(appid, carpetaDocs).SelectMany(Directory.GetDirectories).Where(d => File.Exists(Path.Combine(d, "profile.sii")));
        }

        // Nombres de los perfiles de la cuenta que llevan el mod de coches.
        public static List<string> PerfilesConMod(string appid, string carpetaDocs)
        {
            // Names of profiles with the mod; any error gives an empty list.
            try { return TodosLosPerfiles(appid, carpetaDocs).Where(LlevaElMod).Select(NombrePerfil).ToList(); }
            catch { return new List<string>(); }
        }

        // Elige con qué perfil arranca el juego cambiando el save_time del perfil de coches:
        // con coche, uno mayor que el de todos los demás perfiles de la cuenta;
        // sin coche, uno menor que el mayor de los perfiles sin mod.
        public static object PerfilPorDefecto(string appid, string carpetaDocs, bool coche, string proceso)
        {
            try
            {
                // coche true raises the own profile's save_time above every other profile; false
                // lowers it below the highest profile without the mod. With others at 500 and 800
                // and own 700, coche gives 801; without coche and own 801, it gives 799.
                string propio = PerfilPropio(carpetaDocs);
                // Without an own profile, choosing the car is an error and not choosing it needs
                // no change.
                if (propio == null) return coche ? Err("Primero elige tu coche: hay que preparar su perfil.") : new Dictionary<string, object> { { "ok", true }, { "cambiado", false } };
                // Refused while the game runs.
                if (JuegoAbierto(proceso)) return Err("El juego está abierto: no se puede cambiar el perfil con el que arranca.");
                // los demás perfiles de la cuenta
                List<string> hermanos = TodosLosPerfiles(appid, carpetaDocs).Where(d => !string.Equals(d, propio, StringComparison.OrdinalIgnoreCase)).ToList();
                // The own profile's text, decrypted if needed.
                string ficha = Path.Combine(propio, "profile.sii"), texto = Encoding.UTF8.GetString(Descifrar(LeerFichero(ficha)));
                // Its save_time line.
                Match m = RE_SAVE_TIME.Match(texto);
                // The current save_time.
                long actual;
                // A profile without a readable save_time is refused.
                if (!m.Success || !long.TryParse(m.Groups[2].Value, out actual)) return Err("Tu perfil de coches no tiene el formato esperado.");
                // The value to write.
                long nuevo;
                // An own value already above the highest is kept; with no other values the ceiling
                // is 0.
                if (coche) { long techo = hermanos.Select(h => SaveTime(h)).Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(0L).Max(); nuevo = actual <= techo ? techo + 1 : actual; }
                else { long piso = hermanos.Where(d => !LlevaElMod(d)).Select(d => SaveTime(d)).Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(0L).Max(); if (piso == 0) return new Dictionary<string, object> { { "ok", true }, { "cambiado", false }, { "perfil", NombrePerfil(propio) } }; nuevo = actual >= piso ? piso - 1 : actual; }
                // Writes only when the value changes.
                if (nuevo != actual)
                {
                    // Only the digits are replaced.
                    string nueva = texto.Substring(0, m.Groups[2].Index) + nuevo + texto.Substring(m.Groups[2].Index + m.Groups[2].Length);
                    // Written as plain UTF-8 text through a temporary file and File.Replace, even
                    // if the original was encrypted.
                    string tmp = ficha + ".misania-tmp"; File.WriteAllText(tmp, nueva, new UTF8Encoding(false)); File.Replace(tmp, ficha, null);
                }
                // Reports whether the value changed.
                return new Dictionary<string, object> { { "ok", true }, { "cambiado", nuevo != actual }, { "perfil", NombrePerfil(propio) } };
            }
            catch (Exception ex) { return Err("No se ha podido preparar el perfil con el que arranca el juego (" + ex.Message + ")."); }
        }
    }
}
