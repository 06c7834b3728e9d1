// Stand-in for the PromptPlus console library (namespaces PPlus, PPlus.Controls, PPlus.Drivers),
// which no registry here serves. It holds only the members that Gideon calls. Every answer is one
// whole line from standard input, so a run works in a terminal and with piped input; no colour
// tokens are drawn. At end of input the prompts throw InvalidOperationException, as reading a key
// from a closed console does, while KeyPress simply returns.
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using PPlus.Controls;

namespace PPlus
{
    public static class PromptPlus
    {
        public static PromptConfig Config { get; } = new();

        public static TextWriter Error => Console.Error;

        /// <summary>The stand-in draws no colour tokens, so the scope only marks where text is taken as it is.</summary>
        public static IDisposable EscapeColorTokens() => new EscapeScope();

        public static void WriteLine(string value) => Console.WriteLine(value);

        public static Prompt<string> KeyPress() => new(() =>
        {
            Console.WriteLine("Press Enter to continue...");
            return Console.ReadLine() ?? "";
        });

        public static Prompt<string> Input(string prompt) => new(() =>
        {
            Console.Write($"{prompt}: ");
            return ReadAnswer();
        });

        public static Prompt<ConsoleKeyInfo> Confirm(string prompt) => new(() =>
        {
            Console.Write($"{prompt} (y/n): ");
            string answer = ReadAnswer().Trim();
            if (answer.Length == 0)
            {
                return new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false);
            }
            char c = answer[0];
            ConsoleKey key = char.IsAsciiLetter(c) ? ConsoleKey.A + (char.ToUpperInvariant(c) - 'A') : 0;
            return new ConsoleKeyInfo(c, key, char.IsUpper(c), false, false);
        });

        public static MultiSelectControl<T> MultiSelect<T>(string prompt) where T : struct, Enum => new(prompt);

        internal static string ReadAnswer() =>
            Console.ReadLine() ?? throw new InvalidOperationException("Standard input is closed: no answer can be read.");

        private sealed class EscapeScope : IDisposable
        {
            public void Dispose() { }
        }
    }

    public class PromptConfig
    {
        public CultureInfo DefaultCulture { get; set; } = CultureInfo.CurrentCulture;

        /// <summary>Answers are whole lines, so there is no abort key to switch on or off.</summary>
        public PromptConfig EnabledAbortKey(bool value) => this;
    }
}

namespace PPlus.Controls
{
    public class ResultPrompt<T>
    {
        public ResultPrompt(T value) => Value = value;

        public T Value { get; }
    }

    public class Prompt<T>
    {
        private readonly Func<T> ask;

        public Prompt(Func<T> ask) => this.ask = ask;

        public ResultPrompt<T> Run() => new(ask());
    }

    /// <summary>Lists the enum's members numbered and reads the chosen numbers from one line.</summary>
    public class MultiSelectControl<T> where T : struct, Enum
    {
        private readonly string prompt;
        private readonly List<T> defaults = new();

        public MultiSelectControl(string prompt) => this.prompt = prompt;

        public MultiSelectControl<T> AddDefault(IEnumerable<T> values)
        {
            defaults.AddRange(values);
            return this;
        }

        public MultiSelectControl<T> Config(Action<PromptConfig> configure)
        {
            configure(new PromptConfig());
            return this;
        }

        public ResultPrompt<IEnumerable<T>> Run()
        {
            T[] members = Enum.GetValues<T>();
            Console.WriteLine(prompt);
            for (int i = 0; i < members.Length; i++)
            {
                var display = typeof(T).GetField(members[i].ToString())!.GetCustomAttribute<DisplayAttribute>();
                string mark = defaults.Contains(members[i]) ? "[x]" : "[ ]";
                Console.WriteLine($"  {i + 1}) {mark} {display?.Name ?? members[i].ToString()} ({display?.Description})");
            }
            while (true)
            {
                Console.Write("Numbers separated by spaces or commas (empty keeps the marked ones): ");
                string[] parts = PromptPlus.ReadAnswer().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    return new ResultPrompt<IEnumerable<T>>(defaults.Distinct().ToList());
                }
                var chosen = new List<T>();
                foreach (string part in parts)
                {
                    if (!int.TryParse(part, out int number) || number < 1 || number > members.Length)
                    {
                        chosen = null;
                        break;
                    }
                    chosen.Add(members[number - 1]);
                }
                if (chosen != null)
                {
                    return new ResultPrompt<IEnumerable<T>>(chosen.Distinct().ToList());
                }
                Console.WriteLine($"Please give numbers from 1 to {members.Length}.");
            }
        }
    }
}

namespace PPlus.Drivers
{
    public static class ConsoleKeyInfoExtensions
    {
        public static bool IsNoResponseKey(this ConsoleKeyInfo key) => key.KeyChar is 'n' or 'N';
    }
}
