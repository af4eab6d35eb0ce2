/*
 * Builds a small passport-side panel with a generate button, a pose picker and a border-width
 * slider, and connects them to the plugin's config entries. Create places the panel under the
 * first Canvas it can find above the passport objects. It gives the panel its own high-order
 * canvas so it draws above the passport. The picker and the slider write straight to the config
 * and save it, and the generator reads those values later. A generate click sets the generating
 * flag and starts StickerGenerator.Generate through the plugin. The generator then reports
 * progress with SetStatus and ends with FinishGeneration, which restores the button label four
 * seconds later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakStickers;

/// <summary>
/// One instance sits on the panel root, so activating or deactivating its gameObject shows or hides
/// the whole panel.
/// </summary>
public class StickerButton : MonoBehaviour
{
    /// <summary>
    /// This text is restored by ResetLabel after each run finishes.
    /// </summary>
    public const string DefaultLabel = "Generar stickers";
    /// <summary>
    /// These keys are stored in the SelectedPoses config. Any other value is treated as a single
    /// pose name.
    /// </summary>
    public const string KeyAll = "all";
    public const string KeyEmotes = "emotes";
    public const string KeyIdles = "idles";
    private const float PanelWidth = 250f;
    private const float PanelHeight = 132f;

    private PassportManager manager = null!;
    private TextMeshProUGUI label = null!;
    private TextMeshProUGUI caption = null!;
    private TextMeshProUGUI borderLabel = null!;
    private GameObject popup = null!;
    private TMP_FontAsset? font;
    /// <summary>
    /// Set the first time the list is opened. Options are built only once, so the pose list is
    /// fixed at that moment.
    /// </summary>
    private bool popupBuilt;
    /// <summary>
    /// Blocks a second run while one is in progress. Only FinishGeneration clears it.
    /// </summary>
    private bool generating;

    public static StickerButton Create(PassportManager manager)
    {
        // The candidates are tried in order. Null entries are skipped, and manager.transform acts
        // as the last resort.
        Transform[] hostCandidates =
        {
            manager.uiObject != null ? manager.uiObject.transform : null,
            manager.nameText != null ? manager.nameText.transform : null,
            manager.buttonNext != null ? manager.buttonNext.transform : null,
            manager.transform,
        };

        Transform host = manager.transform;
        Canvas? hostCanvas = null;
        // For each candidate, the loop walks up the parent chain to the first Canvas and hosts the
        // panel on that canvas's transform. The search stops at the first candidate that has a
        // canvas above it. If none has one, host ends as manager.transform and hostCanvas stays
        // null, which the log reports as NONE.
        foreach (Transform candidate in hostCandidates)
        {
            if (candidate == null)
            {
                continue;
            }

            host = candidate;
            hostCanvas = null;
            for (Transform t = candidate; t != null; t = t.parent)
            {
                Canvas found = t.GetComponent<Canvas>();
                if (found != null)
                {
                    host = t;
                    hostCanvas = found;
                    break;
                }
            }

            if (hostCanvas != null)
            {
                break;
            }
        }

        // Borrows the passport name text's font so the panel matches the game. When the font is
        // null, the labels use the TextMeshPro default.
        TMP_FontAsset? font = manager.nameText != null ? manager.nameText.font : null;

        GameObject panel = new GameObject("PeakStickersPanel", typeof(RectTransform));
        RectTransform rt = (RectTransform)panel.transform;
        rt.SetParent(host, false);
        // Anchors and pivot are set to the top-right corner, and the offset moves the panel 16
        // units inward on both axes.
        rt.anchorMin = new Vector2(1f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 1f);
        rt.anchoredPosition = new Vector2(-16f, -16f);
        rt.sizeDelta = new Vector2(PanelWidth, PanelHeight);

        Image bg = UiFactory.NewImage(panel.transform, "Background", new Color(0.07f, 0.07f, 0.09f, 0.96f));
        UiFactory.Stretch(bg.rectTransform);

        // A nested canvas with override sorting draws above sibling UI no matter where it sits in
        // the hierarchy. It needs its own GraphicRaycaster, or its buttons and slider would
        // receive no clicks.
        Canvas overlayCanvas = panel.AddComponent<Canvas>();
        overlayCanvas.overrideSorting = true;
        overlayCanvas.sortingOrder = 30000; // on top of the passport windows
        panel.AddComponent<GraphicRaycaster>();

        StickerButton button = panel.AddComponent<StickerButton>();
        button.manager = manager;
        button.font = font;

        // --- Generate ---
        GameObject generateObject = new GameObject("Generate", typeof(RectTransform));
        RectTransform generateRt = (RectTransform)generateObject.transform;
        generateRt.SetParent(panel.transform, false);
        // The rows are stacked by offsets from the panel's top edge. Generate spans 8 to 48, the
        // picker spans 54 to 86, and the border label and slider span 90 to 114, all inside the
        // 132-unit height.
        generateRt.anchorMin = new Vector2(0f, 1f);
        generateRt.anchorMax = new Vector2(1f, 1f);
        generateRt.offsetMin = new Vector2(8f, -48f);
        generateRt.offsetMax = new Vector2(-8f, -8f);

        Image generateBg = UiFactory.NewImage(generateObject.transform, "Btn", new Color(0.18f, 0.18f, 0.22f, 1f));
        UiFactory.Stretch(generateBg.rectTransform);
        Button generateButton = generateObject.AddComponent<Button>();
        generateButton.targetGraphic = generateBg;

        TextMeshProUGUI labelText = UiFactory.NewLabel(
            generateObject.transform, DefaultLabel, 17f, Color.white, TextAlignmentOptions.Center, font);
        UiFactory.Stretch(labelText.rectTransform);
        button.label = labelText;

        generateButton.onClick.AddListener(button.OnClick);

        // --- Pose picker (opens a popup) ---
        GameObject pickObject = new GameObject("PoseSelect", typeof(RectTransform));
        RectTransform pickRt = (RectTransform)pickObject.transform;
        pickRt.SetParent(panel.transform, false);
        pickRt.anchorMin = new Vector2(0f, 1f);
        pickRt.anchorMax = new Vector2(1f, 1f);
        pickRt.offsetMin = new Vector2(8f, -86f);
        pickRt.offsetMax = new Vector2(-8f, -54f);

        Image pickBg = UiFactory.NewImage(pickObject.transform, "Bg", new Color(0.13f, 0.13f, 0.16f, 1f));
        UiFactory.Stretch(pickBg.rectTransform);
        Button pickButton = pickObject.AddComponent<Button>();
        pickButton.targetGraphic = pickBg;

        // The caption shows the saved selection from startup, turned into readable text by
        // CaptionFor.
        TextMeshProUGUI caption = UiFactory.NewLabel(
            pickObject.transform, CaptionFor(Plugin.SelectedPosesConfig.Value), 13.5f, Color.white, TextAlignmentOptions.MidlineLeft, font);
        UiFactory.Stretch(caption.rectTransform);
        // The right inset of 26 leaves room for the 14-wide arrow, which sits 9 units from the
        // right edge.
        caption.rectTransform.offsetMin = new Vector2(10f, 0f);
        caption.rectTransform.offsetMax = new Vector2(-26f, 0f);
        button.caption = caption;

        // Dropdown arrow, on the right of the caption.
        Image arrow = UiFactory.NewImage(pickObject.transform, "Arrow", new Color(1f, 1f, 1f, 0.85f));
        arrow.sprite = UiFactory.TriangleSprite();
        arrow.type = Image.Type.Simple;
        arrow.raycastTarget = false;
        RectTransform arrowRt = arrow.rectTransform;
        arrowRt.anchorMin = new Vector2(1f, 0.5f);
        arrowRt.anchorMax = new Vector2(1f, 0.5f);
        arrowRt.pivot = new Vector2(1f, 0.5f);
        arrowRt.anchoredPosition = new Vector2(-9f, -1f);
        arrowRt.sizeDelta = new Vector2(14f, 9f);

        pickButton.onClick.AddListener(button.TogglePopup);

        // Options list that appears under the picker when clicked; its entries
        // are built on demand (TogglePopup) and scrolled when they don't fit.
        Image popupBg = UiFactory.NewImage(pickObject.transform, "Options", new Color(0.11f, 0.11f, 0.14f, 0.99f));
        RectTransform popupBgRt = popupBg.rectTransform;
        popupBgRt.anchorMin = new Vector2(0f, 1f);
        popupBgRt.anchorMax = new Vector2(1f, 1f);
        popupBgRt.pivot = new Vector2(0.5f, 1f);
        popupBgRt.anchoredPosition = new Vector2(0f, -34f);
        popupBgRt.sizeDelta = new Vector2(0f, 0f);
        popupBg.gameObject.SetActive(false);
        button.popup = popupBg.gameObject;

        // The starting value is the raw config number, not the clamped value given to the slider.
        TextMeshProUGUI borderLabel = UiFactory.NewLabel(
            panel.transform, $"Borde: {Plugin.BorderWidthConfig.Value}", 13f, new Color(1f, 1f, 1f, 0.9f),
            TextAlignmentOptions.MidlineRight, font);
        RectTransform borderLabelRt = borderLabel.rectTransform;
        borderLabelRt.anchorMin = new Vector2(0f, 1f);
        borderLabelRt.anchorMax = new Vector2(0f, 1f);
        borderLabelRt.pivot = new Vector2(0f, 1f);
        borderLabelRt.anchoredPosition = new Vector2(8f, -90f);
        borderLabelRt.sizeDelta = new Vector2(64f, 24f);
        button.borderLabel = borderLabel;

        // Slider: border thickness (0 = no outline)
        GameObject sliderObject = new GameObject("BorderSlider", typeof(RectTransform));
        RectTransform sliderRt = (RectTransform)sliderObject.transform;
        sliderRt.SetParent(panel.transform, false);
        sliderRt.anchorMin = new Vector2(0f, 1f);
        sliderRt.anchorMax = new Vector2(1f, 1f);
        sliderRt.offsetMin = new Vector2(78f, -114f);
        sliderRt.offsetMax = new Vector2(-8f, -90f);

        Slider slider = sliderObject.AddComponent<Slider>();

        Image track = UiFactory.NewImage(sliderObject.transform, "Track", new Color(0.3f, 0.3f, 0.35f, 1f));
        RectTransform trackRt = track.rectTransform;
        trackRt.anchorMin = new Vector2(0f, 0.5f);
        trackRt.anchorMax = new Vector2(1f, 0.5f);
        trackRt.pivot = new Vector2(0.5f, 0.5f);
        // The track and fill are inset 14 units, 7 on each side, so the 14-wide handle can reach
        // the ends without going past the slider's edges.
        trackRt.sizeDelta = new Vector2(-14f, 8f);

        GameObject fillAreaObject = new GameObject("Fill Area", typeof(RectTransform));
        RectTransform fillAreaRt = (RectTransform)fillAreaObject.transform;
        fillAreaRt.SetParent(sliderObject.transform, false);
        fillAreaRt.anchorMin = new Vector2(0f, 0.5f);
        fillAreaRt.anchorMax = new Vector2(1f, 0.5f);
        fillAreaRt.pivot = new Vector2(0.5f, 0.5f);
        fillAreaRt.sizeDelta = new Vector2(-14f, 8f);

        Image fill = UiFactory.NewImage(fillAreaObject.transform, "Fill", new Color(0.45f, 0.75f, 0.9f, 1f));
        UiFactory.Stretch(fill.rectTransform);

        GameObject handleAreaObject = new GameObject("Handle Slide Area", typeof(RectTransform));
        RectTransform handleAreaRt = (RectTransform)handleAreaObject.transform;
        handleAreaRt.SetParent(sliderObject.transform, false);
        handleAreaRt.anchorMin = new Vector2(0f, 0.5f);
        handleAreaRt.anchorMax = new Vector2(1f, 0.5f);
        handleAreaRt.pivot = new Vector2(0.5f, 0.5f);
        handleAreaRt.sizeDelta = new Vector2(-14f, 0f);

        Image handle = UiFactory.NewImage(handleAreaObject.transform, "Handle", Color.white);
        RectTransform handleRt = handle.rectTransform;
        handleRt.sizeDelta = new Vector2(14f, 14f);

        slider.fillRect = fill.rectTransform;
        slider.handleRect = handleRt;
        slider.targetGraphic = handle;
        slider.minValue = 0f;
        // Whole numbers from 0 to 40. A config value outside that range only changes on screen:
        // with 60 saved, the slider shows 40 but the config keeps 60 until the slider is moved.
        slider.maxValue = 40f;
        slider.wholeNumbers = true;
        slider.value = Mathf.Clamp(Plugin.BorderWidthConfig.Value, 0, 40);
        // The listener is added after the initial value is set, so setting that value does not
        // write back or save. Every later change writes the config, updates the label and saves
        // the file.
        slider.onValueChanged.AddListener(v =>
        {
            Plugin.BorderWidthConfig.Value = (int)v;
            if (button.borderLabel != null)
            {
                button.borderLabel.text = $"Borde: {(int)v}";
            }

            Plugin.Instance?.SaveConfig();
        });

        // Starts in the passport's current state, so the first SetPassportOpen from Plugin.Update
        // changes nothing and logs nothing.
        panel.SetActive(manager.isOpen);

        Plugin.Log.LogInfo(
            $"Sticker panel created: host='{HierarchyPath(host)}', " +
            $"canvas={(hostCanvas != null ? hostCanvas.name : "NONE")} " +
            $"mode={(hostCanvas != null ? hostCanvas.renderMode.ToString() : "-")}, " +
            $"size={rt.rect.size}, open={manager.isOpen}");

        return button;
    }

    private void OnClick()
    {
        // Ignores clicks while a run is active, and also if the component was never wired by
        // Create or the plugin is gone.
        if (generating || manager == null || Plugin.Instance == null)
        {
            return;
        }

        generating = true;
        // This text stays until the generator calls SetStatus or the delayed reset runs.
        label.text = "Generando…";
        ClosePopup();
        Plugin.Instance.RunGeneration(manager, this);
    }

    private void TogglePopup()
    {
        if (popup == null)
        {
            return;
        }

        if (!popup.activeSelf)
        {
            // Options are built just before the first show, because sizing the list depends on how
            // many poses GetPoseStates returns.
            EnsureOptions();
            popup.SetActive(true);
            // Within the picker row, the list goes after the background, caption and arrow, so it
            // draws over them.
            popup.transform.SetAsLastSibling(); // on top of the picker's own children
            // The list hangs below the picker, so the picker row goes after the border label and
            // slider, to be drawn over them and take the clicks there.
            popup.transform.parent.SetAsLastSibling();
        }
        else
        {
            ClosePopup();
        }
    }

    private void ClosePopup()
    {
        if (popup != null && popup.activeSelf)
        {
            popup.SetActive(false);
        }
    }

    /// <summary>
    /// The key saved to the config is what the generator reads later. The displayed text is only
    /// cosmetic.
    /// </summary>
    private void SelectOption(string key, string text)
    {
        Plugin.SelectedPosesConfig.Value = key;
        if (caption != null)
        {
            caption.text = text;
        }

        Plugin.Instance?.SaveConfig();
        ClosePopup();
    }

    private void EnsureOptions()
    {
        if (popupBuilt)
        {
            return;
        }

        // The flag is set before building, so the list is never built twice, even if something
        // below throws.
        popupBuilt = true;

        IReadOnlyList<(string Key, bool IsIdle)> states = StickerGenerator.GetPoseStates();
        int emotes = 0;
        int idles = 0;
        // A pose counts as an emote whenever it is not idle. CaptionFor uses the same split, so
        // the group counts match.
        foreach ((string _, bool isIdle) in states)
        {
            if (isIdle)
            {
                idles++;
            }
            else
            {
                emotes++;
            }
        }

        var options = new List<(string Key, string Text)>
        {
            (KeyAll, $"Todas ({states.Count})"),
            (KeyEmotes, $"Solo emotes ({emotes})"),
            (KeyIdles, $"Solo idles ({idles})"),
        };

        // The three group entries come first, followed by one entry per pose in GetPoseStates
        // order, labelled with StateSuffix.
        foreach ((string key, _) in states)
        {
            options.Add((key, StickerGenerator.StateSuffix(key)));
        }

        // Each row takes about 28 units: a 26-unit item plus 2 units of spacing, with 6 units of
        // padding. For example, 3 groups and 20 poses give 23 × 28 + 6 = 650, which is capped at
        // 260, so the list scrolls.
        float contentHeight = options.Count * 28f + 6f;
        RectTransform popupRt = (RectTransform)popup.transform;
        popupRt.sizeDelta = new Vector2(0f, Mathf.Min(contentHeight, 260f));

        // The ScrollRect sits on the popup itself. The viewport fills the popup, and RectMask2D
        // clips the rows that fall outside it.
        ScrollRect scroll = popup.AddComponent<ScrollRect>();
        GameObject viewport = new GameObject("Viewport", typeof(RectTransform));
        viewport.transform.SetParent(popup.transform, false);
        UiFactory.Stretch((RectTransform)viewport.transform);
        viewport.AddComponent<RectMask2D>();

        GameObject content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(viewport.transform, false);
        RectTransform contentRt = (RectTransform)content.transform;
        contentRt.anchorMin = new Vector2(0f, 1f);
        contentRt.anchorMax = new Vector2(1f, 1f);
        contentRt.pivot = new Vector2(0.5f, 1f);
        contentRt.anchoredPosition = Vector2.zero;
        contentRt.sizeDelta = new Vector2(0f, contentHeight);

        VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(3, 3, 3, 3);
        layout.spacing = 2f;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // The fitter replaces the estimated content height with the layout's preferred height, so
        // the scroll range follows the real rows.
        ContentSizeFitter fitter = content.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        scroll.viewport = (RectTransform)viewport.transform;
        scroll.content = contentRt;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped movement stops the list from being dragged past its first or last row.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 26f;

        for (int i = 0; i < options.Count; i++)
        {
            (string key, string text) = options[i];

            Image item = UiFactory.NewImage(content.transform, $"Option{i}", new Color(0.16f, 0.16f, 0.2f, 1f));
            GameObject itemObject = item.gameObject;
            LayoutElement layoutElement = itemObject.AddComponent<LayoutElement>();
            layoutElement.preferredHeight = 26f;
            layoutElement.flexibleWidth = 1f;

            Button itemButton = itemObject.AddComponent<Button>();
            itemButton.targetGraphic = item;

            TextMeshProUGUI itemLabel = UiFactory.NewLabel(
                item.rectTransform, text, 13f, Color.white, TextAlignmentOptions.MidlineLeft, font);
            UiFactory.Stretch(itemLabel.rectTransform);
            itemLabel.rectTransform.offsetMin = new Vector2(8f, 0f);
            itemLabel.rectTransform.offsetMax = new Vector2(-8f, 0f);

            // key and text are declared inside the loop body, so each lambda captures its own pair
            // and not the final one.
            itemButton.onClick.AddListener(() => SelectOption(key, text));
        }
    }

    /// <summary>
    /// Turns a saved SelectedPoses value into caption text. Empty, whitespace or "all" shows the
    /// total count. "emotes" and "idles" count the matching poses. Any other value is matched to a
    /// pose key without regard to case.
    /// </summary>
    private static string CaptionFor(string key)
    {
        IReadOnlyList<(string Key, bool IsIdle)> states = StickerGenerator.GetPoseStates();
        if (string.IsNullOrWhiteSpace(key) || key == KeyAll)
        {
            return $"Todas ({states.Count})";
        }

        if (key == KeyEmotes || key == KeyIdles)
        {
            int count = 0;
            bool wantIdles = key == KeyIdles;
            foreach ((string _, bool isIdle) in states)
            {
                if (isIdle == wantIdles)
                {
                    count++;
                }
            }

            return wantIdles ? $"Solo idles ({count})" : $"Solo emotes ({count})";
        }

        foreach ((string itemKey, _) in states)
        {
            if (string.Equals(itemKey, key, StringComparison.OrdinalIgnoreCase))
            {
                // Returns the suffix of the key as it is stored, not of the config text. So
                // "a_scout_emote_wave" displays the same as the pose's own key.
                return StickerGenerator.StateSuffix(itemKey);
            }
        }

        // A saved value that matches nothing shows the "all" caption, but the config value itself
        // is left unchanged.
        return $"Todas ({states.Count})";
    }

    /// <summary>
    /// Acts only on a real change, so the per-frame calls from Plugin.Update neither toggle nor log
    /// repeatedly. Closing the passport also closes the list, so it never reappears already open.
    /// </summary>
    public void SetPassportOpen(bool open)
    {
        if (gameObject.activeSelf != open)
        {
            gameObject.SetActive(open);
            if (!open)
            {
                ClosePopup();
            }
            else
            {
                Plugin.Log.LogInfo($"Sticker panel shown at {transform.position}");
            }
        }
    }

    /// <summary>
    /// The generator calls this to show progress in place of the button label.
    /// </summary>
    public void SetStatus(string text)
    {
        if (label != null)
        {
            label.text = text;
        }
    }

    /// <summary>
    /// The flag is cleared at once, so a new run can start during the wait. The label reset goes
    /// through the plugin's coroutine runner, and runs immediately when no plugin instance exists.
    /// </summary>
    public void FinishGeneration()
    {
        generating = false;
        if (Plugin.Instance != null)
        {
            Plugin.Instance.ScheduleLabelReset(this);
        }
        else
        {
            ResetLabel();
        }
    }

    public IEnumerator ResetLabelSoon()
    {
        // Keeps the generator's last status visible for four seconds before restoring the default
        // text.
        yield return new WaitForSeconds(4f);
        ResetLabel();
    }

    public void ResetLabel()
    {
        if (label != null)
        {
            label.text = DefaultLabel;
        }
    }

    /// <summary>
    /// Builds a slash-separated path from the root down to t, for example "Canvas/Passport/UI", for
    /// the creation log.
    /// </summary>
    private static string HierarchyPath(Transform t)
    {
        string path = t.name;
        for (Transform p = t.parent; p != null; p = p.parent)
        {
            path = p.name + "/" + path;
        }

        return path;
    }
}
