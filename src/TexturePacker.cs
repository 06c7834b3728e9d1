using SoulsFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using static Gideon.UserInput;

namespace Gideon
{
    public static class TexturePacker
    {
        public static string GetMD5HashFromFile(string fileName)
        {
            using MD5 md5 = MD5.Create();
            using FileStream stream = File.OpenRead(fileName);
            // Produces an uppercase hex string with no separators, 32 characters for MD5. Only
            // equality between files matters, so the format just has to stay the same for every
            // file in one run.
            return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
        }

        // Run once before all deos
        public static Message PackTexturesForDeployment(string modPath, string targetPath, string ddsPath)
        {
            // Keep a dict with {filename}: {MD5hash}
            Dictionary<string, string> packedHashes = new Dictionary<string, string>();

            // There may be texture names which map to the same name as another texture, we want to not pack these but register their name's in the mapping i.e
            // HKM|ma58_153 where ma58_153 is an override to HKM with the same texture, in this case we need to add HKM|ma58_153 to the mappings.ini
            // This will only work on a pure setup, TPF duplicates ARE NOT SUPPORTED. Fromsoftware titles do not support duplicate file names in TPF archives.
            Dictionary<string, string> mapping = new Dictionary<string, string>();

            // Check for DDS files in source folder
            string[] ddsFiles = Directory.GetFiles(ddsPath, "*.dds");

            if (ddsFiles.Length == 0)
            {
                return new Message
                {
                    Text = "There were no DDS files detected in the source folder, no action needed.",
                };
            }

            Directory.CreateDirectory(targetPath);

            // Delete existing TPFs
            foreach (var file in Directory.GetFiles(targetPath))
            {
                // Clears every file in the target folder, including an old mappings.ini, so stale
                // TPFs or mappings from an earlier run can't leak into the archive packers.
                File.Delete(file);
            }

            // Setup Oodle
            AssetUnpacker.GrabOodle(out nint? oodleHandle);

            try
            {
                foreach (var file in ddsFiles)
                {
                    // Create TPF
                    TPF tpf = new TPF();

                    // Get MD5 hash of file
                    string md5 = GetMD5HashFromFile(file);

                    // Name of Texture
                    string textureName = Path.GetFileNameWithoutExtension(file);

                    // Deduplication is by content, not by name. The first file with a given hash (in
                    // the order Directory.GetFiles returns) is packed, and every later identical file
                    // becomes a mapping to it instead of getting its own TPF.
                    if (packedHashes.Values.Contains(md5))
                    {
                        // Get duplicate file name
                        string dupeName = packedHashes.FirstOrDefault(x => x.Value == md5).Key;

                        // This texture is identical to another texture. Do not package it, instead map it in mappings.ini
                        if (!Program.Silent)
                            Console.WriteLine($"{textureName} is identical to {dupeName}, adding to mappings list and not packing texture.");

                        // Each texture name comes from a distinct file in the same folder, so each key
                        // is new. TryAdd only guards against a repeat being added twice.
                        mapping.TryAdd(textureName, dupeName);

                        continue;
                    }

                    // Load the DDS
                    var data = File.ReadAllBytes(file);

                    // Format of the file name should be ma58_000_hkm
                    // With the TPF Texture being HKM, mapped from ma58_000_HKM.png
                    // This is DDS
                    var texture = new TPF.Texture(textureName, 0x66, 0, data, TPF.TPFPlatform.PC);

                    tpf.Textures.Add(texture);

                    string outputFilePath = Path.Combine(targetPath, $"{textureName}.tpf.dcx");

                    if (File.Exists(outputFilePath))
                    {
                        File.Delete(outputFilePath);
                    }

                    // Each TPF holds exactly one texture named after its file, which the archive
                    // packers rely on when renaming or taking Textures[0].
                    tpf.Write(outputFilePath, new SoulsFormats.DCX.DcxDfltCompressionInfo(SoulsFormats.DCX.DfltCompressionPreset.DFLT_Fastest));

                    // This is recorded only after a successful write. A texture that is skipped as a
                    // duplicate never becomes a mapping target itself.
                    packedHashes.TryAdd(textureName, md5);
                }
            }
            finally
            {
                // Released even when a read or write throws, so the handle never stays loaded.
                AssetUnpacker.KillOodle(oodleHandle);
            }

            // Write mappings file, pipe delim with first texture name being what we're mapping to.
            if (mapping.Count > 0)
            {
                // The line format is "duplicate|original", e.g. "HKM|ma58_153". The archive
                // packers read field 0 as the entry to write and field 1 as the TPF whose data it
                // gets. No file is written when there are no duplicates, and the packers treat a
                // missing file as no mappings.
                File.WriteAllLines(Path.Combine(targetPath, "mappings.ini"), mapping.Select(x => $"{x.Key}|{x.Value}"));
            }

            return new Message { Text = $"Packed {ddsFiles.Length} textures for deployment." };
        }

        public static Message PackLayoutsForDeployment(string modPath, string targetPath, string layoutPath)
        {
            // Check for LAYOUT files in source folder
            string[] layoutFiles = Directory.GetFiles(layoutPath, "*.layout");

            if (layoutFiles.Length == 0)
            {
                return new Message
                {
                    Text = "There were no Layout files detected in the source folder, no action needed.",
                };
            }

            Directory.CreateDirectory(targetPath);

            foreach (var file in layoutFiles)
            {
                var name = Path.GetFileName(file);
                // Overwrites layouts of the same name from an earlier run.
                File.Copy(file, Path.Combine(targetPath, name), true);
            }

            return new Message { Text = $"Packed {layoutFiles.Length} layouts for deployment." };
        }

        public static Message PackSolo(string modPath, string projectName)
        {
            string targetBHD = Path.Combine(modPath, "menu", "hi", "00_Solo.tpfbhd");
            string targetBDT = Path.Combine(modPath, "menu", "hi", "00_Solo.tpfbdt");

            string texPath = Path.Combine(modPath, "menu", "deploy", "projects", projectName, "solo");

            // Both halves are required, because a BXF4 header is useless without its data file and
            // the reverse.
            if (!File.Exists(targetBHD) || !File.Exists(targetBDT))
            {
                return new Message
                {
                    Text = "Solo packer could not find the BHD/BDT files.",
                    Code = 1,
                };
            }

            if (!Directory.Exists(texPath))
            {
                return new Message
                {
                    Text = "Solo packer could not find the path containing the textures.",
                    Code = 1,
                };
            }

            // Solo packer works slightly differently as we packed up dupes in our tpfs above for the primary software, we CAN do it here because BND is not vanilla TPF archive
            // Gather all textures
            var textures = Directory.GetFiles(texPath, "*.tpf.dcx");

            // An empty folder is not an error. Code stays 0 so the caller can carry on with the
            // other packers.
            if (textures.Length == 0)
            {
                return new Message
                {
                    Text = "There were no textures detected in the target folder, no action needed.",
                    Code = 0,
                };
            }

            // Add in the mapping file if provided.
            var mapping = new Dictionary<string, string>();

            var mapFilename = Path.Combine(texPath, "mappings.ini");

            // We should in theory just be COPYING all these files, no need to skip dupes as they will map to themself. This is hunky dory.
            if (File.Exists(mapFilename))
            {
                // Turns "HKM|ma58_153" into dest texPath/HKM.tpf.dcx -> src
                // texPath/ma58_153.tpf.dcx. A line without a pipe throws IndexOutOfRange, and a
                // repeated first field throws in ToDictionary. Both happen outside the try, so
                // they propagate to the caller.
                mapping = File.ReadLines(mapFilename).ToDictionary(x => Path.Combine(texPath, $"{x.Split("|")[0]}.tpf.dcx"), x => Path.Combine(texPath, $"{x.Split("|")[1]}.tpf.dcx"));
            }

            // Add in textures that don't require mapping
            foreach (string texture in textures)
            {
                // Every real TPF maps to itself. This overwrites any mappings.ini entry with the
                // same key, so a file on disk always wins over a mapping.
                mapping[texture] = texture;
            }

            // Push back into the dict overriding the above, and ordering by key (filename)
            mapping = mapping.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Set up Oodle
            AssetUnpacker.GrabOodle(out nint? oodleHandle);

            // Counters
            int packedCount = 0;
            int replEntriesCount = 0;
            int newEntriesCount = 0;

            try
            {
                // Read in the BHD/BDTs
                var solo = BXF4.Read(targetBHD, targetBDT);

                // Start with our new index
                int idx = solo.Files.OrderByDescending(item => item.ID).First().ID + 1;

                // Loop through our mapped textures
                foreach (var (destTexture, srcTexture) in mapping)
                {
                    // Check if we're packing up a new name i.e we want to replace ma58_153.tpf.dcx entry with another entry's data, but the same name
                    // Determine file names
                    var destFileName = Path.GetFileName(destTexture);

                    // Splitting at the first dot strips both extensions, e.g. "ma58_153.tpf.dcx"
                    // -> "ma58_153". A name containing an extra dot would be cut short.
                    var srcNameNoExt = Path.GetFileName(srcTexture).Split(".", 2)[0];
                    // Actual file name
                    var destNameNoExt = Path.GetFileName(destTexture).Split(".", 2)[0];

                    // Read in our TPF
                    byte[] data;

                    // A mapped entry reuses another texture's TPF. The inner texture has to carry
                    // the destination name, or the entry would still expose the source texture's
                    // name.
                    if (srcNameNoExt != destNameNoExt)
                    {
                        var tpf = TPF.Read(srcTexture);

                        // Replace all textures with new texture name
                        tpf.Textures = tpf.Textures.Select(tex =>
                        {
                            // Only textures named exactly like the source file are renamed. Any
                            // others inside the TPF keep their names.
                            if (tex.Name == srcNameNoExt)
                            {
                                tex.Name = destNameNoExt;
                            }
                            return tex;
                        }).ToList();

                        // Write, write TPF to archive
                        data = tpf.Write(new SoulsFormats.DCX.DcxDfltCompressionInfo(SoulsFormats.DCX.DfltCompressionPreset.DFLT_Normal));
                    }
                    else
                    {
                        // Write, write TPF to archive
                        data = File.ReadAllBytes(srcTexture);
                    }

                    // Setup our destName for TPF entries, doesn't actually matter too much we'll use the same path structure as DarkScript
                    var savename = $"00_Solo\\{destFileName}";

                    // Setup the entry
                    var file = solo.Files.Find(file => file.Name == savename);

                    // An entry with the same path is replaced in place and keeps its ID. Only
                    // unmatched names get a new ID.
                    if (file != null)
                    {
                        file.Flags = Binder.FileFlags.Flag2;

                        file.Bytes = data;

                        replEntriesCount++;
                    }
                    else
                    {
                        // Create a new entry
                        var entry = new BinderFile(Binder.FileFlags.Flag2, idx, savename, data);
                        solo.Files.Add(entry);

                        newEntriesCount++;
                    }

                    // idx advances on replacements too, so new IDs can skip numbers. They stay
                    // unique because they always start above the old maximum.
                    idx += 1;
                    packedCount++;
                }
                //Write the BXF4
                solo.Write(targetBHD, targetBDT);
            }
            catch (EndOfStreamException e)
            {
                // There is no finally block, so Oodle has to be released in each catch before
                // returning, as well as after success.
                AssetUnpacker.KillOodle(oodleHandle);

                return new Message()
                {
                    Code = 1,
                    Text = $"Your Solo archive is malformed, please delete menu{Path.DirectorySeparatorChar}hi{Path.DirectorySeparatorChar}00_Solo.tpfbdt and 00_Solo.tpfbhd, verify game files on Steam and try again: {e}",
                };
            }
            catch (Exception e)
            {
                AssetUnpacker.KillOodle(oodleHandle);

                return new Message()
                {
                    Code = 1,
                    Text = $"Error while packing the Solo archive: {e}",
                };
            }

            // Kill Oodle
            AssetUnpacker.KillOodle(oodleHandle);

            return new Message() { Text = $"Solo archive: Successfully wrote {packedCount} files ({newEntriesCount} new files, {replEntriesCount} existing files replaced)" };
        }

        public static Message PackMap(string modPath, string projectName)
        {
            string targetBHD = Path.Combine(modPath, "menu", "71_maptile.tpfbhd");
            string targetBDT = Path.Combine(modPath, "menu", "71_maptile.tpfbdt");

            string texPath = Path.Combine(modPath, "menu", "deploy", "projects", projectName, "map");

            if (!File.Exists(targetBHD) || !File.Exists(targetBDT))
            {
                return new Message
                {
                    Text = "Map packer could not find the BHD/BDT files.",
                    Code = 1,
                };
            }

            if (!Directory.Exists(texPath))
            {
                return new Message
                {
                    Text = "Map packer could not find the path containing the textures.",
                    Code = 1,
                };
            }

            // Map packer works slightly differently as we packed up dupes in our tpfs above for the primary software, we CAN do it here because BND is not vanilla TPF archive
            // Gather all textures
            string[] textures = Directory.GetFiles(texPath, "*.tpf.dcx");

            if (textures.Length == 0)
            {
                return new Message
                {
                    Text = "There were no textures detected in the target folder, no action needed.",
                    Code = 0,
                };
            }

            // Add in the mapping file if provided.
            var mapping = new Dictionary<string, string>();

            var mapFilename = Path.Combine(texPath, "mappings.ini");

            // We should in theory just be COPYING all these files, no need to skip dupes as they will map to themself. This is hunky dory.
            if (File.Exists(mapFilename))
            {
                mapping = File.ReadLines(mapFilename).ToDictionary(x => Path.Combine(texPath, $"{x.Split("|")[0]}.tpf.dcx"), x => Path.Combine(texPath, $"{x.Split("|")[1]}.tpf.dcx"));
            }

            // Add in textures that don't require mapping
            foreach (string texture in textures)
            {
                mapping[texture] = texture;
            }

            // Push back into the dict overriding the above, and ordering by key (filename)
            mapping = mapping.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Set up Oodle
            AssetUnpacker.GrabOodle(out nint? oodleHandle);

            // Counters
            int packedCount = 0;
            int replEntriesCount = 0;
            int newEntriesCount = 0;

            try
            {
                // Read in the BHD/BDTs
                var maptile = BXF4.Read(targetBHD, targetBDT);

                // Start with our new index
                int idx = maptile.Files.OrderByDescending(item => item.ID).First().ID + 1;

                // Loop through our mapped textures
                foreach (var (destTexture, srcTexture) in mapping)
                {
                    // Check if we're packing up a new name i.e we want to replace ma58_153.tpf.dcx entry with another entry's data, but the same name
                    // Determine file names
                    var destFileName = Path.GetFileName(destTexture);

                    // Same name stripping as the Solo packer: "ma58_000_hkm.tpf.dcx" ->
                    // "ma58_000_hkm".
                    var srcNameNoExt = Path.GetFileName(srcTexture).Split(".", 2)[0];
                    // Actual file name
                    var destNameNoExt = Path.GetFileName(destTexture).Split(".", 2)[0];

                    // Read in our TPF
                    byte[] data;

                    if (srcNameNoExt != destNameNoExt)
                    {
                        var tpf = TPF.Read(srcTexture);

                        // Replace all textures with new texture name
                        tpf.Textures = tpf.Textures.Select(tex =>
                        {
                            if (tex.Name == srcNameNoExt)
                            {
                                tex.Name = destNameNoExt;
                            }
                            return tex;
                        }).ToList();

                        // Write, write TPF to archive
                        data = tpf.Write(new SoulsFormats.DCX.DcxKrakCompressionInfo());
                    }
                    else
                    {
                        // Write, write TPF to archive
                        data = File.ReadAllBytes(srcTexture);
                    }

                    // Setup our destName for TPF entries, doesn't actually matter too much we'll use the same path structure as DarkScript
                    var savename = $@"71_MapTile\{destFileName}";

                    // Setup the entry
                    var file = maptile.Files.Find(file => file.Name == savename);

                    // Replacement keeps the existing entry's ID. Its flags are reset to Flag2,
                    // matching new entries.
                    if (file != null)
                    {
                        file.Flags = Binder.FileFlags.Flag2;

                        file.Bytes = data;

                        replEntriesCount++;
                    }
                    else
                    {
                        // Create a new entry
                        var entry = new BinderFile(Binder.FileFlags.Flag2, idx, savename, data);
                        maptile.Files.Add(entry);

                        newEntriesCount++;
                    }

                    // Advances on replacements as well, leaving gaps but keeping new IDs above
                    // every existing one.
                    idx += 1;
                    packedCount++;
                }
                //Write the BXF4
                maptile.Write(targetBHD, targetBDT);
            }
            catch (EndOfStreamException e)
            {
                // Each exit path releases Oodle itself, because the method returns from inside the
                // catch.
                AssetUnpacker.KillOodle(oodleHandle);

                return new Message()
                {
                    Code = 1,
                    Text = $"Your Map archive is malformed, please delete menu{Path.DirectorySeparatorChar}71_maptile.tpfbdt and 71_maptile.tpfbhd, verify game files on Steam and try again: {e}",
                };
            }
            catch (Exception e)
            {
                AssetUnpacker.KillOodle(oodleHandle);

                return new Message()
                {
                    Code = 1,
                    Text = $"Error while packing the Map archive: {e}",
                };
            }

            // Kill Oodle
            AssetUnpacker.KillOodle(oodleHandle);

            return new Message() { Text = $"Map archive: Successfully wrote {packedCount} files ({newEntriesCount} new files, {replEntriesCount} existing files replaced)" };
        }

        public static Message PackCommon(string modPath, string projectName)
        {
            string targetTPF = Path.Combine(modPath, "menu", "hi", "01_common.tpf.dcx");

            string texPath = Path.Combine(modPath, "menu", "deploy", "projects", projectName, "common");

            if (!File.Exists(targetTPF))
            {
                return new Message
                {
                    Text = "Common packer could not find the DCX file.",
                    Code = 1,
                };
            }

            if (!Directory.Exists(texPath))
            {
                return new Message
                {
                    Text = "Common packer could not find the path containing the textures.",
                    Code = 1,
                };
            }

            // Common packer works slightly differently as we packed up dupes in our tpfs above for the primary software, we CAN do it here because BND is not vanilla TPF archive
            // Gather all textures
            string[] textures = Directory.GetFiles(texPath, "*.tpf.dcx");

            if (textures.Length == 0)
            {
                return new Message
                {
                    Text = "There were no textures detected in the target folder, no action needed.",
                    Code = 0,
                };
            }

            // Add in the mapping file if provided.
            var mapping = new Dictionary<string, string>();

            var mapFilename = Path.Combine(texPath, "mappings.ini");

            // We should in theory just be COPYING all these files, no need to skip dupes as they will map to themself. This is hunky dory.
            if (File.Exists(mapFilename))
            {
                mapping = File.ReadLines(mapFilename).ToDictionary(x => Path.Combine(texPath, $"{x.Split("|")[0]}.tpf.dcx"), x => Path.Combine(texPath, $"{x.Split("|")[1]}.tpf.dcx"));
            }

            // Add in textures that don't require mapping
            foreach (string texture in textures)
            {
                mapping[texture] = texture;
            }

            // Push back into the dict overriding the above, and ordering by key (filename)
            mapping = mapping.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Set up Oodle
            AssetUnpacker.GrabOodle(out nint? oodleHandle);

            // Counters
            int packedCount = 0;
            int replEntriesCount = 0;
            int newEntriesCount = 0;

            try
            {
                // Read in the TPF
                var common = TPF.Read(targetTPF);

                foreach (var (destTexture, srcTexture) in mapping)
                {
                    // We don't need to check if the TPF is a placebo as the source textures we pack up should be TPFs, rename wherever the fuck we need too, mind.
                    // Read the data
                    var srcTPF = TPF.Read(srcTexture);

                    // Get the name of the texture we want to overwrite, and then forcibly rename the texture we want to replace.
                    // ma58_0195_l_ma_WgB0_p_diffuse.dds
                    var destName = Path.GetFileName(destTexture).Split(".", 2)[0];

                    // Only the first texture of each source TPF is used, and an empty TPF throws
                    // here. Files from PackTexturesForDeployment hold exactly one texture.
                    var tex = srcTPF.Textures[0];
                    // Renaming to the destination lets a mapped duplicate be stored under its own
                    // name inside the shared TPF.
                    tex.Name = destName;


                    // Setup the entry
                    var file = common.Textures.Find(file => file.Name == destName);

                    if (file != null)
                    {
                        // Only the pixel data is replaced. The existing entry keeps its other
                        // fields, so the new data should match what that entry declares.
                        file.Bytes = tex.Bytes;

                        replEntriesCount++;
                    }
                    else
                    {
                        // The source texture object itself is added, already carrying the
                        // destination name.
                        common.Textures.Add(tex);

                        newEntriesCount++;
                    }

                    packedCount++;
                }
                // Write the TPF
                common.Write(targetTPF);
            }
            catch (Exception e)
            {
                // Nothing is written on failure because common.Write comes last in the try, so the
                // target TPF stays as it was.
                AssetUnpacker.KillOodle(oodleHandle);

                return new Message()
                {
                    Code = 1,
                    Text = $"Error while packing the Common archive: {e}",
                };
            }

            // Kill Oodle
            AssetUnpacker.KillOodle(oodleHandle);

            return new Message() { Text = $"Common archive: Successfully wrote {packedCount} files ({newEntriesCount} new files, {replEntriesCount} existing files replaced)" };
        }

        public static Message PackLayout(string modPath, string projectName)
        {
            string targetDCX = Path.Combine(modPath, "menu", "hi", "01_common.sblytbnd.dcx");

            string layoutsPath = Path.Combine(modPath, "menu", "deploy", "projects", projectName, "layout");

            if (!File.Exists(targetDCX))
            {
                return new Message
                {
                    Text = "Layout packer could not find the DCX file.",
                    Code = 1,
                };
            }

            if (!Directory.Exists(layoutsPath))
            {
                return new Message
                {
                    Text = "Layout packer could not find the path containing the layouts.",
                    Code = 1,
                };
            }

            // Gather all layouts
            string[] layouts = Directory.GetFiles(layoutsPath, "*.layout");

            if (layouts.Length == 0)
            {
                return new Message
                {
                    Text = "There were no layouts detected in the target folder, no action needed.",
                    Code = 0,
                };
            }

            // Set up Oodle
            AssetUnpacker.GrabOodle(out nint? oodleHandle);

            // Counters
            int packedCount = 0;
            int replEntriesCount = 0;
            int newEntriesCount = 0;

            try
            {
                // Read in the DCX
                var common = BND4.Read(targetDCX);

                // Start with our new index
                int idx = common.Files.OrderByDescending(item => item.ID).First().ID + 1;

                foreach (var layout in layouts)
                {   
                    // Read data

                    var data = File.ReadAllBytes(layout);

                    var layoutFileName = Path.GetFileName(layout);

                    // Setup the entry
                    var file = common.Files.Find(file => file.Name.Split('\\', '/').Last() == layoutFileName);

                    if (file != null)
                    {
                        file.Bytes = data;

                        replEntriesCount++;
                    }
                    else
                    {
                        // Create a new entry
                        // Keep structure with DarkScript, at the end (01_common) we would expect \hi i.e \hi\0012345.png
                        BinderFile entry = new BinderFile(
                            Binder.FileFlags.Flag2,
                            idx,
                            $"N:\\GR\\data\\Menu\\ScaleForm\\SBLayout\\01_Common\\Hi\\{layoutFileName}",
                            data);

                        common.Files.Add(entry);

                        newEntriesCount++;
                    }

                    // Advances on replacements too, matching the texture packers.
                    idx += 1;
                    packedCount++;
                }
                //Write the DCX
                common.Write(targetDCX);
            }
            catch (Exception e)
            {
                // The binder is written only after every layout is processed, so a failure leaves
                // the target file untouched.
                AssetUnpacker.KillOodle(oodleHandle);

                return new Message()
                {
                    Code = 1,
                    Text = $"Error while packing the Layout archive: {e}",
                };
            }

            // Kill Oodle
            AssetUnpacker.KillOodle(oodleHandle);

            return new Message() { Text = $"Layout archive: Successfully wrote {packedCount} files ({newEntriesCount} new files, {replEntriesCount} existing files replaced)" };
        }
    }
}
