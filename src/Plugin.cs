/*
 * Adds a sticker-generation panel to the game's passport screen and holds the settings it uses.
 * Awake fills the static logger, instance and config entries, and StickerButton.Create reads some
 * of those entries, so Awake has to run before any panel exists. Update polls
 * PassportManager.instance on every frame, builds the panel the first time a manager is present,
 * and then keeps the panel's visibility matched to the passport's open state. The panel runs its
 * coroutines through this component, using RunGeneration and ScheduleLabelReset, and saves
 * settings through SaveConfig.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace PeakStickers;

[BepInPlugin(Id, "PeakStickers", "0.1.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Id = "brilevan.PeakStickers";
    public static string Name => "PeakStickers";
    public static string Version => "0.1.0";

    /// <summary>
    /// These static properties are declared non-null with null!, but they only hold real values
    /// once Awake has run. Reading them from an earlier static context would give null.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = null!;
    internal static Plugin? Instance { get; private set; }

    internal static ConfigEntry<string> OutputDirectoryConfig { get; private set; } = null!;
    internal static ConfigEntry<bool> OpenFolderConfig { get; private set; } = null!;
    internal static ConfigEntry<int> ResolutionConfig { get; private set; } = null!;
    internal static ConfigEntry<int> BorderWidthConfig { get; private set; } = null!;
    internal static ConfigEntry<int> RoundnessConfig { get; private set; } = null!;
    internal static ConfigEntry<bool> AutoCropConfig { get; private set; } = null!;
    internal static ConfigEntry<bool> IncludeIdlesConfig { get; private set; } = null!;
    internal static ConfigEntry<string> SampleTimesConfig { get; private set; } = null!;
    internal static ConfigEntry<string> SelectedPosesConfig { get; private set; } = null!;

    /// <summary>
    /// Stays null until a PassportManager exists and Create succeeds. Unity's overloaded null check
    /// also treats a destroyed panel as null, so a panel lost with its scene is built again by
    /// Update.
    /// </summary>
    private StickerButton? stickerButton;
    /// <summary>
    /// Makes sure a failing Create is logged only once, even though Update retries it on every
    /// frame.
    /// </summary>
    private bool buttonErrorLogged;

    private void Awake()
    {
        Log = Logger;
        Instance = this;

        // An empty value is valid here. According to its description, it makes the generator fall
        // back to a folder under the user's pictures.
        OutputDirectoryConfig = Config.Bind(
            "1. Salida",
            "OutputDirectory", string.Empty,
            "Carpeta donde se guardan los stickers PNG. Vacío = Mis Imágenes/PEAK Stickers");
        OpenFolderConfig = Config.Bind(
            "1. Salida",
            "OpenFolderWhenDone", false, "Abrir la carpeta de salida cuando termine de generar");
        ResolutionConfig = Config.Bind(
            "2. Stickers", "Resolution",
            1024, "Tamaño de cada sticker en píxeles (512, 1024 o 2048)");
        BorderWidthConfig = Config.Bind(
            "2. Stickers", "BorderWidth",
            12, "Grosor del borde blanco en píxeles (0 = sin línea). Se puede cambiar con el slider de la interfaz");
        RoundnessConfig = Config.Bind(
            "2. Stickers", "Roundness",
            14, "Redondeo del borde estilo pegatina (0-64): rellena huequitos y suaviza detalles pequeños de la silueta");
        AutoCropConfig = Config.Bind(
            "2. Stickers", "AutoCrop",
            true, "Recortar cada imagen a la caja del personaje y ajustarla al tamaño del sticker");
        SelectedPosesConfig = Config.Bind(
            "2. Stickers", "SelectedPoses",
            StickerButton.KeyAll, "Poses a generar: all, emotes, idles o el nombre de una pose (ej. A_Scout_Emote_Wave). Se puede cambiar con el desplegable");
        IncludeIdlesConfig = Config.Bind(
            "2. Stickers", "IncludeIdlePoses",
            true, "Incluir también las 8 variantes de pose idle");
        // Uses the format "Name=fraction;Name=fraction". The default string comes from
        // StickerGenerator.
        SampleTimesConfig = Config.Bind(
            "3. Poses", "SampleTimes",
            StickerGenerator.DefaultSampleTimes,
            "Frame de muestra (0 a 1) de cada pose. Ejemplo: BackFlip=0.45;PlayDead=0.95");

        Log.LogInfo(Name + " loaded!");
    }

    private void Update()
    {
        // No manager means the passport scene is not loaded yet, so nothing happens on that frame.
        PassportManager? manager = PassportManager.instance;
        if (manager == null)
        {
            return;
        }

        if (stickerButton == null)
        {
            // A failed Create leaves stickerButton null, so the next frame tries again. Only the
            // first exception is written to the log.
            try
            {
                stickerButton = StickerButton.Create(manager);
            }
            catch (System.Exception ex)
            {
                if (!buttonErrorLogged)
                {
                    Log.LogError($"Could not create the sticker button: {ex}");
                    buttonErrorLogged = true;
                }
                return;
            }
        }

        // This call runs on every frame. SetPassportOpen only toggles the panel when the state
        // actually changes, so repeated calls are cheap.
        stickerButton.SetPassportOpen(manager.isOpen);
    }

    /// <summary>
    /// The coroutine runs on the plugin component, so it does not depend on the panel being active.
    /// Inactive objects cannot run coroutines.
    /// </summary>
    internal void RunGeneration(PassportManager manager, StickerButton button)
    {
        StartCoroutine(StickerGenerator.Generate(manager, button));
    }

    internal void ScheduleLabelReset(StickerButton button)
    {
        StartCoroutine(button.ResetLabelSoon());
    }

    /// <summary>
    /// Writes every bound entry to the config file. The panel calls this after each slider move and
    /// each pose choice.
    /// </summary>
    internal void SaveConfig()
    {
        Config.Save();
    }
}
