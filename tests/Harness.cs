using System.Diagnostics;
using System.Reflection;
using System.Text;
using SoulsFormats;
using Xunit;

namespace Gideon.Tests;

public record Run(int ExitCode, string Out, string Err);

/// <summary>
/// Runs the built program as its users do: a copy of its build output as a child process, the
/// answers on standard input, HOME at a stand-in install written by stubs/GameInstall.
/// </summary>
public static class Harness
{
    public const string Project = "MnMod2";
    // The slash is stripped from the folder name and from the shortcuts' file names.
    public const string DisplayName = "Mön Mod/2";

    private static readonly string RepoRoot = Metadata("RepoRoot");
    private static readonly string Configuration = Metadata("Configuration");
    // The folders of the last run stay beside the tests for a look after a failure, until the next run.
    private static readonly string TempRoot = Path.Combine(AppContext.BaseDirectory, "runs");
    private static readonly Lazy<Setup> wizard = new(RunWizard);

    static Harness()
    {
        if (Directory.Exists(TempRoot))
        {
            Directory.Delete(TempRoot, true);
        }
    }

    /// <summary>The modder's setup, run once: its source folders, output and mod folder.</summary>
    public record Setup(string Sources, string Mod, Run Run, DateTimeOffset Started);

    public static Setup Wizard => wizard.Value;

    public static string NewFolder()
    {
        string folder = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Deploy(string mod) => Path.Combine(mod, "menu", "deploy");

    public static string ProjectFolder(string mod) => Path.Combine(Deploy(mod), "projects", Project);

    /// <summary>A home folder holding the stand-in game install.</summary>
    public static string GameHome()
    {
        string home = NewFolder();
        var run = Start(Path.Combine(RepoRoot, "stubs", "GameInstall", "bin", Configuration, "net10.0", "GameInstall.dll"), home, "", home);
        Assert.Equal(0, run.ExitCode);
        return home;
    }

    public static string GameFolder(string home) => Path.Combine(home, ".steam", "steam", "steamapps", "common", "ELDEN RING", "Game");

    /// <summary>A fresh copy of the mod folder that the wizard set up, with the installed program.</summary>
    public static string CopyOfMod()
    {
        string mod = NewFolder();
        foreach (string dir in Directory.GetDirectories(Wizard.Mod, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dir.Replace(Wizard.Mod, mod));
        }
        foreach (string file in Directory.GetFiles(Wizard.Mod, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, file.Replace(Wizard.Mod, mod));
        }
        return mod;
    }

    /// <summary>Runs the installed copy in a mod folder.</summary>
    public static Run Installed(string mod, string home, string input, params string[] args) =>
        Start(Path.Combine(Deploy(mod), "Gideon.dll"), home, input, args);

    public static Run Start(string dll, string home, string input, params string[] args)
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add(dll);
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        info.Environment["HOME"] = home;
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(TimeSpan.FromMinutes(2)))
        {
            process.Kill(true);
            Assert.Fail($"{dll} {string.Join(" ", args)} did not end");
        }
        return new Run(process.ExitCode, output.Result, error.Result);
    }

    /// <summary>Source files: names the stand-in game has (replaced), new names, and one identical pair a kind.</summary>
    private static Setup RunWizard()
    {
        string sources = NewFolder();
        var files = new Dictionary<string, string>
        {
            ["solo/MENU_Load_00001.dds"] = "new load screen", ["solo/MyLoad.dds"] = "my load", ["solo/MyLoadCopy.dds"] = "my load",
            ["common/SB_Icon_01.dds"] = "new icon", ["common/SB_Icon_09.dds"] = "my icon", ["common/SB_Icon_10.dds"] = "my icon",
            ["layout/01_Common_Icon_01.layout"] = "<new/>", ["layout/Mine.layout"] = "<mine/>",
            ["map/MENU_MapTile_M00_L0_00_00_00000000.dds"] = "new tile", ["map/Tile9.dds"] = "my tile", ["map/Tile9Copy.dds"] = "my tile",
        };
        foreach (var (name, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(sources, name))!);
            File.WriteAllText(Path.Combine(sources, name), text);
        }

        string app = NewFolder();
        foreach (string file in Directory.GetFiles(Path.Combine(RepoRoot, "src", "bin", Configuration, "net10.0")))
        {
            File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        }
        string mod = NewFolder();
        string input = string.Join("\n", "", DisplayName, "", mod, "", "1 2 3 4",
            "", Path.Combine(sources, "solo"), "", Path.Combine(sources, "common"),
            "", Path.Combine(sources, "layout"), "", Path.Combine(sources, "map"), "y", "", "", "") + "\n";
        var started = DateTimeOffset.UtcNow;
        return new Setup(sources, mod, Start(Path.Combine(app, "Gideon.dll"), GameHome(), input), started);
    }

    /// <summary>Each entry of a split binder, by its name, as the name and bytes of its TPF's textures.</summary>
    public static Dictionary<string, (string Name, string Text)> Entries(string bhd, string bdt) =>
        BXF4.Read(bhd, bdt).Files.ToDictionary(f => f.Name, f =>
        {
            string tpfPath = Path.Combine(NewFolder(), "entry.tpf.dcx");
            File.WriteAllBytes(tpfPath, f.Bytes);
            var texture = Assert.Single(TPF.Read(tpfPath).Textures);
            return (texture.Name, Encoding.UTF8.GetString(texture.Bytes));
        });

    /// <summary>The one "duplicate|original" line of a kind's mappings.ini, checked against the pair given.</summary>
    public static (string Duplicate, string Original) Mapping(string kindFolder, string a, string b)
    {
        string[] pair = Assert.Single(File.ReadAllLines(Path.Combine(kindFolder, "mappings.ini"))).Split('|');
        Assert.Equal(new[] { a, b }, pair.Order());
        return (pair[0], pair[1]);
    }

    private static string Metadata(string key) =>
        typeof(Harness).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
}
