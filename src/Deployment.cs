/*
 * Builds deployment folders for a mod project from user-chosen source folders, and can record the
 * choice for later runs. Each UpdateXDeployment takes a source folder or prompts for one, packs it
 * through TexturePacker into menu/deploy/projects/<project>/<kind>, and passes the source path
 * back in Payload. UpdateDeployment picks which kinds to run: the nullable flags pre-select them
 * in an interactive multi-select, or any source path given switches to a non-interactive run. It
 * then runs them in a fixed order: solo, common, layout, map. An interactive run finally writes
 * project.ini and can create a .lnk shortcut. The shortcut repeats the run later with the recorded
 * folders as arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading;
using NativeFileDialogSharp;
using PPlus;
using PPlus.Drivers;
using ShellLink;

namespace Gideon;

public class Deployment {
    /// <summary>
    /// A cancelled folder picker returns a message without Code 1, so UpdateDeployment goes on to
    /// the next kind. That message sets no Payload, so the kind is left out of the saved project.
    /// </summary>
    public static UserInput.Message UpdateSoloDeployment(string modPath, string projectName, string? ddsPath = null)
    {
        if (ddsPath == null) {
            UserInput.Print("Please select the folder containing your DDS texture files for 00_Solo.tpfbdt.",true);
            var input = Dialog.FolderPicker();
            if (input.IsOk && !string.IsNullOrWhiteSpace(input.Path)) {
                ddsPath = input.Path;
            }
            else {
                return new UserInput.Message() { Text = "User aborted process." };
            }
        }
        
        UserInput.Print($"Packing textures from {ddsPath} for Solo deployment...\n");
        
        var packed = TexturePacker.PackTexturesForDeployment(modPath, Path.Combine(modPath, "menu", "deploy", "projects" , projectName, "solo"), ddsPath);
        // Set before the Code check so that the caller always learns which folder was used.
        packed.Payload = ddsPath;

        // Any non-zero packer code becomes Code 1, which UpdateDeployment treats as fatal.
        if (packed.Code != 0) {
            return new UserInput.Message() { Code = 1, Text = $"Error during Solo deployment process: {packed}", Payload = ddsPath };
        }
            
        return packed;
    }
    
    public static UserInput.Message UpdateMapDeployment(string modPath, string projectName, string? ddsPath = null)
    {
        if (ddsPath == null) {
            UserInput.Print("Please select the folder containing your DDS texture files for 71_maptile.tpfbdt.",true);
            var input = Dialog.FolderPicker();
            if (input.IsOk && !string.IsNullOrWhiteSpace(input.Path)) {
                ddsPath = input.Path;
            }
            else {
                return new UserInput.Message() { Text = "User aborted process." };
            }
        }
        
        UserInput.Print($"Packing textures from {ddsPath} for Map deployment...\n");
        
        var packed = TexturePacker.PackTexturesForDeployment(modPath, Path.Combine(modPath, "menu", "deploy", "projects" , projectName, "map"), ddsPath);
        packed.Payload = ddsPath;
        if (packed.Code != 0) {
            return new UserInput.Message() { Code = 1, Text = $"Error during Map deployment process: {packed}", Payload = ddsPath };
        }
            
        return packed;
    }
    
    public static UserInput.Message UpdateCommonDeployment(string modPath, string projectName, string? ddsPath = null)
    {
        if (ddsPath == null) {
            UserInput.Print("Please select the folder containing your DDS texture files for 01_common.tpf.dcx.",true);
            var input = Dialog.FolderPicker();
            if (input.IsOk && !string.IsNullOrWhiteSpace(input.Path)) {
                ddsPath = input.Path;
            }
            else {
                return new UserInput.Message() { Text = "User aborted process." };
            }
        }
        
        UserInput.Print($"Packing textures from {ddsPath} for Common deployment...\n");
        
        var packed = TexturePacker.PackTexturesForDeployment(modPath, Path.Combine(modPath, "menu", "deploy", "projects" , projectName, "common"), ddsPath);
        packed.Payload = ddsPath;
        if (packed.Code != 0) {
            return new UserInput.Message() { Code = 1, Text = $"Error during Common deployment process: {packed}", Payload = ddsPath };
        }
            
        return packed;
    }
    
    /// <summary>
    /// Same flow as the texture methods, but it calls PackLayoutsForDeployment and writes to the
    /// layout subfolder.
    /// </summary>
    public static UserInput.Message UpdateLayoutDeployment(string modPath, string projectName, string? layoutPath = null)
    {
        if (layoutPath == null) {
            UserInput.Print("Please select the folder containing your Layout files for 01_common.sblytbnd.dcx.",true);
            var input = Dialog.FolderPicker();
            if (input.IsOk && !string.IsNullOrWhiteSpace(input.Path)) {
                layoutPath = input.Path;
            }
            else {
                return new UserInput.Message() { Text = "User aborted process." };
            }
        }
        
        UserInput.Print($"Packing layouts from {layoutPath} for Layout deployment...\n");
        
        var packed = TexturePacker.PackLayoutsForDeployment(modPath, Path.Combine(modPath, "menu", "deploy", "projects" , projectName, "layout"), layoutPath);
        packed.Payload = layoutPath;
        if (packed.Code != 0) {
            return new UserInput.Message() { Code = 1, Text = $"Error during Layout deployment process: {packed}", Payload = layoutPath };
        }
            
        return packed;
    }

    /// <summary>
    /// The Display attributes carry the labels and descriptions for the entries of the multi-select
    /// prompt.
    /// </summary>
    public enum Deployments
    {
        [Display(Name = "00_Solo DDS textures", Description = "Lore description icons, loading screens")]
        Solo,
        [Display(Name = "01_common DDS textures", Description = "UI elements, icon sheets")]
        Common,
        [Display(Name = "01_common Layout files", Description = "Extend available icon sheets, change sheet positions")]
        Layout,
        [Display(Name = "71_maptile DDS textures", Description = "Pieces of the world map")] 
        MapTile
    }
    
    /// <summary>
    /// properName becomes the first line of project.ini and part of the shortcut file name.
    /// projectName picks the projects subfolder.
    /// </summary>
    public static UserInput.Message UpdateDeployment(string modPath, string projectName, string properName, 
        bool? solo = null, bool? common = null, bool? layout = null, bool? map = null, 
        string? soloSrcPath = null, string? commonSrcPath = null, string? layoutSrcPath = null, string? mapSrcPath = null)
    {
        // Any source path counts as a non-interactive run. No prompt is shown then, so the bool
        // flags must be given.
        var initiated = commonSrcPath != null || soloSrcPath != null || layoutSrcPath != null || mapSrcPath != null;
        var defaults = new List<Deployments>();
        if (solo == true) {
            defaults.Add(Deployments.Solo);
        }
        if (common == true) {
            defaults.Add(Deployments.Common);
        }
        if (layout == true) {
            defaults.Add(Deployments.Layout);
        }
        if (map == true)
        {
            defaults.Add(Deployments.MapTile);
        }
        
        // The abort key is turned off, so the prompt always returns a selection, and that
        // selection overwrites all four flags.
        if (!initiated) {
            var selected = PromptPlus.MultiSelect<Deployments>("Select which textures to deploy")
                .AddDefault(defaults)
                .Config(promptConfig => promptConfig.EnabledAbortKey(false))
                .Run();

            solo = selected.Value.Contains(Deployments.Solo);
            common = selected.Value.Contains(Deployments.Common);
            layout = selected.Value.Contains(Deployments.Layout);
            map = selected.Value.Contains(Deployments.MapTile);
        }
        
        // The first failure returns at once, so later kinds are not deployed. Otherwise the
        // Payload from each step replaces the source path for use in the shortcut.
        if (solo.Value)
        {
            var updated = UpdateSoloDeployment(modPath, projectName, soloSrcPath);
            if (updated.Code == 1) {
                return new UserInput.Message() { Code = 1, Text = $"Error while deploying Solo textures: {updated}" };
            }

            if (updated.Text != null) {
                UserInput.Print(updated.ToString());
            }
            
            soloSrcPath = updated.Payload;
            // Waits one second between steps.
            Thread.Sleep(1000);
        }
        if (common.Value)
        {
            var updated = UpdateCommonDeployment(modPath, projectName, commonSrcPath);
            if (updated.Code == 1) {
                return new UserInput.Message() { Code = 1, Text = $"Error while deploying Common textures: {updated}" };
            }
            
            if (updated.Text != null) {
                UserInput.Print(updated.ToString());
            }
            
            commonSrcPath = updated.Payload;
            Thread.Sleep(1000);
        }
        if (layout.Value)
        {
            var updated = UpdateLayoutDeployment(modPath, projectName, layoutSrcPath);
            if (updated.Code == 1) {
                return new UserInput.Message() { Code = 1, Text = $"Error while deploying layouts: {updated}" };
            }
            
            if (updated.Text != null) {
                UserInput.Print(updated.ToString());
            }
            
            layoutSrcPath = updated.Payload;
            Thread.Sleep(1000);
        }
        
        
        if (map.Value) {
            var updated = UpdateMapDeployment(modPath, projectName, mapSrcPath);
            if (updated.Code == 1) {
                return new UserInput.Message() { Code = 1, Text = $"Error while deploying Map textures: {updated}" };
            }
            
            if (updated.Text != null) {
                UserInput.Print(updated.ToString());
            }
            
            mapSrcPath = updated.Payload;
            Thread.Sleep(1000);
        }

        // A non-interactive run only stamps last-update.txt with the current Unix time in seconds,
        // and never writes project.ini or a shortcut.
        if (initiated) {
            File.WriteAllText(Path.Combine(modPath, "menu", "deploy", "projects" , projectName, "last-update.txt"), DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
            return new UserInput.Message();
        }
        
        
        // The ini file holds properName followed by the kinds that really ran, for example "My
        // Mod", "solo", "map".
        List<string> iniLines = new() { properName };
        List<string> shortcutArgs = new() { };
        
        shortcutArgs.Add("--project");
        // Each value is wrapped in double quotes so that paths with spaces stay one argument. This
        // yields, for example, --project "name" --solo "C:\dds".
        shortcutArgs.Add("\"" + projectName + "\"");

        // The null check leaves out kinds whose picker was cancelled.
        if (solo.Value && soloSrcPath != null) {
            shortcutArgs.Add("--solo");
            shortcutArgs.Add("\"" + soloSrcPath + "\"");
            iniLines.Add("solo");
        }

        if (common.Value && commonSrcPath != null) {
            shortcutArgs.Add("--common");
            shortcutArgs.Add("\"" + commonSrcPath + "\"");
            iniLines.Add("common");
        }

        if (layout.Value && layoutSrcPath != null) {
            shortcutArgs.Add("--layout");
            shortcutArgs.Add("\"" + layoutSrcPath + "\"");
            iniLines.Add("layout");
        }
        
        if (map.Value && mapSrcPath != null) {
            shortcutArgs.Add("--map");
            shortcutArgs.Add("\"" + mapSrcPath + "\"");
            iniLines.Add("map");
        }

        // Runs only if at least one kind was deployed, since properName alone gives a Count of 1.
        if (iniLines.Count > 1) {
            File.WriteAllLines(Path.Combine(modPath, "menu", "deploy", "projects" , projectName, "project.ini"), iniLines);
            // Writes DateTimeOffset.MinValue as Unix seconds, a negative number, rather than the
            // current time.
            File.WriteAllText(Path.Combine(modPath, "menu", "deploy", "projects" , projectName, "last-update.txt"),
                DateTimeOffset.MinValue.ToUnixTimeSeconds().ToString());

            var ask = PromptPlus.Confirm("\nWould you like to create a shortcut for this action?\n" +
                                         "That way, you can skip the prompting for folders when you need to update your list of files to deploy.").Run();
            
            if (ask.Value.IsNoResponseKey()) {
                return new UserInput.Message();
            }
            
            // The shortcut targets Gideon.exe in menu/deploy with the recorded arguments. Its
            // working directory is that folder's full path.
            var wsh = Shortcut.CreateShortcut(Path.Combine(modPath, "menu", "deploy", "Gideon.exe"),
                string.Join(" ", shortcutArgs), Path.GetFullPath(Path.Combine(modPath, "menu", "deploy")));
            // Characters not allowed in file names are removed from properName, so "My:Mod" gives
            // "Update Gideon Project Files (MyMod).lnk".
            wsh.WriteToFile(Path.Combine(modPath, $"Update Gideon Project Files ({string.Concat(properName.Split(Path.GetInvalidFileNameChars()))}).lnk"));
            UserInput.Print($"Your shortcut was created in {modPath}.\r\nMove it out of the mod folder before shipping the mod.\r\n");
        }
        return new UserInput.Message();
    }
}
