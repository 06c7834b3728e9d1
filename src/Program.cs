/*
 * Reads the command-line flags and a settings file next to the executable, then takes one of three
 * paths: a deployed user run, a developer update run, or a call to UserInput.EmbedInMod when the
 * folder two levels up or Gideon.ini is missing. Both project paths find a folder under
 * menu/deploy/projects, read its project.ini and drop an optional leading codename, so the
 * remaining lines can be matched against the four supported file type words. The user path hands
 * those lines to UserInput.UserMode. The update path turns them into four requested flags with
 * optional folder overrides for Deployment.UpdateDeployment. Every path sleeps briefly before
 * returning.
 */
using PPlus;
using PPlus.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Gideon
{
    class Program
    {
        /// <summary>
        /// Set to true when "--silent" appears anywhere in the arguments; Main itself never reads
        /// it, so its effect depends on other code that checks Program.Silent.
        /// </summary>
        public static bool Silent = false;

        /// <summary>
        /// Runs the main thread as a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Switches console output to UTF-8 before anything is printed, so characters outside
            // the system code page are encoded correctly.
            Console.OutputEncoding = Encoding.UTF8;
            // Fixes the thread culture so culture-sensitive formatting and parsing do not change
            // with the machine's locale; PromptPlus gets its own default culture on the next line.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            PromptPlus.Config.DefaultCulture = new CultureInfo("en-us");
            // EscapeColorTokens returns a disposable, and all work happens inside this block, so
            // the setting holds for the whole run and is released when Main returns.
            using (PromptPlus.EscapeColorTokens())
            {
                // The order matters: indexes 0 to 3 later map to solo, common, layout and map. A
                // first project.ini line that matches none of these words is treated as a
                // codename.
                string[] supportedFileTypes = { "solo", "common", "layout", "map" };
                // Two levels above the executable's folder; with the executable in
                // <mod>/menu/deploy this gives <mod>, which the later "menu", "deploy", "projects"
                // paths are built from.
                string baseFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..");
                string gideonSettings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gideon.ini");

                // If the executable isn't in the "menu/system" folder and the settings exist, we assume the user is a modder and continue normally.
                if (Directory.Exists(baseFolder) && File.Exists(gideonSettings))
                {
                    // A list copy lets IndexOf find each flag's position, so the argument after it
                    // can be read as that flag's value.
                    List<string> gideonArgs = args.ToList();
                    string[] gideonOptions = File.ReadAllLines(gideonSettings);

                    string? projectShortcut = null;
                    string? projectName = null;
                    // Flags must match a whole argument exactly, so "--Silent" or "--silent=1" are
                    // not recognised.
                    if (args.Contains("--silent"))
                    {
                        Silent = true;
                    }
                    if (args.Contains("--project"))
                    {
                        // The value is the argument right after "--project"; if "--project" is the
                        // last argument there is none and the name stays null.
                        projectShortcut = gideonArgs.ElementAtOrDefault(gideonArgs.IndexOf("--project") + 1);
                    }
                    // If Gideon.exe is being run directly with args corresponding to the user shortcut, run in --user mode.
                    if (args.Contains("--user"))
                    {
                        // The null or whitespace check runs first, so the ASCII and folder checks
                        // never see null. For example, "--user --project" with nothing after it
                        // leaves the name null and stops here.
                        if (string.IsNullOrWhiteSpace(projectShortcut) || !projectShortcut.All(char.IsAscii) || !(Directory.Exists(Path.Combine(baseFolder, "menu", "deploy", "projects", projectShortcut))))
                        {
                            UserInput.PrintLogo();
                            UserInput.Print("Gideon was not supplied with a correct project name to start as a deployed instance.\r\nIf you are a user who used a shortcut as advised by a modder, please report it to them so they may report it to Tamsin.\r\nIf you are a modder, you likely entered the wrong arguments for Gideon. Please consult the README.", true);
                            Thread.Sleep(1000);
                            return;
                        }

                        // The folder name doubles as the display name unless project.ini supplies
                        // a codename.
                        projectName = projectShortcut;
                        string deployedProject = Path.Combine(baseFolder, "menu", "deploy", "projects", projectShortcut, "project.ini");
                        if (!File.Exists(deployedProject))
                        {
                            UserInput.PrintLogo();
                            UserInput.Print("Gideon could not find the project settings for the supplied project name.\r\nIf you are a user who used a shortcut as advised by a modder, please report it to the mod creator.", true);
                            Thread.Sleep(1000);
                            return;
                        }
                        string[] deployedOptions = File.ReadAllLines(deployedProject);
                        // If the first value is a codename, this is a new version of the project file. Otherwise it's the older version with no codename.
                        if (!supportedFileTypes.Contains(deployedOptions[0]))
                        {
                            // Example: a project.ini with lines "My Mod", "solo", "map" gives
                            // projectName "My Mod" and options {"solo", "map"}.
                            projectName = deployedOptions[0];
                            // Lose the codename and just check against the technical name from now.
                            deployedOptions = deployedOptions.Skip(1).ToArray();
                        }

                        UserInput.PrintLogo(projectName, "Now setting up...");

                        // Receives both the folder name, used for paths, and the display name,
                        // along with the remaining project.ini lines.
                        UserInput.UserMode(baseFolder, projectShortcut, projectName, deployedOptions);
                        // Waits before the process ends so the last output stays readable for a
                        // moment.
                        Thread.Sleep(2000);
                        return;

                    }
                    else
                    {
                        // An update run without "--project" asks for the name interactively
                        // instead of failing.
                        if (string.IsNullOrWhiteSpace(projectShortcut))
                        {
                            UserInput.PrintLogo("Now updating...");
                            UserInput.Print("If you are not the developer of this mod, you should not be running this program directly.\r\nRun the shortcut in the base folder of the mod to create your texture files.\r\n\r\nIf you are a user on Linux, run: menu/deploy/Gideon --user --project \"PROJECT NAME HERE\"\r\nwhere \"PROJECT NAME HERE\" is the name of the folder in menu/deploy/projects.\r\n", false);
                            Thread.Sleep(2000);
                            UserInput.Print("You have launched Gideon without providing a project name.\r\nPlease enter a valid name for a currently installed project to update it.\r\n", false);
                            // The loop repeats until a name is accepted; a blank or rejected entry
                            // prints the hint and asks again. A typed name must be all ASCII and
                            // match an existing project folder, the same rule the --user path
                            // uses.
                            while (string.IsNullOrWhiteSpace(projectShortcut))
                            {
                                // Run blocks until the user answers, and Value holds the text they
                                // entered.
                                string userSubmission = PromptPlus.Input("Project name").Run().Value;
                                if (!string.IsNullOrWhiteSpace(userSubmission))
                                {
                                    if (userSubmission.All(char.IsAscii) && Directory.Exists(Path.Combine(baseFolder, "menu", "deploy", "projects", userSubmission)))
                                    {
                                        projectShortcut = userSubmission;
                                        break;
                                    }
                                }
                                UserInput.Print("Please provide a plain, existing ASCII name (no special characters).", false);
                            }
                        }
                        // Else, the mod has been updated normally already and we can get right to deploying.
                        else
                        {
                            UserInput.PrintLogo(projectShortcut, "Now updating...");
                            UserInput.Print("If you are not the developer of this mod, you should not be running this program directly.\r\nRun the shortcut in the base folder of the mod to create your texture files.\r\n\r\nIf you are a user on Linux, run: menu\\deploy\\Gideon.exe --user --project " + projectShortcut + "\r\n", false);
                            Thread.Sleep(2000);
                        }
                        // The name here comes either from "--project" or from the prompt. A
                        // "--project" value skips the ASCII and folder checks that typed names
                        // get, so the project.ini test below is the only check on it.
                        projectName = projectShortcut;
                        string deployedProject = Path.Combine(baseFolder, "menu", "deploy", "projects", projectShortcut, "project.ini");
                        if (!File.Exists(deployedProject))
                        {
                            UserInput.PrintLogo();
                            UserInput.Print("Gideon could not find the project settings for the supplied project name.\r\nYou may have entered the wrong arguments, or there is a technical issue. Please consult the README or open an issue.", true);
                            Thread.Sleep(1000);
                            return;
                        }
                        string[] deployedOptions = File.ReadAllLines(deployedProject);
                        // If the first value is a codename, this is a new version of the project file. Otherwise it's the older version with no codename.
                        if (!supportedFileTypes.Contains(deployedOptions[0]))
                        {
                            projectName = deployedOptions[0];
                            // Lose the codename and just check against the technical name from now.
                            deployedOptions = deployedOptions.Skip(1).ToArray();
                        }
                        // A type counts as requested only if its word is among the remaining
                        // project.ini lines, and its folder flag is read only in that case. For
                        // example, options {"solo", "layout"} with arguments "--map X" leave
                        // mapRequested false and mapFolder null.
                        bool soloRequested = deployedOptions.Contains(supportedFileTypes[0]);
                        string? soloFolder = null;
                        if (soloRequested && args.Contains("--solo"))
                        {
                            // As with --project, a flag given as the last argument has no
                            // following value and the folder stays null.
                            soloFolder = gideonArgs.ElementAtOrDefault(gideonArgs.IndexOf("--solo") + 1);
                        }
                        bool commonRequested = deployedOptions.Contains(supportedFileTypes[1]);
                        string? commonFolder = null;
                        if (commonRequested && args.Contains("--common"))
                        {
                            commonFolder = gideonArgs.ElementAtOrDefault(gideonArgs.IndexOf("--common") + 1);
                        }
                        bool layoutRequested = deployedOptions.Contains(supportedFileTypes[2]);
                        string? layoutFolder = null;
                        if (layoutRequested && args.Contains("--layout"))
                        {
                            layoutFolder = gideonArgs.ElementAtOrDefault(gideonArgs.IndexOf("--layout") + 1);
                        }
                        bool mapRequested = deployedOptions.Contains(supportedFileTypes[3]);
                        string? mapFolder = null;
                        if (mapRequested && args.Contains("--map"))
                        {
                            mapFolder = gideonArgs.ElementAtOrDefault(gideonArgs.IndexOf("--map") + 1);
                        }
                        // A null folder means no override was given for that type; the four
                        // booleans say which types the project uses.
                        Deployment.UpdateDeployment(baseFolder, projectShortcut, projectName, soloRequested, commonRequested, layoutRequested, mapRequested, soloFolder, commonFolder, layoutFolder, mapFolder);
                        UserInput.Print("\r\nFinished project file update.\r\n", true);
                        Thread.Sleep(1000);                           
                        return;

                    }
                }
                else
                {
                    // Reached when the folder two levels up or Gideon.ini is missing; the tool
                    // then offers to embed itself in a mod rather than running a project.
                    UserInput.PrintLogo();
                    UserInput.EmbedInMod();
                    Thread.Sleep(1000);
                    return;
                }
            }
        }
    }
}
