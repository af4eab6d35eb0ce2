// Stand-in for the game, which no registry serves: the classes the plug-in reads, in the global
// namespace as in the game, and PassportScreen, which builds the passport screen in code the way
// the game holds it: a Canvas with the passport UI, the preview character (the dummy) of plain
// boxes, its camera and backdrop, the local character and an emote wheel.
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public class PassportManager : MonoBehaviour
{
    public static PassportManager instance;

    public bool isOpen;
    public GameObject uiObject;
    public TextMeshProUGUI nameText;
    public Button buttonNext;
    public PlayerCustomizationDummy dummy;
    public Camera dummyCamera;

    private void Awake() => instance = this;

    // The passport's UI is shown while isOpen is set.
    private void Update()
    {
        if (uiObject != null)
            uiObject.SetActive(isOpen);
    }
}

public class PlayerCustomizationDummy : MonoBehaviour
{
    public Animator anim;
    public CustomizationRefs refs;
}

public class CustomizationRefs : MonoBehaviour
{
    public SkinnedMeshRenderer mainRenderer;
    public Renderer[] AllRenderers;
    public Renderer shadowRenderer;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;

    public CharacterRefs refs = new CharacterRefs();

    public class CharacterRefs
    {
        public Animator animator;
        public CharacterAnimations animations;
    }
}

public class CharacterAnimations : MonoBehaviour
{
    public RuntimeAnimatorController defaultController;
}

public class EmoteWheelData
{
    public string anim;
}

public class EmoteWheel : MonoBehaviour
{
    public EmoteWheelData[] data;
}

public static class PassportScreen
{
    // The character's emotes: the ones the plug-in lists, then one only the emote wheel has.
    public static readonly string[] Emotes =
    {
        "Wave", "Clap", "ThumbsUp", "Flex", "Salute", "Shrug", "Think", "CrossedArms", "ImHere", "Nono",
        "Panic", "Fist", "PunchFist", "Dance1", "Dance2", "Cinema", "Crashout", "Defeat", "Despair", "Sit",
        "PlayDead", "BackFlip", "Bow",
    };

    public const int Idles = 8;

    /// <summary>Builds the passport screen, closed, and returns its manager.</summary>
    public static PassportManager Build()
    {
        PassportManager manager = new GameObject("PassportManager").AddComponent<PassportManager>();

        GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        canvas.transform.SetParent(manager.transform, false);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        manager.uiObject = new GameObject("Passport", typeof(RectTransform));
        manager.uiObject.transform.SetParent(canvas.transform, false);
        manager.uiObject.SetActive(false);
        manager.nameText = new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        manager.nameText.transform.SetParent(manager.uiObject.transform, false);
        manager.nameText.font = new TMP_FontAsset { name = "PassportFont" };
        manager.nameText.text = "Scout";
        manager.buttonNext = new GameObject("Next", typeof(RectTransform)).AddComponent<Button>();
        manager.buttonNext.transform.SetParent(manager.uiObject.transform, false);

        RuntimeAnimatorController controller = BuildController();
        manager.dummy = BuildDummy(controller);
        Part<MeshRenderer>(null, "Backdrop", new Vector3(0f, 0.3f, 2f), new Vector3(8f, 2.6f, 0.1f), new Color(0.85f, 0.8f, 0.6f, 1f));

        // The preview camera sits in front of the dummy, looking along +z at it.
        Transform rig = new GameObject("PreviewRig").transform;
        rig.localPosition = new Vector3(0f, 0f, -5f);
        Camera camera = new GameObject("PreviewCamera", typeof(Camera), typeof(UniversalAdditionalCameraData)).GetComponent<Camera>();
        camera.transform.SetParent(rig, false);
        camera.transform.localPosition = new Vector3(0f, 0.95f, 0f);
        camera.orthographic = true;
        camera.orthographicSize = 1.1f;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0.2f, 0.3f, 0.4f, 1f);
        camera.targetTexture = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
        camera.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing = true;
        manager.dummyCamera = camera;

        Character character = new GameObject("Character").AddComponent<Character>();
        character.refs.animator = character.gameObject.AddComponent<Animator>();
        character.refs.animator.runtimeAnimatorController = controller;
        character.refs.animations = character.gameObject.AddComponent<CharacterAnimations>();
        character.refs.animations.defaultController = controller;
        Character.localCharacter = character;

        // The wheel is hidden until used; its data repeats a listed emote and adds one.
        GameObject wheel = new GameObject("EmoteWheel");
        wheel.AddComponent<EmoteWheel>().data = new[]
        {
            new EmoteWheelData { anim = "A_Scout_Emote_Wave" },
            new EmoteWheelData { anim = "A_Scout_Emote_Bow" },
        };
        wheel.SetActive(false);
        return manager;
    }

    private static PlayerCustomizationDummy BuildDummy(RuntimeAnimatorController controller)
    {
        GameObject root = new GameObject("Dummy");
        CustomizationRefs refs = root.AddComponent<CustomizationRefs>();
        refs.mainRenderer = Part<SkinnedMeshRenderer>(root.transform, "Body", new Vector3(0f, 0.8f, 0f), new Vector3(0.6f, 1.1f, 0.4f), new Color(0.95f, 0.55f, 0.15f, 1f));
        Renderer head = Part<MeshRenderer>(root.transform, "Head", new Vector3(0f, 1.55f, 0f), new Vector3(0.45f, 0.4f, 0.4f), new Color(1f, 0.85f, 0.7f, 1f));
        Renderer armL = Part<MeshRenderer>(root.transform, "ArmL", new Vector3(-0.4f, 0.95f, -0.1f), new Vector3(0.16f, 0.6f, 0.16f), new Color(0.8f, 0.4f, 0.1f, 1f));
        Renderer armR = Part<MeshRenderer>(root.transform, "ArmR", new Vector3(0.4f, 0.95f, -0.1f), new Vector3(0.16f, 0.6f, 0.16f), new Color(0.8f, 0.4f, 0.1f, 1f));
        refs.AllRenderers = new[] { refs.mainRenderer, head, armL, armR };
        refs.shadowRenderer = Part<MeshRenderer>(root.transform, "Shadow", new Vector3(0f, 0f, 0f), new Vector3(1f, 0.08f, 0.6f), new Color(0f, 0f, 0f, 0.5f));

        PlayerCustomizationDummy dummy = root.AddComponent<PlayerCustomizationDummy>();
        dummy.refs = refs;
        dummy.anim = root.AddComponent<Animator>();
        dummy.anim.runtimeAnimatorController = controller;
        return dummy;
    }

    /// <summary>
    /// A state for every emote and idle, each moving the arms and head to its own pose within a
    /// quarter of its second and holding it; the default state keeps the bind pose.
    /// </summary>
    private static RuntimeAnimatorController BuildController()
    {
        var controller = new RuntimeAnimatorController { name = "ScoutController" };
        controller.AddState("Idle", new AnimationClip());
        int k = 0;
        foreach (string emote in Emotes)
            controller.AddState("A_Scout_Emote_" + emote, PoseClip(++k));
        for (int i = 1; i <= Idles; i++)
            controller.AddState("A_Scout_Idle" + i, PoseClip(++k));
        return controller;
    }

    private static AnimationClip PoseClip(int k)
    {
        var clip = new AnimationClip();
        Move(clip, "ArmL", 'y', 0.95f, 0.95f + 0.025f * k);
        Move(clip, "ArmR", 'y', 0.95f, 0.95f + 0.2f * (k % 4 - 1));
        Move(clip, "ArmR", 'x', 0.4f, 0.4f + 0.06f * (k % 3));
        Move(clip, "Head", 'x', 0f, 0.04f * (k % 5 - 2));
        return clip;
    }

    private static void Move(AnimationClip clip, string path, char axis, float from, float to) =>
        clip.SetCurve(path, typeof(Transform), "localPosition." + axis,
            new AnimationCurve(new Keyframe(0f, from), new Keyframe(0.25f, to), new Keyframe(1f, to)));

    private static T Part<T>(Transform parent, string name, Vector3 position, Vector3 size, Color color) where T : Renderer
    {
        T renderer = new GameObject(name).AddComponent<T>();
        renderer.transform.SetParent(parent, false);
        renderer.transform.localPosition = position;
        renderer.localBounds = new Bounds(Vector3.zero, size);
        renderer.material.color = color;
        return renderer;
    }
}
