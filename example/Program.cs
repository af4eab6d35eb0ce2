/*
 * Runs a text console over the passport screen. Host.Start sets everything up and returns the
 * manager. Each input line is then split into a command word and the rest, handed to one Host
 * call, and answered with one line of output. This goes on until quit or the end of input.
 */
using System;
using System.Globalization;

// Reads commands from standard input, one a line, and prints what each one did.
const string Commands = "open, close, click NAME, slide VALUE, wait SECONDS, show, quit";
PassportManager manager = Host.Start();
Console.WriteLine("commands: " + Commands);
string? line;
while ((line = Console.ReadLine()) != null)
{
    // Splits at the first space only, so "click Save As" gives the word "click" and the argument
    // "Save As".
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    string arg = words.Length > 1 ? words[1].Trim() : "";
    Console.WriteLine("> " + line.Trim());
    switch (words[0])
    {
        case "open":
        case "close":
            Host.Open(manager, words[0] == "open");
            Console.WriteLine(manager.isOpen ? "passport open" : "passport closed");
            break;
        case "click":
            Console.WriteLine(Host.Click(arg) ? $"clicked {arg}" : $"no active button named {arg}");
            break;
        // A value that doesn't parse as an invariant-culture number skips this case and falls
        // through to default; for example, "slide 0,5" fails because NumberStyles.Float allows no
        // thousands separator.
        case "slide" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float value):
            Console.WriteLine(Host.Slide(value) ? $"border slider set to {value}" : "the border slider is not shown");
            break;
        case "wait" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
            Host.Wait(seconds);
            Console.WriteLine($"waited {seconds} s");
            break;
        case "show":
            Console.WriteLine(Host.Show());
            break;
        case "quit":
            return;
        default:
            Console.WriteLine("unknown command; try: " + Commands);
            break;
    }
}
