/*
 * Checks the refusals and edge cases the jobs depend on: bad project names in user mode, a missing
 * game folder, a missing oo2core_6_win64.dll, repeated installs, and updates from empty source
 * folders. Each test uses a fresh copy of the mod from CopyOfMod. Failed installs are checked by
 * their message and by no menu\hi folder being created.
 */
using Xunit;
using static Gideon.Tests.Harness;

namespace Gideon.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// The cases are: no project name, the non-ASCII "Mön" with valid settings, an unknown name,
    /// and "Bare", which has no project.ini.
    /// </summary>
    [Theory]
    [InlineData("not supplied with a correct project name", "--user")]
    [InlineData("not supplied with a correct project name", "--user", "--project", "Mön")]
    [InlineData("not supplied with a correct project name", "--user", "--project", "Nope")]
    [InlineData("could not find the project settings", "--user", "--project", "Bare")]
    public void UserModeRefusesAProjectItCannotUse(string message, params string[] args)
    {
        string mod = CopyOfMod(), projects = Path.Combine(Deploy(mod), "projects");
        Directory.CreateDirectory(Path.Combine(projects, "Bare"));
        Directory.CreateDirectory(Path.Combine(projects, "Mön"));
        // "Mön" gets a copy of the real settings, so its refusal comes from the name alone.
        File.Copy(Path.Combine(projects, Project, "project.ini"), Path.Combine(projects, "Mön", "project.ini"));
        var run = Installed(mod, GameHome(), "", args);
        Assert.Contains(message, run.Out);
        // Refusal must come before anything is extracted.
        Assert.False(Directory.Exists(Path.Combine(mod, "menu", "hi")));
    }

    [Fact]
    public void InstallEndsWhenTheGameFolderCannotBeFound()
    {
        string mod = CopyOfMod();
        // A fresh folder as game home holds no game folder.
        var run = Installed(mod, NewFolder(), "\n", "--user", "--project", Project);
        Assert.Contains("Something went wrong during the unpacking process:\nThe Game folder could not be located.", run.Err);
        Assert.False(Directory.Exists(Path.Combine(mod, "menu", "hi")));
    }

    [Fact]
    public void InstallEndsWhenTheOodleDllIsMissing()
    {
        string mod = CopyOfMod(), home = GameHome();
        File.Delete(Path.Combine(GameFolder(home), "oo2core_6_win64.dll"));
        // Both the game's and the deployed copy of the DLL are removed, so neither can be found.
        File.Delete(Path.Combine(Deploy(mod), "oo2core_6_win64.dll"));
        var run = Installed(mod, home, "", "--user", "--project", Project);
        Assert.Contains("Something went wrong during the unpacking process:\nCould not find oo2core_6_win64.dll", run.Err);
        Assert.False(Directory.Exists(Path.Combine(mod, "menu", "hi")));
    }

    [Fact]
    public void LaterInstallRunsExtractOnlyWhatIsMissingAndPackAgain()
    {
        string mod = CopyOfMod(), home = GameHome();
        // The first, silent install extracts everything and sets up the later runs.
        Assert.Equal(0, Installed(mod, home, "", "--user", "--project", Project, "--silent").ExitCode);
        var second = Installed(mod, home, "", "--user", "--project", Project);
        Assert.Contains("All files already accounted for", second.Out);
        // Nothing was missing, so the solo archive's three entries all count as existing.
        Assert.Contains("Solo archive: Successfully wrote 3 files (0 new files, 3 existing files replaced)", second.Out);

        // With one half of a split archive gone, both halves come fresh from the game.
        File.Delete(Path.Combine(mod, "menu", "hi", "00_Solo.tpfbdt"));
        var third = Installed(mod, home, "", "--user", "--project", Project);
        // Both halves of the split solo archive are extracted again: two files.
        Assert.Contains("Successfully unpacked 2 files", third.Out);
        // The fresh game archive already has the replaced entry, which counts as existing, while
        // the added original and its twin count as the two new ones.
        Assert.Contains("Solo archive: Successfully wrote 3 files (2 new files, 1 existing files replaced)", third.Out);
        // The map archive was untouched, so all three of its entries are replaced in place.
        Assert.Contains("Map archive: Successfully wrote 3 files (0 new files, 3 existing files replaced)", third.Out);
    }

    [Fact]
    public void UpdateFromFoldersWithoutDdsOrLayoutsKeepsThePackedFiles()
    {
        string mod = CopyOfMod(), project = ProjectFolder(mod), empty = NewFolder();
        File.WriteAllLines(Path.Combine(project, "project.ini"), new[] { DisplayName, "solo", "layout" });
        var run = Installed(mod, GameHome(), "", "--project", Project, "--solo", empty, "--layout", empty);
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("There were no DDS files detected in the source folder", run.Out);
        Assert.Contains("There were no Layout files detected in the source folder", run.Out);
        // Source folders without DDS or layout files leave the earlier packed files in place.
        Assert.True(File.Exists(Path.Combine(project, "solo", "MENU_Load_00001.tpf.dcx")));
        Assert.True(File.Exists(Path.Combine(project, "layout", "Mine.layout")));
    }
}
