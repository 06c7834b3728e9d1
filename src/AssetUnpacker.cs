/*
 * Pulls selected menu archives out of the game's packed data into a mod folder. CreateAssets works
 * out which outputs are missing, finds the game folder, loads Oodle, then reads the Data0 header.
 * The header is read as plain BHD5 data, or first run through DecryptRsa with the embedded key. It
 * then walks every bucket entry and compares each FileNameHash with the ComputeHash of fixed
 * archive paths. Each match's bytes are read from Data0.bdt into the matching mod path. The Oodle
 * handle from GrabOodle is released with KillOodle on every path after it loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;
using SoulsFormats;
using SoulsOodleLib;
using static System.Text.Encoding;

namespace Gideon;

public static class AssetUnpacker
{
    /// <summary>
    /// PEM public key that GetKeyOrDefault parses and DecryptRsa uses when the header does not
    /// begin with the plain BHD5 magic.
    /// </summary>
    private static string data0Key = @"-----BEGIN RSA PUBLIC KEY-----
MIIBCwKCAQEA9Rju2whruXDVQZpfylVEPeNxm7XgMHcDyaaRUIpXQE0qEo+6Y36L
P0xpFvL0H0kKxHwpuISsdgrnMHJ/yj4S61MWzhO8y4BQbw/zJehhDSRCecFJmFBz
3I2JC5FCjoK+82xd9xM5XXdfsdBzRiSghuIHL4qk2WZ/0f/nK5VygeWXn/oLeYBL
jX1S8wSSASza64JXjt0bP/i6mpV2SLZqKRxo7x2bIQrR1yHNekSF2jBhZIgcbtMB
xjCywn+7p954wjcfjxB5VWaZ4hGbKhi1bhYPccht4XnGhcUTWO3NmJWslwccjQ4k
sutLq3uRjLMM0IeTkQO6Pv8/R7UNFtdCWwIERzH8IQ==
-----END RSA PUBLIC KEY-----";

    /// <summary>
    /// Decrypts a whole file block by block with RSA and returns the plaintext in a new
    /// MemoryStream owned by the caller. Throws ArgumentNullException for a null path or key.
    /// </summary>
    private static MemoryStream DecryptRsa(string filePath, string key)
    {
        if (filePath == null) {
            throw new ArgumentNullException(nameof(filePath));
        }
        if (key == null) {
            throw new ArgumentNullException(nameof(key));
        }
        var rsaKey = GetKeyOrDefault(key);
        var engine = new RsaEngine();
        // false puts the engine in its decrypting direction, here driven by a public key.
        engine.Init(false, rsaKey);
        var decrypted = new MemoryStream();

        using (var fs = File.OpenRead(filePath)) {
            var inputBlockSize = engine.GetInputBlockSize();
            var outputBlockSize = engine.GetOutputBlockSize();
            var inBuff = new byte[inputBlockSize];
            // Each input block of the engine's input size becomes one output block. The file is
            // expected to be a sequence of whole blocks.
            while (fs.Read(inBuff, 0, inBuff.Length) > 0) {
                var outBuff = engine.ProcessBlock(inBuff, 0, inputBlockSize);
                // RSA output comes back as a number with leading zero bytes dropped, so short
                // results are left-padded. For example, with an output size of 255 and a 253-byte
                // result, diff is 2 and the bytes are copied in at offset 2 behind two zero bytes,
                // which keeps every block the same width.
                var diff = outputBlockSize - outBuff.Length;
                if (diff > 0) {
                    var outPadded = new byte[outputBlockSize];
                    outBuff.CopyTo(outPadded, diff);
                    outBuff = outPadded;
                }

                decrypted.Write(outBuff, 0, outBuff.Length);
            }
        }

        // Rewound so BHD5.Read starts at the first decrypted byte.
        decrypted.Seek(0, SeekOrigin.Begin);
        return decrypted;
    }
    
    /// <summary>
    /// Multipliers for ComputeHash: 37 for the 32-bit hash of older games and 133 for the 64-bit
    /// hash.
    /// </summary>
    const uint PRIME = 37;
    const ulong PRIME64 = 133;
    /// <summary>
    /// Paths inside the archive, written in the lowercase, forward-slash, leading-slash form that
    /// ComputeHash produces, so their hashes match the header entries.
    /// </summary>
    const string archiveSoloBdtPath    = "/menu/hi/00_solo.tpfbdt";
    const string archiveSoloBhdPath    = "/menu/hi/00_solo.tpfbhd";
    const string archiveCommonLayoutPath = "/menu/hi/01_common.sblytbnd.dcx";
    const string archiveCommonPath     = "/menu/hi/01_common.tpf.dcx";
    const string archiveMapBdtPath     = "/menu/71_maptile.tpfbdt";
    const string archiveMapBhdPath     = "/menu/71_maptile.tpfbhd";

    /// <summary>
    /// Hashes an archive path the way BHD5 entries store FileNameHash. The path is trimmed,
    /// backslashes become '/', it is lowercased and given a leading '/', then it is folded
    /// character by character as hash = hash * prime + char.
    /// </summary>
    private static ulong ComputeHash(string path, BHD5.Game game)
    {
        path = path.Trim().Replace('\\', '/').ToLowerInvariant();
        
        // Make sure all paths start with '/'.
        if (!path.StartsWith('/'))
        {
            path = @"/" + path;
        }

        // Relies on the ordering of the BHD5.Game enum: values before EldenRing use the 32-bit
        // fold, which wraps modulo 2^32 in an unchecked context and is widened to ulong on return.
        if (game < BHD5.Game.EldenRing)
        {
            // Example for "a": it becomes "/a", then 0*37+47 = 47, then 47*37+97 = 1836.
            return path.Aggregate(0U, (i, c) => i * PRIME + c);
        }

        // Same example with 64-bit: 47*133+97 = 6348.
        return path.Aggregate(0UL, (i, c) => i * PRIME64 + c);
    }
    /// <summary>
    /// Returns null instead of throwing when the text is not valid PEM, or when the object it holds
    /// is not an asymmetric key.
    /// </summary>
    public static AsymmetricKeyParameter? GetKeyOrDefault(string key) {
        try {
            var reader = new PemReader(new StringReader(key));
            return reader.ReadObject() as AsymmetricKeyParameter;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Loads the Oodle library, using gamePath when given. Any message the library passes to the
    /// callback replaces the empty default with Code 1 and that text, so callers test Code == 1 for
    /// failure and must pass the handle to KillOodle afterwards.
    /// </summary>
    public static UserInput.Message GrabOodle(out nint? handle, string? gamePath = null) {
        UserInput.Message msg = new();
        handle = Oodle.GrabOodle(s => { msg = new UserInput.Message() { Code = 1, Text = s }; }, true, true, gamePath);
        return msg;
    }
    
    public static void KillOodle(nint? oodleHandle) {
        Oodle.KillOodle(oodleHandle);
    }
    
    
    /// <summary>
    /// Each flag asks for one output, but only outputs missing from the mod folder are extracted.
    /// Returns Code 1 with text on failure, or a plain message that states how many files were
    /// written.
    /// </summary>
    public static UserInput.Message CreateAssets(string modPath, bool unpackSolo, bool unpackCommon, bool unpackLayout, bool unpackMap) {
        string tpfbhdPath = Path.Combine(modPath, "menu", "hi", "00_Solo.tpfbhd");
        string tpfbdtPath = Path.Combine(modPath, "menu", "hi", "00_Solo.tpfbdt");
        string commonTpfPath = Path.Combine(modPath, "menu", "hi", "01_common.tpf.dcx");
        string layoutPath = Path.Combine(modPath, "menu", "hi", "01_common.sblytbnd.dcx");
        string mapTpfbhdPath = Path.Combine(modPath, "menu", "71_maptile.tpfbhd");
        string mapTpfbdtPath = Path.Combine(modPath, "menu", "71_maptile.tpfbdt");
        
        bool unpackingSolo = false;
        bool unpackingCommon = false;
        bool unpackingLayout = false;
        bool unpackingMap = false;
        
        // The .tpfbhd and .tpfbdt files form a pair. If either is missing, both are deleted and
        // both are extracted again, so a header never sits next to a data file from another
        // extraction.
        if ((!File.Exists(tpfbdtPath) || !File.Exists(tpfbhdPath)) && unpackSolo) {
            if (File.Exists(tpfbdtPath)) {
                File.Delete(tpfbdtPath);
            }
            if (File.Exists(tpfbhdPath)) {
                File.Delete(tpfbhdPath);
            }
            unpackingSolo = true;
        }

        if (!File.Exists(commonTpfPath) && unpackCommon) {
            unpackingCommon = true;
        }

        if (!File.Exists(layoutPath) && unpackLayout) {
            unpackingLayout = true;
        }
        
        if ((!File.Exists(mapTpfbdtPath) || !File.Exists(mapTpfbhdPath)) && unpackMap) {
            if (File.Exists(mapTpfbdtPath)) {
                File.Delete(mapTpfbdtPath);
            }
            if (File.Exists(mapTpfbhdPath)) {
                File.Delete(mapTpfbhdPath);
            }
            unpackingMap = true;
        }
        
        // Returns before the game folder or Oodle is touched when nothing needs extracting.
        if (!unpackingSolo && !unpackingCommon && !unpackingLayout && !unpackingMap) {
            return new UserInput.Message() { Text = "All files already accounted for, no need to unpack." };
        }
        
        

        // Looks only for the er game entry. The callback passed in throws away any message it is
        // given.
        string fromsoftPath = AssetLocator.GetGamePath(new List<AssetLocator.Game> { AssetLocator.Game.er },s => {},true)!;
        
        if (fromsoftPath == null) {
            return new UserInput.Message() { Code = 1, Text = $"The Game folder could not be located." };
        }
        
        string bhdPath = Path.Combine(fromsoftPath, "Data0.bhd");
        string bdtPath = Path.Combine(fromsoftPath, "Data0.bdt");

        // Oodle is loaded before the archive is read. From here on, each exit calls KillOodle,
        // either directly or in the finally block.
        var oodle = GrabOodle(out var oodleHandle, fromsoftPath);

        if (oodle.Code == 1) {
            return oodle;
        }
        
        BHD5? bhd = null;
        
        try
        {
            bool encrypted;
            
            // Reads the 4-byte magic. If the file is shorter, the buffer keeps its zero bytes and
            // the header is treated as encrypted.
            using (var fileStream = File.OpenRead(bhdPath))
            {
                var buffer = new byte[4];
                fileStream.Read(buffer, 0, 4);
                encrypted = ASCII.GetString(buffer) != "BHD5";
            }

            // The DecryptRsa stream and the raw file stream are both disposed once BHD5.Read
            // returns.
            if (encrypted)
            {
                using var stream = DecryptRsa(bhdPath, data0Key);
                bhd = BHD5.Read(stream, BHD5.Game.EldenRing);
            }
            else
            {
                using var stream = File.OpenRead(bhdPath);
                bhd = BHD5.Read(stream, BHD5.Game.EldenRing);
            }
        } catch (Exception e) {
            KillOodle(oodleHandle);
            return new UserInput.Message() { Code = 1, Text = $"Failed to open BHD:\n{bhdPath}\n\n{e}" };
        }

        if (bhd == null)
        {
            KillOodle(oodleHandle);
            return new UserInput.Message() { Code = 1, Text = $"Could not open the BHD file for reading." };
        }

        // Declared outside try so that finally can dispose it whatever happens inside.
        FileStream? fs = null;

        try
        {
            fs = File.OpenRead(bdtPath);
            int complete = 0;
            
            ulong tpfbdtHash = ComputeHash(archiveSoloBdtPath, BHD5.Game.EldenRing);
            ulong tpfbhdHash = ComputeHash(archiveSoloBhdPath, BHD5.Game.EldenRing);
            ulong layoutHash = ComputeHash(archiveCommonLayoutPath, BHD5.Game.EldenRing);
            ulong commonTpfHash = ComputeHash(archiveCommonPath, BHD5.Game.EldenRing);
            ulong tpfbdtMapHash = ComputeHash(archiveMapBdtPath, BHD5.Game.EldenRing);
            ulong tpfbhdMapHash = ComputeHash(archiveMapBhdPath, BHD5.Game.EldenRing);
            
            // The number of matches expected: 2 for each pair (solo, map) and 1 each for common
            // and layout. For example, solo plus layout needs 3.
            int required = 0;
            if (unpackingSolo) {
                required += 2;
            }

            if (unpackingCommon) {
                required += 1;
            }

            if (unpackingLayout) {
                required += 1;
            }

            if (unpackingMap) {
                required += 2;
            }

            foreach (var bucket in bhd.Buckets)
            {
                foreach (var fileHeader in bucket)
                {
                    // An entry is checked against every requested hash, and ReadFile pulls its
                    // bytes from the shared Data0.bdt stream. Directories are created as needed
                    // before each write.
                    if (unpackingSolo) {
                        if (fileHeader.FileNameHash == tpfbhdHash)
                        {
                            complete++;
                            Directory.CreateDirectory(Path.GetDirectoryName(tpfbhdPath)!);
                            File.WriteAllBytes(tpfbhdPath, fileHeader.ReadFile(fs));
                        }
                        if (fileHeader.FileNameHash == tpfbdtHash)
                        {
                            complete++;
                            Directory.CreateDirectory(Path.GetDirectoryName(tpfbdtPath)!);
                            File.WriteAllBytes(tpfbdtPath, fileHeader.ReadFile(fs));
                        }
                    }
                    if (unpackingCommon) {
                        if (fileHeader.FileNameHash == commonTpfHash)
                        {
                            complete++;
                            Directory.CreateDirectory(Path.GetDirectoryName(commonTpfPath)!);
                            File.WriteAllBytes(commonTpfPath, fileHeader.ReadFile(fs));
                        }
                    }
                    if (unpackingLayout) {
                        if (fileHeader.FileNameHash == layoutHash)
                        {
                            complete++;
                            Directory.CreateDirectory(Path.GetDirectoryName(layoutPath)!);
                            File.WriteAllBytes(layoutPath, fileHeader.ReadFile(fs));
                        }
                    }
                    if (unpackingMap) {
                        if (fileHeader.FileNameHash == tpfbhdMapHash)
                        {
                            complete++;
                            Directory.CreateDirectory(Path.GetDirectoryName(mapTpfbhdPath)!);
                            File.WriteAllBytes(mapTpfbhdPath, fileHeader.ReadFile(fs));
                        }
                        if (fileHeader.FileNameHash == tpfbdtMapHash)
                        {
                            complete++;
                            Directory.CreateDirectory(Path.GetDirectoryName(mapTpfbdtPath)!);
                            File.WriteAllBytes(mapTpfbdtPath, fileHeader.ReadFile(fs));
                        }
                    }
                    // complete counts every match written. Once it reaches required, the loop
                    // leaves the entries of the current bucket.
                    if (complete >= required) {
                        break;   
                    }
                }
            }
            
            // Reports the number of matches written, which can be lower than required if a hash
            // never appeared.
            return new UserInput.Message() { Text = $"Successfully unpacked {complete} files to mod folder." };
        }
        finally
        {
            fs?.Dispose();
            KillOodle(oodleHandle);
        }
    }
}
