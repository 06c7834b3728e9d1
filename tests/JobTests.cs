/*
 * Drives the program end to end through the Harness helpers. The tests cover the modder's setup
 * wizard, an update from shortcut arguments, an update from typed answers, the player's install
 * and the silent install. Each test other than the setup one works on its own copy of the mod from
 * CopyOfMod and a game home from GameHome. It then checks the exit code, the console output and
 * the files written under the project folder or the mod's menu folders. AssertSplitBinder holds
 * the checks shared by the two split archives, solo and map.
 */
using System.Text;
using System.Text.RegularExpressions;
using SoulsFormats;
using Xunit;
using static Gideon.Tests.Harness;

namespace Gideon.Tests;

/// <summary>One test a job: the modder's setup, the two updates, the player's install and its silent form.</summary>
public class JobTests
{
    [Fact]
    public void SetupWizardDeploysTheProgramAndPacksTheProject()
    {
        // The test inspects the run held by Wizard instead of starting the program itself; every
        // later check reads what that run left behind.
        Assert.Equal(0, Wizard.Run.ExitCode);
        string deploy = Deploy(Wizard.Mod), project = ProjectFolder(Wizard.Mod);
        Assert.True(File.Exists(Path.Combine(deploy, "Gideon.dll")));
        Assert.Equal("", File.ReadAllText(Path.Combine(deploy, "Gideon.ini")));
        // project.ini holds the display name first, then one kind per line, so the wizard is
        // expected to have chosen all four kinds in this order.
        Assert.Equal(new[] { DisplayName, "solo", "common", "layout", "map" }, File.ReadAllLines(Path.Combine(project, "project.ini")));
        // DateTimeOffset.MinValue gives -62135596800 Unix seconds, a stamp below any real update
        // time.
        Assert.Equal(DateTimeOffset.MinValue.ToUnixTimeSeconds().ToString(), File.ReadAllText(Path.Combine(project, "last-update.txt")));
        // Each tuple gives a kind folder, two source names whose mapping is looked up, and the
        // game texture the wizard is expected to have replaced.
        foreach (var (kind, a, b, replaced) in new[] { ("solo", "MyLoad", "MyLoadCopy", "MENU_Load_00001"),
            ("common", "SB_Icon_09", "SB_Icon_10", "SB_Icon_01"), ("map", "Tile9", "Tile9Copy", "MENU_MapTile_M00_L0_00_00_00000000") })
        {
            string folder = Path.Combine(project, kind);
            // Only the original of the pair is expected as a packed file here, so the check below
            // also proves that the duplicate got no file of its own.
            var (_, original) = Mapping(folder, a, b);
            // [..^8] strips the eight-character ".tpf.dcx", so "MyLoad.tpf.dcx" becomes "MyLoad".
            // Both sides are sorted so that enumeration order does not matter.
            Assert.Equal(new[] { original, replaced }.Order(), Directory.GetFiles(folder, "*.tpf.dcx").Select(f => Path.GetFileName(f)[..^8]).Order());
        }
        Assert.Equal(new[] { "01_Common_Icon_01.layout", "Mine.layout" }, Directory.GetFiles(Path.Combine(project, "layout")).Select(Path.GetFileName).Order());
        // The shortcut bytes are decoded as UTF-16 so that the stored arguments can be matched as
        // plain text.
        string setupLink = Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(Wizard.Mod, "Setup UI Images (Mön Mod2).lnk")));
        Assert.Contains($"--user --project \"{Project}\"", setupLink);
        string updateLink = Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(Wizard.Mod, "Update Gideon Project Files (Mön Mod2).lnk")));
        // The update shortcut carries each kind's source folder; only the text up to the start of
        // --common is checked.
        Assert.Contains($"--project \"{Project}\" --solo \"{Path.Combine(Wizard.Sources, "solo")}\" --common", updateLink);
    }

    [Fact]
    public void UpdateFromTheShortcutArgumentsRepacksWithoutPrompts()
    {
        string mod = CopyOfMod(), project = ProjectFolder(mod), fresh = NewFolder();
        // Cutting the kinds down to solo means only solo is repacked, even though --common is also
        // passed, as the common-folder check below confirms.
        File.WriteAllLines(Path.Combine(project, "project.ini"), new[] { DisplayName, "solo" });
        File.WriteAllText(Path.Combine(fresh, "Fresh.dds"), "fresh");
        // Taken before the run, this stamp bounds the new last-update value from below.
        long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Every answer comes from the arguments; standard input is empty.
        var run = Installed(mod, GameHome(), "", "--project", Project, "--solo", fresh, "--common", fresh);
        Assert.Equal(0, run.ExitCode);
        Assert.DoesNotContain("Folder path:", run.Out);
        Assert.DoesNotContain("Select which textures", run.Out);
        // After the update the solo folder holds only the fresh texture, so earlier solo contents
        // do not survive.
        Assert.Equal(new[] { "Fresh.tpf.dcx" }, Directory.GetFiles(Path.Combine(project, "solo")).Select(Path.GetFileName));
        Assert.DoesNotContain("Fresh.tpf.dcx", Directory.GetFiles(Path.Combine(project, "common")).Select(Path.GetFileName));
        Assert.InRange(long.Parse(File.ReadAllText(Path.Combine(project, "last-update.txt"))), before, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    [Fact]
    public void UpdateWithoutANameTakesOnlyAnExistingProjectAndPresetsItsKinds()
    {
        string mod = CopyOfMod(), project = ProjectFolder(mod), layouts = NewFolder();
        File.WriteAllLines(Path.Combine(project, "project.ini"), new[] { DisplayName, "layout" });
        File.WriteAllText(Path.Combine(layouts, "Other.layout"), "<other/>");
        // One answer per line. The empty name and "Nope" are both refused, which produces the two
        // prompts counted below, and then the project name is accepted.
        var run = Installed(mod, GameHome(), string.Join("\n", "", "Nope", Project, "", "", layouts, "n", "") + "\n");
        Assert.Equal(0, run.ExitCode);
        Assert.Equal(2, Regex.Matches(run.Out, "Please provide a plain, existing ASCII name").Count);
        // The kind menu starts preset from project.ini: layout is marked and solo is not.
        Assert.Contains("[x] 01_common Layout files", run.Out);
        Assert.Contains("[ ] 00_Solo DDS textures", run.Out);
        Assert.True(File.Exists(Path.Combine(project, "layout", "Other.layout")));
        // project.ini is left as it was.
        Assert.Equal(new[] { DisplayName, "layout" }, File.ReadAllLines(Path.Combine(project, "project.ini")));
    }

    [Fact]
    public void PlayersInstallExtractsAndPacksEveryListedArchive()
    {
        string mod = CopyOfMod(), hi = Path.Combine(mod, "menu", "hi");
        var run = Installed(mod, GameHome(), "", "--user", "--project", Project);
        Assert.Equal(0, run.ExitCode);
        // Six archives or halves are extracted from the game on a first install.
        Assert.Contains("Successfully unpacked 6 files", run.Out);
        AssertSplitBinder(mod, Path.Combine(hi, "00_Solo"), "00_Solo", "solo", "MENU_Load_00001", "new load screen", "MENU_Load_00002", "MyLoad", "MyLoadCopy", "my load");
        AssertSplitBinder(mod, Path.Combine(mod, "menu", "71_maptile"), "71_MapTile", "map", "MENU_MapTile_M00_L0_00_00_00000000", "new tile",
            "MENU_MapTile_M00_L0_00_01_00000000", "Tile9", "Tile9Copy", "my tile");

        string commonPath = Path.Combine(hi, "01_common.tpf.dcx");
        // The first eight bytes must show the DCX header with the KRAK compression tag.
        Assert.StartsWith("DCX\0KRAK", Encoding.ASCII.GetString(File.ReadAllBytes(commonPath), 0, 8));
        // Game textures left untouched read "DDS " plus their name, while project textures carry
        // their own text.
        var common = TPF.Read(commonPath).Textures.ToDictionary(t => t.Name, t => Encoding.UTF8.GetString(t.Bytes));
        // SB_Icon_09 and SB_Icon_10 both read "my icon" because the twin is packed under its own
        // name with the original's content.
        Assert.Equal(new Dictionary<string, string> { ["SB_Icon_01"] = "new icon", ["SB_Icon_02"] = "DDS SB_Icon_02",
            ["SB_Icon_03"] = "DDS SB_Icon_03", ["SB_Icon_09"] = "my icon", ["SB_Icon_10"] = "my icon" }, common);

        // Binder entries are named with the full in-game path, so each expected key is built from
        // this prefix.
        const string layoutFolder = @"N:\GR\data\Menu\ScaleForm\SBLayout\01_Common\Hi\";
        var layouts = BND4.Read(Path.Combine(hi, "01_common.sblytbnd.dcx")).Files.ToDictionary(f => f.Name, f => Encoding.UTF8.GetString(f.Bytes));
        // Icon_01 is replaced, Icon_02 is kept from the game, and Mine is added.
        Assert.Equal(new Dictionary<string, string> { [layoutFolder + "01_Common_Icon_01.layout"] = "<new/>",
            [layoutFolder + "01_Common_Icon_02.layout"] = "<TextureAtlas name=\"01_Common_Icon_02.layout\"/>", [layoutFolder + "Mine.layout"] = "<mine/>" }, layouts);
    }

    [Fact]
    public void SilentInstallPrintsNothingAndStillPacks()
    {
        string mod = CopyOfMod(), hi = Path.Combine(mod, "menu", "hi");
        var run = Installed(mod, GameHome(), "", "--user", "--project", Project, "--silent");
        Assert.Equal(0, run.ExitCode);
        // --silent suppresses all standard output, yet the archives below are still packed.
        Assert.Equal("", run.Out);
        Assert.Equal("new load screen", Entries(Path.Combine(hi, "00_Solo.tpfbhd"), Path.Combine(hi, "00_Solo.tpfbdt"))[@"00_Solo\MENU_Load_00001.tpf.dcx"].Text);
        Assert.Contains(TPF.Read(Path.Combine(hi, "01_common.tpf.dcx")).Textures, t => t.Name == "SB_Icon_09");
    }

    /// <summary>A game entry replaced, one kept, a new one added and its identical twin mapped under its own name.</summary>
    private static void AssertSplitBinder(string mod, string archive, string prefix, string kind, string replaced, string replacedText,
        string kept, string a, string b, string addedText)
    {
        // Mapping tells which of a and b was packed as a file (original) and which is its
        // identical twin (duplicate).
        var (duplicate, original) = Mapping(Path.Combine(ProjectFolder(mod), kind), a, b);
        // Entries reads the header and data halves together, keyed by prefix\name.tpf.dcx, with
        // each value holding the texture name and its text.
        var entries = Entries(archive + ".tpfbhd", archive + ".tpfbdt");
        Assert.Equal((replaced, replacedText), entries[$@"{prefix}\{replaced}.tpf.dcx"]);
        Assert.Equal((kept, "DDS " + kept), entries[$@"{prefix}\{kept}.tpf.dcx"]);
        Assert.Equal((original, addedText), entries[$@"{prefix}\{original}.tpf.dcx"]);
        // The twin has the original's text but is stored under its own name.
        Assert.Equal((duplicate, addedText), entries[$@"{prefix}\{duplicate}.tpf.dcx"]);
    }
}
