using System.Linq;
using PeakStickers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The host's part: builds the game's passport screen, loads the plug-in as BepInEx does, and
/// acts as a person would on the screen. Program and the tests go through it.
/// </summary>
public static class Host
{
    public static PassportManager Start()
    {
        PassportManager manager = PassportScreen.Build();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Engine.RunFrame();
        return manager;
    }

    /// <summary>Opens or closes the passport, as the game does through isOpen.</summary>
    public static void Open(PassportManager manager, bool open)
    {
        manager.isOpen = open;
        Engine.RunFrame();
    }

    /// <summary>Invokes onClick of the active button on the active object of that name.</summary>
    public static bool Click(string name)
    {
        Button? button = GameObject.Find(name)?.GetComponent<Button>();
        if (button == null || !button.enabled)
            return false;
        button.onClick.Invoke();
        Engine.RunFrame();
        return true;
    }

    public static bool Slide(float value)
    {
        Slider? slider = GameObject.Find("BorderSlider")?.GetComponent<Slider>();
        if (slider == null)
            return false;
        slider.value = value;
        Engine.RunFrame();
        return true;
    }

    public static void Wait(float seconds)
    {
        float until = Time.time + seconds;
        while (Time.time < until)
            Engine.RunFrame();
    }

    public static StickerButton? Panel => Resources.FindObjectsOfTypeAll<StickerButton>().FirstOrDefault();

    public static string Label => TextUnder(Find("Generate"));
    public static string Caption => TextUnder(Find("PoseSelect"));
    public static string Border => Panel == null ? "" : TextUnder(Panel.transform);

    /// <summary>The texts of the pose picker's rows that are shown.</summary>
    public static string[] Options => Panel == null
        ? new string[0]
        : Panel.GetComponentsInChildren<Image>(false)
            .Where(i => i.name.StartsWith("Option") && i.name != "Options")
            .Select(i => TextUnder(i.transform)).ToArray();

    public static string Show()
    {
        StickerButton? panel = Panel;
        if (panel == null)
            return "panel: none";
        string[] options = Options;
        return $"panel: {(panel.gameObject.activeInHierarchy ? "shown" : "hidden")}\n" +
               $"label: {Label}\ncaption: {Caption}\nborder: {Border}\n" +
               $"options: {(options.Length == 0 ? "(closed)" : string.Join(" | ", options))}";
    }

    private static Transform? Find(string name) =>
        Panel?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    // The text of the label that is a direct child of parent.
    private static string TextUnder(Transform? parent) => parent == null
        ? ""
        : parent.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.transform.parent == parent)?.text ?? "";
}
