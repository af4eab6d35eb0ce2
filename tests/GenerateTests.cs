/*
 * Tests of sticker generation, each built on a Session made from config lines such as
 * "SelectedPoses = emotes". A test clicks Generate or calls session.Generate, then checks three
 * things: the PNGs written under the session's output folder, the status text in Host.Label, and
 * the captured log. Saved stickers are read back through session.Sticker as StbImageSharp images
 * of four bytes a pixel, and Pixels turns these into one tuple per pixel for the coverage and
 * colour checks. Every session is disposed by a using block, and a test that needs two
 * configurations opens them one after the other.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StbImageSharp;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

public class GenerateTests
{
    /// <summary>
    /// Every pose name in the order files are numbered: the emote names, then Idle1 up to IdleN,
    /// with N taken from PassportScreen.Idles. The Selection cases expect 23 emotes ending in Bow
    /// and 8 idles, 31 in all, which matches the "/31" progress text and the 31 files below.
    /// </summary>
    private static readonly string[] AllPoses = PassportScreen.Emotes.Concat(
        Enumerable.Range(1, PassportScreen.Idles).Select(i => "Idle" + i)).ToArray();

    [Fact]
    public void Generate_SavesAnOutlinedStickerPerPoseThenResetsTheLabel()
    {
        using var session = Session.ForStickers();

        // True means an active button named Generate took the click. Right after it, the label
        // shows progress text starting with "Generando " and ending in the total, "/31".
        Assert.True(Host.Click("Generate"));
        Assert.StartsWith("Generando ", Host.Label);
        Assert.EndsWith("/31", Host.Label);
        // A click while it runs starts nothing.
        Assert.True(Host.Click("Generate"));
        Session.RunWhileGenerating();
        // The second click must not start a second run, so exactly one "Animator setup" line may
        // appear in the log.
        Assert.Single(Regex.Matches(session.Log, "Animator setup"));

        Assert.Equal("¡Listo! 31 stickers", Host.Label);
        string folder = Assert.Single(Directory.GetDirectories(session.Out));
        // The run writes into one new folder named by a timestamp, such as 2000-01-02_03-04-05.
        // The folder holds one file per pose, numbered from 01 with two digits in AllPoses order,
        // so the first emote, Wave, becomes 01_Wave.png.
        Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d$", Path.GetFileName(folder));
        Assert.Equal(AllPoses.Select((p, i) => $"{i + 1:00}_{p}.png"), Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));

        ImageResult sticker = session.Sticker("01_Wave.png");
        Assert.Equal((256, 256), (sticker.Width, sticker.Height));
        // Data holds r, g, b, a per pixel, so index 3 is the first pixel's alpha, which must be
        // fully transparent. The sticker must also contain opaque pure white, the border that
        // BorderWidth = 0 removes below, and opaque pixels with little blue.
        Assert.Equal(0, sticker.Data[3]);
        Assert.Contains(Pixels(sticker), p => p.a == 255 && p.r == 255 && p.g == 255 && p.b == 255);
        Assert.Contains(Pixels(sticker), p => p.a == 255 && p.b < 100);

        // The finished text stays for at least 3.5 simulated seconds and is back to the idle text
        // after 4.5 seconds in all.
        Host.Wait(3.5f);
        Assert.StartsWith("¡Listo!", Host.Label);
        Host.Wait(1f);
        Assert.Equal("Generar stickers", Host.Label);
    }

    /// <summary>
    /// SelectedPoses takes a group name, or one animation name matched regardless of case
    /// (A_SCOUT_EMOTE_CLAP gives Clap). Any other word, such as "nada", selects every pose.
    /// Numbering restarts at 01 within the selection.
    /// </summary>
    [Theory]
    [InlineData("emotes", 23, "23_Bow.png")]
    [InlineData("idles", 8, "08_Idle8.png")]
    [InlineData("A_SCOUT_EMOTE_CLAP", 1, "01_Clap.png")]
    [InlineData("nada", 31, "31_Idle8.png")]
    public void Selection_ChoosesThePoses(string selected, int count, string last)
    {
        using var session = Session.ForStickers("SelectedPoses = " + selected);
        // Generate hands back the saved file names in order, so the last one shows where the
        // numbering ended.
        string[] files = session.Generate();
        Assert.Equal(count, files.Length);
        Assert.Equal(last, files.Last());
    }

    [Fact]
    public void Outline_FollowsBorderWidth()
    {
        using (var session = Session.ForStickers("SelectedPoses = A_Scout_Emote_Wave"))
        {
            session.Generate();
            // 765 is 3 × 255, so this looks for opaque pure white. With BorderWidth = 0, no pixel
            // that is more than half opaque and whose channels sum above 700 may remain.
            Assert.Contains(Pixels(session.Sticker("01_Wave.png")), p => p.a == 255 && p.r + p.g + p.b == 765);
        }

        using (var session = Session.ForStickers("SelectedPoses = A_Scout_Emote_Wave", "BorderWidth = 0"))
        {
            session.Generate();
            Assert.DoesNotContain(Pixels(session.Sticker("01_Wave.png")), p => p.a > 128 && p.r + p.g + p.b > 700);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AutoCrop_FitsTheCharacterToTheFrame(bool autoCrop)
    {
        // With no renderer in the refs nothing fits the camera, so the forced frame stays loose.
        using var session = Session.ForStickers("SelectedPoses = A_Scout_Emote_Wave", "BorderWidth = 0", "AutoCrop = " + (autoCrop ? "true" : "false"));
        // Clearing both the main renderer and the renderer list is what the log check below
        // confirms makes isolation unavailable.
        session.Manager.dummy.refs.mainRenderer = null;
        session.Manager.dummy.refs.AllRenderers = Array.Empty<Renderer>();
        session.Generate();

        var sticker = session.Sticker("01_Wave.png");
        var pixels = Pixels(sticker);
        // Indexes of the rows that hold any pixel with alpha above 8. Top and bottom count the
        // empty rows above and below them; for example, with content in rows 5 to 249 of 256, top
        // is 5 and bottom is 256 - 1 - 249 = 6.
        int[] rows = Enumerable.Range(0, sticker.Height).Where(y => pixels.Skip(y * sticker.Width).Take(sticker.Width).Any(p => p.a > 8)).ToArray();
        int top = rows.First(), bottom = sticker.Height - 1 - rows.Last();
        Assert.Contains("Isolation unavailable", session.Log);
        if (autoCrop)
            Assert.True(Math.Abs(top - bottom) <= 1 && top <= 10, $"{top} {bottom}");
        else
            Assert.True(top - bottom > 20, $"{top} {bottom}");
    }

    [Fact]
    public void DualCapture_WithTheBackdropInView_GivesTheTransparentResult()
    {
        byte[] withBackdrop, withoutBackdrop;
        using (var session = Session.ForStickers("SelectedPoses = A_Scout_Emote_Wave"))
        {
            session.Generate();
            Assert.Contains("using dual-background capture", session.Log);
            withBackdrop = session.Sticker("01_Wave.png").Data;
        }

        using (var session = Session.ForStickers("SelectedPoses = A_Scout_Emote_Wave"))
        {
            // Removing the object named Backdrop before the run turns off the dual-background
            // capture, as the log check confirms.
            UnityEngine.Object.DestroyImmediate(GameObject.Find("Backdrop"));
            session.Generate();
            Assert.DoesNotContain("dual-background", session.Log);
            withoutBackdrop = session.Sticker("01_Wave.png").Data;
        }

        // Same coverage; colours differ only along the edges, which the dual capture blends with
        // its white background where the transparent one unpremultiplies.
        Assert.Equal(withoutBackdrop.Where((_, i) => i % 4 == 3), withBackdrop.Where((_, i) => i % 4 == 3));
        // Counts the pixels where any colour channel differs by more than 1. At most one pixel in
        // fifty may differ; for a 256 × 256 sticker that is 65536 / 50 = 1310 by integer division.
        int differing = Enumerable.Range(0, withBackdrop.Length / 4)
            .Count(p => Enumerable.Range(0, 3).Any(c => Math.Abs(withBackdrop[p * 4 + c] - withoutBackdrop[p * 4 + c]) > 1));
        Assert.InRange(differing, 0, withBackdrop.Length / 4 / 50);
    }

    [Fact]
    public void PosesThatDoNotApply_AreSkipped_AndTheStaticPoseIsSaved()
    {
        using var session = Session.ForStickers("SelectedPoses = idles");
        // With no local character and a fresh, empty controller on the preview, no pose applies.
        // Only one static capture, 00_estatico.png, is written and counted.
        Character.localCharacter = null;
        session.Manager.dummy.anim.runtimeAnimatorController = new RuntimeAnimatorController();

        Assert.Equal(new[] { "00_estatico.png" }, session.Generate());
        Assert.Equal("¡Listo! 1 stickers", Host.Label);
    }

    [Fact]
    public void Errors_ShowTheirStatus()
    {
        using (var session = Session.ForStickers())
        {
            // Without the preview character nothing is saved. The error text is replaced by the
            // idle text within 4 simulated seconds.
            session.Manager.dummy = null;
            Assert.Empty(session.Generate());
            Assert.Equal("Error: vista previa no encontrada", Host.Label);
            Host.Wait(4f);
            Assert.Equal("Generar stickers", Host.Label);
        }

        using (var session = Session.ForStickers())
        {
            // A plain file sits where the output folder should be, so creating the stickers folder
            // below it must fail. Restart rebinds the config with that OutputDirectory, and
            // Open(true) opens the passport again before the run.
            File.WriteAllText(session.Out, "a file, not a folder");
            session.Restart("OutputDirectory = " + Path.Combine(session.Out, "stickers"));
            session.Open(true);
            session.Generate();
            Assert.Equal("Error: no se pudo crear la carpeta", Host.Label);
        }
    }

    [Fact]
    public void Generate_LeavesThePreviewAsItWas()
    {
        using var session = Session.ForStickers("SelectedPoses = A_Scout_Emote_Wave");
        PassportManager manager = session.Manager;
        Camera cam = manager.dummyCamera;
        RenderTexture target = cam.targetTexture;
        Animator anim = manager.dummy.anim;
        // The preview's own controller lacks the poses, so the local character's is swapped in.
        var own = new RuntimeAnimatorController { name = "Preview" };
        anim.runtimeAnimatorController = own;
        anim.speed = 0.5f;
        // Takes every part's local position, inactive parts included, to compare after the run.
        Transform[] parts = manager.dummy.GetComponentsInChildren<Transform>(true);
        Vector3[] pose = parts.Select(t => t.localPosition).ToArray();

        Assert.Equal(new[] { "01_Wave.png" }, session.Generate());

        // After the run, the camera must again clear to a solid colour with red at 0.2, draw every
        // layer (a mask of -1 has all bits set), and keep orthographic size 1.1, the same target
        // texture, its position and post-processing.
        Assert.Equal((CameraClearFlags.SolidColor, 0.2f, -1, 1.1f), (cam.clearFlags, cam.backgroundColor.r, cam.cullingMask, cam.orthographicSize));
        Assert.Same(target, cam.targetTexture);
        Assert.Equal(new Vector3(0f, 0.95f, 0f), cam.transform.localPosition);
        Assert.True(cam.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing);
        // The preview's own controller and its speed 0.5 must come back, every part must be back
        // in place on layer 0, the shadow renderer enabled and updateWhenOffscreen off.
        Assert.Same(own, anim.runtimeAnimatorController);
        Assert.Equal(0.5f, anim.speed);
        Assert.Equal(pose, parts.Select(t => t.localPosition));
        Assert.All(parts, t => Assert.Equal(0, t.gameObject.layer));
        Assert.True(manager.dummy.refs.shadowRenderer.enabled);
        Assert.False(manager.dummy.refs.mainRenderer.updateWhenOffscreen);
    }

    [Fact]
    public void OpenFolderWhenDone_HandsTheFolderToTheOpener()
    {
        using var session = Session.ForStickers("SelectedPoses = A_Scout_Emote_Wave", "OpenFolderWhenDone = true");
        // A shell script named xdg-open, placed first on PATH, writes the argument it is given to
        // the file "opened". This shows which folder the generator asked to open.
        string opened = Path.Combine(session.Folder, "opened");
        string opener = Path.Combine(session.Folder, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        // The script must be executable to be run from PATH. SetUnixFileMode and the sh script
        // need a Unix-like system.
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", session.Folder + ":" + path);
        try
        {
            session.Generate();
            // The file may appear only after Generate returns, so this polls up to 100 times at 50
            // ms, 5 seconds in all.
            for (int i = 0; i < 100 && !File.Exists(opened); i++)
                System.Threading.Thread.Sleep(50);
        }
        finally
        {
            // PATH is restored in finally so that later tests in the same process never find the
            // script.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // The script's echo adds a newline, hence the Trim.
        Assert.Equal(Directory.GetDirectories(session.Out).Single(), File.ReadAllText(opened).Trim());
    }

    /// <summary>
    /// Lists pixels in Data order with channels r, g, b, a. The indexing holds only for images
    /// decoded to four bytes a pixel.
    /// </summary>
    private static (byte r, byte g, byte b, byte a)[] Pixels(ImageResult image) =>
        Enumerable.Range(0, image.Width * image.Height)
            .Select(i => (image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3])).ToArray();
}
