// Stand-in for NativeFileDialogSharp, which no registry here serves. The native folder dialog is a
// device that these machines lack, so the folder is asked for as one line on standard input: the
// path of an existing folder is OK, anything else (an empty line, a missing folder, end of input)
// is a cancel.
namespace NativeFileDialogSharp
{
    public class DialogResult
    {
        public DialogResult(string? path) => Path = path;

        public string? Path { get; }

        public bool IsOk => Path != null;
    }

    public static class Dialog
    {
        public static DialogResult FolderPicker()
        {
            Console.Write("Folder path: ");
            string? path = Console.ReadLine()?.Trim();
            return new DialogResult(!string.IsNullOrEmpty(path) && Directory.Exists(path) ? path : null);
        }
    }
}
