using System;
using System.IO;
using System.Linq;
using BepInEx;
using StbImageSharp;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh scene and a temporary config folder, the plug-in started as the example starts it,
/// and the console, where the plug-in logs, captured.
/// </summary>
public sealed class Session : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();

    public Session()
    {
        Folder = Directory.CreateTempSubdirectory("peakstickers-").FullName;
        Console.SetOut(log);
        Restart();
    }

    public string Folder { get; }
    public string Out => Path.Combine(Folder, "out");
    public string Config => File.ReadAllText(ConfigFile);
    public string Log => log.ToString();
    public PassportManager Manager { get; private set; } = null!;
    private string ConfigFile => Path.Combine(Folder, "brilevan.PeakStickers.cfg");

    /// <summary>Stickers at the smallest resolution, saved under Out, with the passport open.</summary>
    public static Session ForStickers(params string[] settings)
    {
        var session = new Session();
        session.Restart(new[] { "Resolution = 256", "OutputDirectory = " + session.Out }.Concat(settings).ToArray());
        session.Open(true);
        return session;
    }

    /// <summary>Writes the "Key = value" settings into the config file, as a user would, and starts again.</summary>
    public void Restart(params string[] settings)
    {
        Engine.NewScene();
        Paths.ConfigPath = Folder;
        if (settings.Length > 0)
        {
            string[] lines = Config.Split('\n').Select(line =>
                settings.FirstOrDefault(s => line.StartsWith(s.Split('=')[0].Trim() + " =")) ?? line).ToArray();
            File.WriteAllText(ConfigFile, string.Join("\n", lines));
        }

        Manager = Host.Start();
    }

    public void Open(bool open)
    {
        Host.Open(Manager, open);
    }

    /// <summary>Clicks Generate and runs frames while it runs; returns the PNG files' names.</summary>
    public string[] Generate()
    {
        Assert.True(Host.Click("Generate"));
        RunWhileGenerating();
        return Directory.Exists(Out)
            ? Directory.GetFiles(Out, "*.png", SearchOption.AllDirectories).Select(f => Path.GetFileName(f)).OrderBy(n => n).ToArray()
            : Array.Empty<string>();
    }

    public static void RunWhileGenerating()
    {
        for (int i = 0; i < 1000 && Host.Label.StartsWith("Generando"); i++)
            Engine.RunFrame();
    }

    /// <summary>The saved sticker, its rows from the top down.</summary>
    public ImageResult Sticker(string name) => ImageResult.FromMemory(
        File.ReadAllBytes(Directory.GetFiles(Out, name, SearchOption.AllDirectories).Single()), ColorComponents.RedGreenBlueAlpha);

    public void Dispose()
    {
        Engine.NewScene();
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
