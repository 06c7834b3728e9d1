/*
 * Runs the tool's console side: banner and message printing, a guided setup for modders, and the
 * run that builds archives for players. The printing helpers all return at once when
 * Program.Silent is set. EmbedInMod asks for a project name and a mod folder, then copies the
 * files at the top level of the program's base directory into menu\deploy. It creates the project
 * folder and a shortcut that starts the executable in user mode, and hands the rest to
 * Deployment.UpdateDeployment. UserMode chooses which of four archive kinds to build from the
 * project settings and the subfolders present, unpacks assets once, then packs each chosen archive
 * in a fixed order and stops at the first nonzero result code.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using NativeFileDialogSharp;
using PPlus;
using PPlus.Controls;
using ShellLink;

namespace Gideon
{
    /// <summary>
    /// Every method here that prints does so through Print or PrintWithDelay and so obeys
    /// Program.Silent, except the error reports in UserMode, which write to PromptPlus.Error
    /// directly and still appear and wait for a key.
    /// </summary>
    public static class UserInput
    {

        /// <summary>Prints the logo.</summary>
        /// <param name="modName">Optionally display the selected mod name.</param>
        /// <param name="tagline">Optional tagline.</param>
        public static void PrintLogo(string modName = null, string tagline = null)
        {
            // In silent mode the whole banner is skipped, including the half-second pause at the
            // end.
            if (Program.Silent)
            {
                return;
            }
            var logo = @"===========================================
   _____ _____ _____  ______ ____  _   _ 
  / ____|_   _|  __ \|  ____/ __ \| \ | |
 | |  __  | | | |  | | |__ | |  | |  \| |
 | | |_ | | | | |  | |  __|| |  | | . ` |
 | |__| |_| |_| |__| | |___| |__| | |\  |
  \_____|_____|_____/|______\____/|_| \_|
===========================================";

            var credits = $@"  ELDEN RING UI Texture Deployer {Assembly.GetExecutingAssembly().GetName().Version!}
by renlatix, based on code by RedFox and BlueOwl
===========================================
 Issues: https://github.com/renlatix/Gideon
===========================================";
            var help = @"   Support me: https://ko-fi.com/renlatix
===========================================";

            PrintWithDelay(logo.Split("\n"), delayMsPerLine: 0);
            var modName_result = new List<string>();

            // The tagline is shown only when a mod name is also given, and it is added first so it
            // prints above the name.
            if (modName != null && tagline != null)
            {
                // Centres the text in a 43-column banner by integer division, clamped at zero; for
                // example a 6-character tagline gets (43 - 6) / 2 = 18 leading spaces, while a
                // 50-character one gives -3 and so gets none.
                int space_amount = Math.Max(0, (43 - tagline.Length) / 2);
                var spaces = new string(' ', space_amount);

                string name = spaces + tagline;
                modName_result.Add(name);
            }

            if (modName != null)
            {
                int space_amount = Math.Max(0, (43 - modName.Length) / 2);
                var spaces = new string(' ', space_amount);

                string name = spaces + modName;
                modName_result.Add(name);
            }

            // The closing separator is added only when at least one centred line exists, so a call
            // with no mod name prints no extra block.
            if (modName_result.Count > 0)
            {
                modName_result.Add("===========================================");
                // These lines print at 150 ms each, slower than the credits, which print at 64 ms
                // each.
                PrintWithDelay(modName_result, delayMsPerLine: 150);
            }

            PrintWithDelay(credits.Split("\n"), delayMsPerLine: 64);
            PrintWithDelay(help.Split("\n"), delayMsPerLine: 64);
            Thread.Sleep(millisecondsTimeout: 500);
        }

        /// <summary>Prints messages line by line.</summary>
        /// <param name="messages">An enumerable of messages to print.</param>
        /// <param name="delayMsPerLine">Delay by a certain amount of milliseconds per line.</param>
        public static void PrintWithDelay(IEnumerable<string> messages, int delayMsPerLine)
        {
            if (Program.Silent)
            {
                return;
            }
            // The sleep follows every line, including the last, so n lines take about n times the
            // delay; a delay of zero prints without a real pause.
            foreach (var line in messages)
            {
                Console.WriteLine(line);
                Thread.Sleep(delayMsPerLine);
            }
        }

        /// <summary>
        ///     Print a message to the user.
        /// </summary>
        /// <param name="message">The message to print.</param>
        /// <param name="waitForInput">Whether to wait for input before continuing.</param>
        public static void Print(string message, bool waitForInput = false)
        {
            if (Program.Silent)
            {
                return;
            }
            PromptPlus.WriteLine(message);
            // With waitForInput the call blocks until a key is pressed; silent mode skips both the
            // message and the wait.
            if (waitForInput)
            {
                PromptPlus.KeyPress().Run();
            }
        }

        /// <summary>
        ///     Provides the main user-facing workflow to set up file deployment in a mod.
        /// </summary>
        public static void EmbedInMod()
        {
            Print(
                "Welcome, modder!\r\n\r\nWe will now set up your mod for Gideon.\r\nThis process will lead you through several prompts and questions.\r\nPlease read them carefully.\r\n",
                true);
            Print(
                "Please provide a [Project Name] for your Gideon deployment.\r\n\r\nThis will be used to name the Gideon project folder, and it will\r\nappear in the Gideon console for your users.\r\n\r\nPlease make sure your name is unique and is not going to be used\r\nby other people's Gideon projects!\r\n\r\nYour selected name will be stripped of non-ASCII characters and\r\nwhitespace to form the project folder.\r\n");

            // properName keeps the text as typed, for display and the shortcut file name, while
            // projectName is the stripped folder name used on disk and on the command line.
            string projectName = null;
            string properName = null;
            // The loop exits through the break once the name gives a folder name, so a name made
            // only of characters that are stripped is asked for again.
            while (string.IsNullOrWhiteSpace(projectName))
            {
                ResultPrompt<string> nameResult = PromptPlus.Input("Project name").Run();
                string value = nameResult.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    properName = value;
                    // Removes each run of non-ASCII characters and then every whitespace character
                    // and every character not allowed in a file name, so the folder name can differ
                    // from the display name; for example "Mön Mod/2" becomes "MnMod2".
                    projectName = new string(Regex.Replace(properName, @"[^\u0000-\u007F]+", string.Empty).ToCharArray().Where(c => !char.IsWhiteSpace(c) && !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
                    if (projectName.Length > 0)
                    {
                        break;
                    }
                }
                // Reached both for blank input and for a name that strips down to nothing.
                Print("Please provide your project name.");
            }
            Print($"You have selected the [Project Name]: {properName} (Folder name: {projectName})\r\n        ");
            Thread.Sleep(2000);
            Print(
                "Now, select the [Mod Folder] in the following dialog.\r\n\r\nThis is the folder in which you will ship your Gideon project.\r\nThis can be an empty folder (if you're making a standalone UI mod using Gideon),\r\nor your existing mod folder containing the regulation.bin file and/or folders\r\nlike menu, chr, map...\r\n",
                true);
            // If the folder dialog is cancelled or returns an empty path, setup ends here with
            // nothing written to disk.
            DialogResult folder = Dialog.FolderPicker();
            string modPath;
            if (folder.IsOk && !string.IsNullOrWhiteSpace(folder.Path))
            {
                modPath = folder.Path;
            }
            else
            {
                return;
            }

            Print("Populating deployment folder...");
            // CreateDirectory also creates the missing menu folder and does nothing if the folder
            // already exists, so running setup again on the same mod is allowed.
            string deployTarget = Path.Combine(modPath, "menu", "deploy");
            Directory.CreateDirectory(deployTarget);
            // Only files directly in the base directory are copied, not its subfolders; overwrite
            // lets a later run refresh an earlier copy.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                string dest = Path.Combine(deployTarget, Path.GetFileName(file));
                File.Copy(file, dest, overwrite: true);
            }
            // Gideon.ini is always written empty, replacing any earlier contents.
            File.WriteAllText(Path.Combine(deployTarget, "Gideon.ini"), "");
            Directory.CreateDirectory(Path.Combine(deployTarget, "projects", projectName));
            
            // The shortcut runs the command interpreter with /C and a relative path to the
            // deployed executable, so that path resolves against the working directory the
            // interpreter starts in. The project folder name is passed in quotes. The .lnk name
            // uses the typed name with invalid file-name characters removed, so "A/B" gives "Setup
            // UI Images (AB).lnk".
            Shortcut.CreateShortcut("%COMSPEC%", $"/C .\\menu\\deploy\\Gideon.exe --user --project \"{projectName}\"", "").WriteToFile(Path.Combine(modPath, $"Setup UI Images ({string.Concat(properName.Split(Path.GetInvalidFileNameChars()))}).lnk"));

            Print(
                $"\r\nYou have selected the [Mod Folder]: {modPath}\r\n");
            Thread.Sleep(2000);
            Print(
                "Gideon has been deployed in the mod folder.\r\n\r\nNext, we will choose which textures your Gideon project will deploy,\r\nand where you store the raw files that will be bundled with your project:\r\n\r\n1) 00_Solo DDS textures (Lore description icons, loading screens)\r\n2) 01_common DDS textures (UI elements, icon sheets)\r\n3) 01_common Layout files (Extend available icon sheets, change sheet positions)\r\n4) 71_maptile DDS textures (Pieces of the world map)\r\n",
                true);
            // Both names are passed on; a nonzero Code ends setup after printing the message, and
            // on success the message text is shown before the closing notes.
            Message result = Deployment.UpdateDeployment(modPath, projectName, properName);
            if (result.Code != 0)
            {
                Print($"Error while creating deployment files:\n{result}");
                return;
            }
            Print(result.ToString());
            Thread.Sleep(1500);
            Print(
                $"Your Gideon project \"{properName}\" was successfully deployed!\r\n",
                true);
            Print(
                $"You may launch Gideon with your created shortcut, or via Gideon.exe from\r\nyour mod folder\\menu\\deploy to update your archives as needed.\r\nLaunch the \"Setup UI Images ({properName})\" shortcut to try out the process for yourself,\r\nand confirm everything works fine.\r\n",
                true);
            Print(
                $"IMPORTANT: After testing, do NOT release the finished archives with your mod!!\r\nONLY the menu\\deploy folder, and the shortcut, should be uploaded.\r\nGideon will create the archives from the user's game automatically when they run the shortcut.\r\nInstruct your users to launch the \"Setup UI Images ({properName})\" shortcut before playing.\r\n",
                true);
        }

        /// <summary>Run Gideon in user-mode.</summary>
        public static void UserMode(string modPath, string projectName, string properName, string[] projectSettings)
        {
            if (!Program.Silent)
            {
                Print(
                    $"Welcome!\r\n\r\nThis tool will try to install the UI textures for {properName}.\r\nYou'll need to run this again if you update the underlying mod, or this Gideon project."
                );
            }

            // Rebuilds the same menu\deploy\projects\<name> path that EmbedInMod creates.
            string projectFolderPath = Path.Combine(modPath, "menu", "deploy", "projects", projectName);
            // Each archive kind needs both an exact match in projectSettings and its subfolder in
            // the project; a keyword whose folder is missing is silently skipped.
            bool isSolo = projectSettings.Contains("solo") && Directory.Exists(Path.Combine(projectFolderPath, "solo"));
            bool isCommon = projectSettings.Contains("common") &&
                            Directory.Exists(Path.Combine(projectFolderPath, "common"));
            bool isLayout = projectSettings.Contains("layout") &&
                            Directory.Exists(Path.Combine(projectFolderPath, "layout"));
            bool isMaptile = projectSettings.Contains("map") &&
                             Directory.Exists(Path.Combine(projectFolderPath, "map"));

            Print("Unpacking files from the ELDEN RING directory, please wait...\n");
            // Assets are unpacked once, with all four flags, before any archive is packed.
            Message assetResult = AssetUnpacker.CreateAssets(modPath, isSolo, isCommon, isLayout, isMaptile);
            if (assetResult.Code != 0)
            {
                // A failure is reported even in silent mode, waits for a key and returns, so no
                // archive is packed after an unpacking error.
                PromptPlus.Error.WriteLine($"Something went wrong during the unpacking process:\n{assetResult}");
                PromptPlus.KeyPress().Run();
                return;
            }
            Print(assetResult.ToString());

            // Archives are packed in the order solo, common, layout, map, and the first nonzero
            // result stops the run, leaving later archives unbuilt.
            if (isSolo)
            {
                Print("Packing the Solo archive, please wait...");
                Message soloResult;
                try
                {
                    // Only the Solo step retries: an EndOfStreamException while packing deletes
                    // the existing 00_Solo header and data files under menu\hi and packs once
                    // more. A second exception from that retry is not caught and leaves the
                    // method.
                    soloResult = TexturePacker.PackSolo(modPath, projectName);
                }
                catch (EndOfStreamException)
                {
                    // Corrupted write earlier, we'll delete and try again.
                    string tpfbhdPath = Path.Combine(modPath, "menu", "hi", "00_Solo.tpfbhd");
                    string tpfbdtPath = Path.Combine(modPath, "menu", "hi", "00_Solo.tpfbdt");
                    // File.Delete does not throw when the file is absent, so the retry works even
                    // if only one of the two files exists.
                    File.Delete(tpfbhdPath);
                    File.Delete(tpfbdtPath);
                    soloResult = TexturePacker.PackSolo(modPath, projectName);
                }
                if (soloResult.Code != 0)
                {
                    PromptPlus.Error.WriteLine($"Something went wrong while packing the Solo archive:\n{soloResult}");
                    PromptPlus.KeyPress().Run();
                    return;
                }
                Print(soloResult.ToString());
            }

            if (isCommon)
            {
                Print("Packing the Common archive, please wait...");
                Message commonResult = TexturePacker.PackCommon(modPath, projectName);
                if (commonResult.Code != 0)
                {
                    PromptPlus.Error.WriteLine($"Something went wrong while packing the Common archive:\n{commonResult}");
                    PromptPlus.KeyPress().Run();
                    return;
                }
                Print(commonResult.ToString());
            }

            if (isLayout)
            {
                Print("Packing the Layout archive, please wait...");
                Message layoutResult = TexturePacker.PackLayout(modPath, projectName);
                if (layoutResult.Code != 0)
                {
                    PromptPlus.Error.WriteLine($"Something went wrong while packing the Layout archive:\n{layoutResult}");
                    PromptPlus.KeyPress().Run();
                    return;
                }
                Print(layoutResult.ToString());
            }

            if (isMaptile)
            {
                Print("Packing the MapTile archive, please wait...");
                Message mapResult = TexturePacker.PackMap(modPath, projectName);
                if (mapResult.Code != 0)
                {
                    PromptPlus.Error.WriteLine($"Something went wrong while packing the MapTile archive:\n{mapResult}");
                    PromptPlus.KeyPress().Run();
                    return;
                }
                Print(mapResult.ToString());
            }
            
            // Reached only when unpacking and every enabled archive returned Code 0.
            Print("\nProcess complete!\nYou can now launch the mod and enjoy it with the provided UI textures.");
        }

        /// <summary>
        /// Result passed between steps: Code 0 means success and any other value is treated as
        /// failure by the callers here. ToString returns only Text, so interpolating a Message
        /// prints its text and not its code.
        /// </summary>
        public class Message
        {
            public string Text;
            public int Code;
            public string Payload = null;
            public override string ToString()
            {
                return Text;
            }
        }
        
    }

    
}
