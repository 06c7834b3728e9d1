// Stand-in for the game ELDEN RING, a host program that is not rebuilt here. Run with a home
// folder, it writes there the Steam library list and a small game install whose Data0.bhd/.bdt
// (plain BHD5 stand-in layout) hold the six menu archives Gideon unpacks and one file it never
// asks for, each made of small distinct bytes, so the player's install runs with HOME=<home>.
using System.Text;
using SoulsFormats;

namespace GameInstall
{
    public static class Program
    {
        private const int BucketCount = 4;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: GameInstall <home folder>");
                return 2;
            }
            string library = Path.GetFullPath(Path.Combine(args[0], ".steam", "steam"));
            string game = Path.Combine(library, "steamapps", "common", "ELDEN RING", "Game");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(library, "steamapps", "libraryfolders.vdf"),
                $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{library.Replace(@"\", @"\\")}\"\n\t}}\n}}\n");
            File.WriteAllBytes(Path.Combine(game, "oo2core_6_win64.dll"), Array.Empty<byte>());

            var krak = new DCX.DcxKrakCompressionInfo();
            var files = new Dictionary<string, byte[]>();
            AddSplitBinder(files, "/menu/hi/00_solo", "00_Solo", "MENU_Load_00001", "MENU_Load_00002", "MENU_Knowledge_00001");
            AddSplitBinder(files, "/menu/71_maptile", "71_MapTile", "MENU_MapTile_M00_L0_00_00_00000000", "MENU_MapTile_M00_L0_00_01_00000000");

            var common = new TPF();
            foreach (string name in new[] { "SB_Icon_01", "SB_Icon_02", "SB_Icon_03" })
            {
                common.Textures.Add(new TPF.Texture(name, 0x66, 0, Bytes("DDS " + name), TPF.TPFPlatform.PC));
            }
            files["/menu/hi/01_common.tpf.dcx"] = common.Write(krak);

            var layouts = new BND4();
            int id = 0;
            foreach (string name in new[] { "01_Common_Icon_01.layout", "01_Common_Icon_02.layout" })
            {
                layouts.Files.Add(new BinderFile(Binder.FileFlags.Flag2, id++, $@"N:\GR\data\Menu\ScaleForm\SBLayout\01_Common\Hi\{name}", Bytes($"<TextureAtlas name=\"{name}\"/>")));
            }
            files["/menu/hi/01_common.sblytbnd.dcx"] = layouts.Write(krak);
            files["/regulation.bin"] = Bytes("stand-in regulation");

            WriteData0(game, files);
            Console.WriteLine($"Wrote a stand-in ELDEN RING install in {game}");
            return 0;
        }

        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>A BXF4 of one-texture KRAK TPFs named folder\name.tpf.dcx, as path.tpfbhd and path.tpfbdt.</summary>
        private static void AddSplitBinder(Dictionary<string, byte[]> files, string path, string folder, params string[] names)
        {
            var binder = new BXF4();
            for (int i = 0; i < names.Length; i++)
            {
                var tpf = new TPF();
                tpf.Textures.Add(new TPF.Texture(names[i], 0x66, 0, Bytes("DDS " + names[i]), TPF.TPFPlatform.PC));
                binder.Files.Add(new BinderFile(Binder.FileFlags.Flag2, i, $@"{folder}\{names[i]}.tpf.dcx", tpf.Write(new DCX.DcxKrakCompressionInfo())));
            }
            string temp = Path.GetTempFileName();
            binder.Write(temp + ".bhd", temp + ".bdt");
            files[path + ".tpfbhd"] = File.ReadAllBytes(temp + ".bhd");
            files[path + ".tpfbdt"] = File.ReadAllBytes(temp + ".bdt");
            foreach (string leftover in new[] { temp, temp + ".bhd", temp + ".bdt" })
            {
                File.Delete(leftover);
            }
        }

        /// <summary>
        /// Data0.bhd: "BHD5", the bucket count, then per bucket its entry count and each entry's
        /// name hash, offset and length in Data0.bdt. An entry goes to bucket hash % BucketCount.
        /// </summary>
        private static void WriteData0(string game, Dictionary<string, byte[]> files)
        {
            var buckets = Enumerable.Range(0, BucketCount).Select(_ => new List<(ulong Hash, long Offset, int Length)>()).ToList();
            using (var bdt = File.Create(Path.Combine(game, "Data0.bdt")))
            {
                foreach (var (path, bytes) in files)
                {
                    ulong hash = Hash(path);
                    buckets[(int)(hash % BucketCount)].Add((hash, bdt.Position, bytes.Length));
                    bdt.Write(bytes);
                }
            }
            using var bhd = new BinaryWriter(File.Create(Path.Combine(game, "Data0.bhd")));
            bhd.Write(Encoding.ASCII.GetBytes("BHD5"));
            bhd.Write(BucketCount);
            foreach (var bucket in buckets)
            {
                bhd.Write(bucket.Count);
                foreach (var (hash, offset, length) in bucket)
                {
                    bhd.Write(hash);
                    bhd.Write(offset);
                    bhd.Write(length);
                }
            }
        }

        /// <summary>The game's 64-bit path hash: lower case, '/' for '\', led by '/', h = h * 133 + c.</summary>
        private static ulong Hash(string path)
        {
            path = path.Replace('\\', '/').ToLowerInvariant();
            if (!path.StartsWith('/'))
            {
                path = "/" + path;
            }
            return path.Aggregate(0UL, (h, c) => h * 133 + c);
        }
    }
}
