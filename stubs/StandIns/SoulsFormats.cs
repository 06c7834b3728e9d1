// Stand-in for SoulsFormats, which no registry here serves. It holds only the members that Gideon
// and the stand-in game install call, in plain binary layouts of its own (little-endian): each file
// starts with the magic of the real format and holds just what the callers use.
// DCX: "DCX\0", the kind ("DFLT" or "KRAK"), the uncompressed length, then the compressed bytes.
// DFLT is zlib. KRAK is Oodle Kraken, which no package here provides: it is zlib under the KRAK tag.
using System.IO.Compression;
using System.Text;

namespace SoulsFormats
{
    public static class DCX
    {
        public enum DfltCompressionPreset { DFLT_Fastest, DFLT_Normal }

        public abstract class CompressionInfo
        {
            private protected CompressionInfo(string kind, CompressionLevel level)
            {
                Kind = kind;
                Level = level;
            }

            internal string Kind { get; }

            internal CompressionLevel Level { get; }
        }

        public class DcxDfltCompressionInfo : CompressionInfo
        {
            public DcxDfltCompressionInfo(DfltCompressionPreset preset)
                : base("DFLT", preset == DfltCompressionPreset.DFLT_Fastest ? CompressionLevel.Fastest : CompressionLevel.Optimal) { }
        }

        public class DcxKrakCompressionInfo : CompressionInfo
        {
            public DcxKrakCompressionInfo() : base("KRAK", CompressionLevel.Optimal) { }
        }

        internal static byte[] Compress(byte[] data, CompressionInfo compression)
        {
            using var output = new MemoryStream();
            using (var writer = new BinaryWriter(output, Encoding.ASCII, leaveOpen: true))
            {
                writer.Write(Encoding.ASCII.GetBytes("DCX\0" + compression.Kind));
                writer.Write(data.Length);
            }
            using (var zlib = new ZLibStream(output, compression.Level, leaveOpen: true))
            {
                zlib.Write(data);
            }
            return output.ToArray();
        }

        /// <summary>Hands back the bytes as they are, with no compression, when they hold no DCX.</summary>
        internal static byte[] Decompress(byte[] data, out CompressionInfo? compression)
        {
            compression = null;
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "DCX\0")
            {
                return data;
            }
            string kind = Encoding.ASCII.GetString(data, 4, 4);
            compression = kind switch
            {
                "DFLT" => new DcxDfltCompressionInfo(DfltCompressionPreset.DFLT_Normal),
                "KRAK" => new DcxKrakCompressionInfo(),
                _ => throw new InvalidDataException($"Unknown DCX kind {kind}."),
            };
            var result = new byte[BitConverter.ToInt32(data, 8)];
            using var zlib = new ZLibStream(new MemoryStream(data, 12, data.Length - 12), CompressionMode.Decompress);
            zlib.ReadExactly(result);
            return result;
        }
    }

    /// <summary>A file that may stand in a DCX; it is written back in the kind it was read in.</summary>
    public abstract class SoulsFile
    {
        private DCX.CompressionInfo? compression;

        protected static T Read<T>(string path) where T : SoulsFile, new()
        {
            var file = new T();
            byte[] data = DCX.Decompress(File.ReadAllBytes(path), out file.compression);
            using var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != file.Magic)
            {
                throw new InvalidDataException($"{path} is not a {file.Magic.TrimEnd('\0')} file.");
            }
            file.Deserialize(reader);
            return file;
        }

        protected abstract string Magic { get; }

        protected abstract void Deserialize(BinaryReader reader);

        protected abstract void Serialize(BinaryWriter writer);

        public void Write(string path) => File.WriteAllBytes(path, Pack(compression));

        public void Write(string path, DCX.CompressionInfo compression) => File.WriteAllBytes(path, Pack(compression));

        public byte[] Write(DCX.CompressionInfo compression) => Pack(compression);

        private byte[] Pack(DCX.CompressionInfo? compression)
        {
            using var output = new MemoryStream();
            using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(Encoding.ASCII.GetBytes(Magic));
                Serialize(writer);
            }
            return compression == null ? output.ToArray() : DCX.Compress(output.ToArray(), compression);
        }
    }

    /// <summary>"TPF\0", the texture count, then each texture's name, format, flags, platform and bytes.</summary>
    public class TPF : SoulsFile
    {
        public enum TPFPlatform : byte { PC }

        public class Texture
        {
            public Texture(string name, byte format, byte flags1, byte[] bytes, TPFPlatform platform)
            {
                Name = name;
                Format = format;
                Flags1 = flags1;
                Bytes = bytes;
                Platform = platform;
            }

            public string Name { get; set; }

            public byte[] Bytes { get; set; }

            internal byte Format { get; }

            internal byte Flags1 { get; }

            internal TPFPlatform Platform { get; }
        }

        public List<Texture> Textures { get; set; } = new();

        protected override string Magic => "TPF\0";

        public static TPF Read(string path) => Read<TPF>(path);

        protected override void Deserialize(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                byte format = reader.ReadByte();
                byte flags1 = reader.ReadByte();
                var platform = (TPFPlatform)reader.ReadByte();
                Textures.Add(new Texture(name, format, flags1, reader.ReadBytes(reader.ReadInt32()), platform));
            }
        }

        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(Textures.Count);
            foreach (var texture in Textures)
            {
                writer.Write(texture.Name);
                writer.Write(texture.Format);
                writer.Write(texture.Flags1);
                writer.Write((byte)texture.Platform);
                writer.Write(texture.Bytes.Length);
                writer.Write(texture.Bytes);
            }
        }
    }

    public static class Binder
    {
        [Flags]
        public enum FileFlags : byte { Flag2 = 0b10 }
    }

    public class BinderFile
    {
        public BinderFile(Binder.FileFlags flags, int id, string name, byte[] bytes)
        {
            Flags = flags;
            ID = id;
            Name = name;
            Bytes = bytes;
        }

        public Binder.FileFlags Flags { get; set; }

        public int ID { get; set; }

        public string Name { get; set; }

        public byte[] Bytes { get; set; }

        internal void WriteHeader(BinaryWriter writer)
        {
            writer.Write((byte)Flags);
            writer.Write(ID);
            writer.Write(Name);
        }

        internal static BinderFile ReadHeader(BinaryReader reader) =>
            new((Binder.FileFlags)reader.ReadByte(), reader.ReadInt32(), reader.ReadString(), Array.Empty<byte>());
    }

    /// <summary>"BND4", the file count, then each file's flags, ID, name and bytes.</summary>
    public class BND4 : SoulsFile
    {
        public List<BinderFile> Files { get; set; } = new();

        protected override string Magic => "BND4";

        public static BND4 Read(string path) => Read<BND4>(path);

        protected override void Deserialize(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var file = BinderFile.ReadHeader(reader);
                file.Bytes = reader.ReadBytes(reader.ReadInt32());
                Files.Add(file);
            }
        }

        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(Files.Count);
            foreach (var file in Files)
            {
                file.WriteHeader(writer);
                writer.Write(file.Bytes.Length);
                writer.Write(file.Bytes);
            }
        }
    }

    /// <summary>
    /// A split binder: the header file ("BHF4") lists each file's flags, ID, name, offset and
    /// length in the data file ("BDF4"), which holds the bytes one after another.
    /// </summary>
    public class BXF4
    {
        public List<BinderFile> Files { get; set; } = new();

        public static BXF4 Read(string bhdPath, string bdtPath)
        {
            var bxf = new BXF4();
            using var bhd = new BinaryReader(File.OpenRead(bhdPath), Encoding.UTF8);
            using var bdt = File.OpenRead(bdtPath);
            if (Encoding.ASCII.GetString(bhd.ReadBytes(4)) != "BHF4" || Encoding.ASCII.GetString(ReadAt(bdt, 0, 4)) != "BDF4")
            {
                throw new InvalidDataException($"{bhdPath} and {bdtPath} are not a BXF4 pair.");
            }
            int count = bhd.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var file = BinderFile.ReadHeader(bhd);
                file.Bytes = ReadAt(bdt, bhd.ReadInt64(), bhd.ReadInt32());
                bxf.Files.Add(file);
            }
            return bxf;
        }

        public void Write(string bhdPath, string bdtPath)
        {
            using var bhd = new BinaryWriter(File.Create(bhdPath), Encoding.UTF8);
            using var bdt = new BinaryWriter(File.Create(bdtPath));
            bhd.Write(Encoding.ASCII.GetBytes("BHF4"));
            bdt.Write(Encoding.ASCII.GetBytes("BDF4"));
            bhd.Write(Files.Count);
            foreach (var file in Files)
            {
                file.WriteHeader(bhd);
                bhd.Write(bdt.BaseStream.Position);
                bhd.Write(file.Bytes.Length);
                bdt.Write(file.Bytes);
            }
        }

        internal static byte[] ReadAt(Stream stream, long offset, int length)
        {
            var bytes = new byte[length];
            stream.Position = offset;
            stream.ReadExactly(bytes);
            return bytes;
        }
    }

    /// <summary>
    /// The game's archive header, read only: "BHD5", the bucket count, then per bucket its entry
    /// count and each entry's 64-bit name hash, offset and length in the .bdt.
    /// </summary>
    public class BHD5
    {
        public enum Game { EldenRing }

        public List<List<FileHeader>> Buckets { get; } = new();

        /// <summary>
        /// The game argument is ignored in this stub, so every header is read in the one layout
        /// above; in SoulsFormats it selects the header layout for that game.
        /// </summary>
        public static BHD5 Read(Stream stream, Game game)
        {
            var bhd = new BHD5();
            using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BHD5")
            {
                throw new InvalidDataException("Not a BHD5 header.");
            }
            int bucketCount = reader.ReadInt32();
            for (int b = 0; b < bucketCount; b++)
            {
                var bucket = new List<FileHeader>();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    bucket.Add(new FileHeader(reader.ReadUInt64(), reader.ReadInt64(), reader.ReadInt32()));
                }
                bhd.Buckets.Add(bucket);
            }
            return bhd;
        }

        public class FileHeader
        {
            private readonly long offset;
            private readonly int length;

            internal FileHeader(ulong fileNameHash, long offset, int length)
            {
                FileNameHash = fileNameHash;
                this.offset = offset;
                this.length = length;
            }

            public ulong FileNameHash { get; }

            /// <summary>
            /// The entry's bytes come back exactly as stored in this stub; in SoulsFormats this
            /// method also decrypts any AES-encrypted ranges that the entry's header lists.
            /// </summary>
            public byte[] ReadFile(FileStream bdtStream) => BXF4.ReadAt(bdtStream, offset, length);
        }
    }
}
