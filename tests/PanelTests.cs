/*
 * Tests for the sticker panel: the config it writes on load, how the panel follows the passport,
 * the pose picker, and the border slider. Each test holds a Session in a using block. Restart
 * reloads with one edited config line, and Open shows or hides the passport. Host reads back the
 * panel's labels and options and performs clicks and slides.
 */
using System.Linq;
using PeakStickers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PanelTests
{
    [Fact]
    public void Load_WritesTheNineEntriesAndReadsTheUsersEdit()
    {
        using var session = new Session();

        Assert.Contains("[Info   :PeakStickers] PeakStickers loaded!", session.Log);
        foreach (string line in new[]
                 {
                     "[1. Salida]", "OutputDirectory = \n", "OpenFolderWhenDone = false", "[2. Stickers]",
                     "Resolution = 1024", "BorderWidth = 12", "Roundness = 14", "AutoCrop = true",
                     "SelectedPoses = all", "IncludeIdlePoses = true", "[3. Poses]", "SampleTimes = Wave=0.4;Clap=0.4;",
                     "## Grosor del borde blanco en píxeles (0 = sin línea).",
                 })
        {
            // Each expected line must appear verbatim in the written config; "OutputDirectory =
            // \n" means the entry is written with an empty value.
            Assert.Contains(line, session.Config);
        }

        // Loading an edited value and then opening the panel shows the user's file is read back,
        // not overwritten.
        session.Restart("BorderWidth = 20");
        session.Open(true);
        Assert.Equal("Borde: 20", Host.Border);
    }

    [Fact]
    public void Panel_FollowsThePassportAndIsRebuiltWithItsHost()
    {
        using var session = new Session();
        StickerButton panel = Host.Panel!;
        Assert.Equal("Canvas", panel.transform.parent.name);
        Assert.False(panel.gameObject.activeSelf);

        session.Open(true);
        Assert.True(panel.gameObject.activeSelf);
        Assert.Equal(("Generar stickers", "Todas (31)", "Borde: 12"), (Host.Label, Host.Caption, Host.Border));
        Image background = panel.GetComponentsInChildren<Image>(true).First(i => i.name == "Background");
        Assert.Equal(((RectTransform)panel.transform).rect.size, background.rectTransform.rect.size);

        // The picker is left open on purpose, so the check after reopening proves hiding the
        // passport also drops the list.
        Assert.True(Host.Click("PoseSelect"));
        session.Open(false);
        Assert.False(panel.gameObject.activeSelf);
        session.Open(true);
        Assert.Empty(Host.Options);

        // Without the Canvas none of the candidates has one, so the new panel sits on the manager.
        Object.Destroy(panel.transform.parent.gameObject);
        // Object.Destroy takes effect at the end of the frame, so the rebuilt panel is checked
        // only after frames have run.
        Engine.RunFrame();
        Engine.RunFrame();
        Assert.True(Host.Panel != null);
        Assert.Equal("PassportManager", Host.Panel!.transform.parent.name);
        Assert.True(Host.Panel.gameObject.activeSelf);
    }

    [Fact]
    public void PosePicker_StoresTheChosenKeyAndCloses()
    {
        using var session = new Session();
        session.Open(true);

        Assert.True(Host.Click("PoseSelect"));
        string[] options = Host.Options;
        // Three group entries come first, then 31 poses; 23 emotes plus 8 idles make 31.
        Assert.Equal(3 + 31, options.Length);
        Assert.Equal(new[] { "Todas (31)", "Solo emotes (23)", "Solo idles (8)", "Wave" }, options.Take(4));
        // Emotes fill indices 3 to 25, so Bow is the last emote and Idle1 at 26 is the first idle.
        Assert.Equal(("Bow", "Idle1"), (options[25], options[26]));
        // A canvas draws, and hands clicks to, the later graphics on top: the list, which hangs
        // over the border row, comes after the slider.
        string[] drawn = Host.Panel!.GetComponentsInChildren<Graphic>(false).Select(g => g.name).ToArray();
        Assert.True(System.Array.IndexOf(drawn, "Options") > System.Array.IndexOf(drawn, "Handle"));

        // Option1 is the second entry, the emotes-only group.
        Assert.True(Host.Click("Option1"));
        Assert.Equal("Solo emotes (23)", Host.Caption);
        Assert.Empty(Host.Options);
        Assert.Contains("SelectedPoses = emotes", session.Config);

        Assert.True(Host.Click("PoseSelect"));
        // A second click on the closed-then-opened picker toggles it shut again.
        Assert.True(Host.Click("PoseSelect"));
        Assert.Empty(Host.Options);

        Assert.True(Host.Click("PoseSelect"));
        Assert.True(Host.Click("Option25"));
        Assert.Equal("Bow", Host.Caption);
        // A single pose is stored under its full key, while the caption shows only the short name.
        Assert.Contains("SelectedPoses = A_Scout_Emote_Bow", session.Config);
    }

    [Theory]
    [InlineData("SelectedPoses = idles", "Solo idles (8)")]
    [InlineData("SelectedPoses = a_scout_emote_bow", "Bow")]
    [InlineData("SelectedPoses = nada", "Todas (31)")]
    [InlineData("IncludeIdlePoses = false", "Todas (23)")]
    public void Caption_FollowsTheStoredSelection(string setting, string caption)
    {
        // An unknown value such as "nada" falls back to all poses, the key match ignores case, and
        // disabling idles drops the count from 31 to 23.
        using var session = new Session();
        session.Restart(setting);
        Assert.Equal(caption, Host.Caption);
    }

    [Fact]
    public void PickerArrow_PointsDown()
    {
        using var session = new Session();
        Texture2D arrow = Host.Panel!.GetComponentsInChildren<Image>(true).First(i => i.name == "Arrow").sprite.texture;
        Color32[] pixels = arrow.GetPixels32();
        // Opaque counts pixels with nonzero alpha in one row, indexing the flat array as row *
        // width + x.
        int Opaque(int row) => Enumerable.Range(0, arrow.width).Count(x => pixels[row * arrow.width + x].a > 0);

        // Rows run bottom up: the tip is at the bottom.
        Assert.True(Opaque(arrow.height - 1) > arrow.width - 3);
        // The tip row holds only 1 to 3 opaque pixels.
        Assert.InRange(Opaque(0), 1, 3);
    }

    [Fact]
    public void BorderSlider_StoresTheWholeNumberAndSaves()
    {
        using var session = new Session();
        session.Open(true);

        Assert.True(Host.Slide(20f));
        Assert.Equal("Borde: 20", Host.Border);
        Assert.Contains("BorderWidth = 20", session.Config);
    }

    [Fact]
    public void BorderSlider_LoadsAClampedValueWithoutSaving()
    {
        using var session = new Session();
        session.Restart("BorderWidth = 60");
        session.Open(true);

        // The slider clamps 60 to 40 while the label and the config keep 60, so loading does not
        // write the clamped value back.
        Assert.Equal(40f, GameObject.Find("BorderSlider").GetComponent<Slider>().value);
        Assert.Equal("Borde: 60", Host.Border);
        Assert.Contains("BorderWidth = 60", session.Config);
    }
}
