// Stand-in for the ShellLink library (securifybv), which no registry here serves. It writes a real,
// minimal Windows shell link by the published MS-SHLLINK layout: the 76-byte header, the string
// data (relative path, working directory, arguments) and the terminal block.
using System.Text;

namespace ShellLink
{
    public class Shortcut
    {
        private const uint HasRelativePath = 0x08, HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;
        private static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");

        private readonly string target;
        private readonly string arguments;
        private readonly string workingDirectory;

        private Shortcut(string target, string arguments, string workingDirectory)
        {
            this.target = target;
            this.arguments = arguments;
            this.workingDirectory = workingDirectory;
        }

        public static Shortcut CreateShortcut(string target, string arguments, string workingDirectory) =>
            new(target, arguments, workingDirectory);

        public void WriteToFile(string path)
        {
            bool hasWorkingDir = !string.IsNullOrEmpty(workingDirectory);
            using var writer = new BinaryWriter(File.Create(path), Encoding.Unicode);
            writer.Write(0x4Cu);
            writer.Write(LinkClsid.ToByteArray());
            writer.Write(HasRelativePath | (hasWorkingDir ? HasWorkingDir : 0) | HasArguments | IsUnicode);
            writer.Write(0u);           // file attributes
            writer.Write(new byte[24]); // creation, access and write times
            writer.Write(0u);           // file size
            writer.Write(0);            // icon index
            writer.Write(1u);           // show command: normal window
            writer.Write(new byte[12]); // hot key and reserved fields
            WriteString(writer, target);
            if (hasWorkingDir)
            {
                WriteString(writer, workingDirectory);
            }
            WriteString(writer, arguments);
            writer.Write(0u);           // terminal block
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write((ushort)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
