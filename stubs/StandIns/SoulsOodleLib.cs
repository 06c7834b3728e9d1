// Stand-in for SoulsOodleLib, which no registry here serves. AssetLocator finds the game folder in
// the Steam libraries listed under HOME (Steam's place on Linux). Oodle finds the game's
// oo2core_6_win64.dll, but a Windows DLL can't be loaded here, so it hands back a handle to the
// DLL's path without loading it; KillOodle releases that handle.
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NativeFileDialogSharp;

namespace SoulsOodleLib
{
    public static class AssetLocator
    {
        public enum Game { er }

        private static readonly Dictionary<Game, string> GameFolders = new()
        {
            [Game.er] = Path.Combine("steamapps", "common", "ELDEN RING", "Game"),
        };

        public static string? GetGamePath(List<Game> games, Action<string> writeLine, bool useFolderPicker)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string libraryList = Path.Combine(home, ".steam", "steam", "steamapps", "libraryfolders.vdf");
            var libraries = File.Exists(libraryList)
                ? Regex.Matches(File.ReadAllText(libraryList), "\"path\"\\s+\"([^\"]*)\"").Select(m => m.Groups[1].Value.Replace(@"\\", @"\"))
                : Enumerable.Empty<string>();
            foreach (string library in libraries)
            {
                foreach (Game game in games)
                {
                    string gamePath = Path.Combine(library, GameFolders[game]);
                    if (Directory.Exists(gamePath))
                    {
                        return gamePath;
                    }
                }
            }
            if (!useFolderPicker)
            {
                return null;
            }
            writeLine("The game folder was not found in any Steam library. Please select the game's Game folder.");
            DialogResult picked = Dialog.FolderPicker();
            return picked.IsOk ? picked.Path : null;
        }
    }

    public static class Oodle
    {
        private const string DllName = "oo2core_6_win64.dll";

        public static nint? GrabOodle(Action<string> onError, bool useFolderPicker, bool copyToAppFolder, string? gamePath)
        {
            string appCopy = Path.Combine(AppContext.BaseDirectory, DllName);
            string? dll = File.Exists(appCopy) ? appCopy : null;
            if (dll == null)
            {
                gamePath ??= AssetLocator.GetGamePath(new List<AssetLocator.Game> { AssetLocator.Game.er }, Console.WriteLine, useFolderPicker);
                if (gamePath != null && File.Exists(Path.Combine(gamePath, DllName)))
                {
                    dll = Path.Combine(gamePath, DllName);
                    if (copyToAppFolder)
                    {
                        File.Copy(dll, appCopy, overwrite: true);
                        dll = appCopy;
                    }
                }
            }
            if (dll == null)
            {
                onError($"Could not find {DllName} beside the program or in the game folder.");
                return null;
            }
            return Marshal.StringToHGlobalUni(dll);
        }

        public static void KillOodle(nint? handle)
        {
            if (handle.HasValue)
            {
                Marshal.FreeHGlobal(handle.Value);
            }
        }
    }
}
