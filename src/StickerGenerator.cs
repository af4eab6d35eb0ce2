using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace PeakStickers
{
    /// <summary>
    /// Captures the passport preview character to multiple PNGs, one per pose.
    ///
    /// Each pose plays its animator state by name and is frozen at the configured sample time.
    /// Idle variants that the controller does not hold as named states fall back to
    /// SetFloat("Idle", n).
    ///
    /// Rendering: the character's objects are moved onto an unused layer the camera alone culls
    /// to, over a transparent background. Everything is restored afterwards.
    /// </summary>
    internal static class StickerGenerator
    {
        /// <summary>
        /// Keys are the state suffixes after the last underscore, and values are normalized times
        /// within each state. Parsed by ParseSampleTimes; poses with no entry use
        /// DefaultSampleTime.
        /// </summary>
        internal const string DefaultSampleTimes =
            "Wave=0.4;Clap=0.4;ThumbsUp=0.5;Flex=0.45;Salute=0.5;Shrug=0.5;Think=0.5;CrossedArms=0.5;" +
            "ImHere=0.5;Nono=0.5;Panic=0.5;Fist=0.5;PunchFist=0.5;Dance1=0.5;Dance2=0.8;Cinema=0.5;" +
            "Crashout=0.75;Defeat=0.95;Despair=0.9;Sit=0.92;PlayDead=0.95;BackFlip=0.45;" +
            "Idle1=0.3;Idle2=0.3;Idle3=0.3;Idle4=0.3;Idle5=0.3;Idle6=0.3;Idle7=0.3;Idle8=0.3";

        private const float FullBodyOrthoSize = 1.3f;
        /// <summary>
        /// Idle variants are numbered 1 to IdleCount, and that number is the value given to the
        /// Idle parameter.
        /// </summary>
        private const int IdleCount = 8;
        private const float DefaultSampleTime = 0.5f;

        // Base-layer emote states of the character's animator controller, captured in this order.
        private static readonly string[] EmoteStates =
        {
            "A_Scout_Emote_Wave", "A_Scout_Emote_Clap", "A_Scout_Emote_ThumbsUp", "A_Scout_Emote_Flex",
            "A_Scout_Emote_Salute", "A_Scout_Emote_Shrug", "A_Scout_Emote_Think",
            "A_Scout_Emote_CrossedArms", "A_Scout_Emote_ImHere", "A_Scout_Emote_Nono",
            "A_Scout_Emote_Panic", "A_Scout_Emote_Fist", "A_Scout_Emote_PunchFist", "A_Scout_Emote_Dance1",
            "A_Scout_Emote_Dance2", "A_Scout_Emote_Cinema", "A_Scout_Emote_Crashout",
            "A_Scout_Emote_Defeat", "A_Scout_Emote_Despair", "A_Scout_Emote_Sit",
            "A_Scout_Emote_PlayDead", "A_Scout_Emote_BackFlip"
        };

        private readonly struct PoseInfo
        {
            public readonly string State;
            public readonly float Time;
            public readonly bool IsIdle;
            public readonly int IdleIndex;

            public PoseInfo(string state, float time, bool isIdle, int idleIndex)
            {
                State = state;
                Time = time;
                IsIdle = isIdle;
                IdleIndex = idleIndex;
            }
        }

        /// <summary>
        /// The generator's pose list as (state, isIdle) pairs, computed from the configured sample
        /// times.
        /// </summary>
        internal static List<(string State, bool IsIdle)> GetPoseStates()
        {
            // Uses the same pose list as Generate but without FilterBySelection. Wheel emotes
            // depend on which wheels are loaded at call time.
            List<PoseInfo> poses = BuildPoses(ParseSampleTimes(Plugin.SampleTimesConfig.Value));
            var result = new List<(string, bool)>(poses.Count);
            foreach (PoseInfo p in poses)
                result.Add((p.State, p.IsIdle));
            return result;
        }

        internal static IEnumerator Generate(PassportManager manager, StickerButton button)
        {
            PlayerCustomizationDummy dummy = manager.dummy;
            Camera cam = manager.dummyCamera;
            // These exits run before any state is changed and outside the try, so each one calls
            // FinishGeneration itself.
            if (dummy == null || dummy.anim == null || dummy.refs == null || cam == null)
            {
                Plugin.Log.LogError("Passport preview not found; cannot generate stickers.");
                button.SetStatus("Error: vista previa no encontrada");
                button.FinishGeneration();
                yield break;
            }

            Dictionary<string, float> times = ParseSampleTimes(Plugin.SampleTimesConfig.Value);
            List<PoseInfo> poses = BuildPoses(times);
            poses = FilterBySelection(poses);
            if (poses.Count == 0)
            {
                button.SetStatus("Error: sin poses configuradas");
                button.FinishGeneration();
                yield break;
            }

            string folder = (Plugin.OutputDirectoryConfig.Value ?? string.Empty).Trim();
            if (folder.Length == 0)
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PEAK Stickers");
            string dir = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            try { Directory.CreateDirectory(dir); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not create output directory '{dir}': {e}");
                button.SetStatus("Error: no se pudo crear la carpeta");
                button.FinishGeneration();
                yield break;
            }

            int res = Mathf.Clamp(Plugin.ResolutionConfig.Value, 256, 4096);
            int border = Mathf.Clamp(Plugin.BorderWidthConfig.Value, 0, 64);
            bool autoCrop = Plugin.AutoCropConfig.Value;
            // Crop padding scales with resolution: 512 gives 8 px and 1024 gives 16 px.
            int cropPad = Mathf.Max(8, res / 64);

            // Capture at 2x and downsample, which averages away the hard alpha steps along
            // curved outlines.
            int internalRes = res * 2;

            Animator anim = dummy.anim;

            // ---- Saved state of the preview's animator and camera ----
            // The preview's own animator is used; its controller is only swapped in place when the
            // local character carries a different one, and everything is restored afterwards.
            var urp = cam.GetComponent<UniversalAdditionalCameraData>();
            RuntimeAnimatorController origController = anim.runtimeAnimatorController;
            float origSpeed = anim.speed;
            CameraClearFlags savedClear = cam.clearFlags;
            Color savedBg = cam.backgroundColor;
            RenderTexture savedTarget = cam.targetTexture;
            int savedMask = cam.cullingMask;
            float savedOrtho = cam.orthographicSize;
            Vector3 savedLocalPos = cam.transform.localPosition;
            Rect savedRect = cam.rect;
            bool savedCamEnabled = cam.enabled;
            // Taken as false when the camera has no URP data; it is only written back when that
            // data exists.
            bool savedPost = urp != null && urp.renderPostProcessing;
            Transform charRoot = dummy.transform;

            // ---- Per-frame isolation -------------------------------------------------------
            // The character's objects (and every kept renderer) can be moved onto an unused layer
            // that the camera alone culls to, and the character's renderers outside the keep-set
            // can be disabled around each capture. Both are restored afterwards.
            //
            // The keep-set is the dummy's configured renderers plus every renderer referenced by
            // its refs, except the Shadow ones, so there is no double shadow.
            HashSet<Renderer> keep = BuildKeepSet(dummy.refs);

            int stickerLayer = FindUnusedLayer();
            var layered = new HashSet<GameObject>();
            var savedLayers = new List<(GameObject go, int layer)>();
            // The set keeps each object recorded once, with the layer it had before any change,
            // since kept renderers can also sit under the character root.
            void AddLayered(GameObject go)
            {
                if (go != null && layered.Add(go))
                    savedLayers.Add((go, go.layer));
            }
            foreach (Transform t in charRoot.GetComponentsInChildren<Transform>(true))
                AddLayered(t.gameObject);
            foreach (Renderer r in keep)
                AddLayered(r.gameObject);

            Renderer[] charRenderers = charRoot.GetComponentsInChildren<Renderer>(true);
            var savedDisabled = new List<(Renderer r, bool enabled)>();
            // Only character renderers outside the keep-set are recorded; these are the ones the
            // renderersOff isolation turns off.
            foreach (Renderer r in charRenderers)
            {
                if (!keep.Contains(r))
                    savedDisabled.Add((r, r.enabled));
            }

            // The animator is kept enabled and driven manually: play the wanted state, advance it
            // a frame, then freeze with speed = 0.
            bool savedAnimEnabled = anim.enabled;

            // Keep skinned meshes updating even when off screen, so the pose is current for the
            // capture camera.
            var savedUpdateWhenOffscreen = new List<(SkinnedMeshRenderer r, bool v)>();
            foreach (Renderer r in keep)
            {
                if (r is SkinnedMeshRenderer smr)
                {
                    savedUpdateWhenOffscreen.Add((smr, smr.updateWhenOffscreen));
                    smr.updateWhenOffscreen = true;
                }
            }

            // ARGB32 keeps an alpha channel for the transparent clear. The 24-bit depth buffer
            // lets the character's own geometry sort correctly.
            RenderTexture rt = new RenderTexture(internalRes, internalRes, 24, RenderTextureFormat.ARGB32);
            rt.Create();
            Texture2D tex = new Texture2D(internalRes, internalRes, TextureFormat.RGBA32, false);
            Texture2D output = new Texture2D(res, res, TextureFormat.RGBA32, false);

            int numSaved = 0;
            Color32[] lastRendered = null;
            bool dualMode = false;
            bool swapped = false;
            // Transparent clear so capture isolation fully clears the background.
            Color clear = new Color(0f, 0f, 0f, 0f);
            // Stays empty unless a capture configuration is found.
            Color32[] referencePixels = Array.Empty<Color32>();

            try
            {
                // ---- Controller swap: only if a different controller is really available -----
                RuntimeAnimatorController localController = null;
                Character localCharacter = Character.localCharacter;
                if (localCharacter != null && localCharacter.refs != null)
                {
                    if (localCharacter.refs.animator != null)
                        localController = localCharacter.refs.animator.runtimeAnimatorController;
                    if (localController == null && localCharacter.refs.animations != null)
                        localController = localCharacter.refs.animations.defaultController;
                }
                if (localController != null && localController != origController)
                {
                    anim.runtimeAnimatorController = localController;
                    swapped = true;
                }

                // Start from a known idle pose.
                anim.enabled = true;
                // Rebind resets the animator and Update applies Idle 3, so the probes and the
                // baseline all see the same pose.
                anim.Rebind();
                anim.SetFloat("Idle", 3f);
                anim.speed = 1f;
                anim.Update(0.02f);

                // ---- Instrumentation ----
                Plugin.Log.LogInfo($"Animator setup: enabled={anim.enabled} (was {savedAnimEnabled}), " +
                                   $"active={anim.gameObject.activeInHierarchy}, swapped={swapped}, " +
                                   $"dummyCtrl='{(origController != null ? origController.name : "null")}', " +
                                   $"useCtrl='{(anim.runtimeAnimatorController != null ? anim.runtimeAnimatorController.name : "null")}', " +
                                   $"stickerLayer={stickerLayer}, keep={keep.Count}, disabledNonChar={savedDisabled.Count}");

                // ---- Camera: full-body frame on a transparent background, no post-processing ----
                cam.enabled = true;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = clear;
                cam.rect = new Rect(0f, 0f, 1f, 1f);
                cam.orthographicSize = FullBodyOrthoSize;
                cam.transform.localPosition = FullBodyLocalPos;
                if (urp != null)
                    urp.renderPostProcessing = false;

                // ---- What the capture camera is about to see ----------------------------
                int visibleChar = 0;
                foreach (Renderer r in keep)
                {
                    if (r != null && r.gameObject.activeInHierarchy && r.enabled && !r.forceRenderingOff)
                        visibleChar++;
                }
                Plugin.Log.LogInfo($"Capture env: camGOActive={cam.gameObject.activeInHierarchy}, " +
                                   $"camWorld={cam.transform.position}, charWorld={charRoot.position}, " +
                                   $"visibleCharRenderers={visibleChar}/{keep.Count}, " +
                                   $"savedOrtho={savedOrtho}, savedPos={savedLocalPos}");

                void ApplyFrameState(bool forced)
                {
                    cam.orthographicSize = forced ? FullBodyOrthoSize : savedOrtho;
                    cam.transform.localPosition = forced ? FullBodyLocalPos : savedLocalPos;
                }

                void ApplyIsolation(bool layers, bool renderersOff)
                {
                    // With layers on, the camera draws only the sticker layer.
                    cam.cullingMask = layers ? 1 << stickerLayer : savedMask;
                    foreach (var (layerObject, oldLayer) in savedLayers)
                    {
                        if (layerObject != null)
                            layerObject.layer = layers ? stickerLayer : oldLayer;
                    }
                    foreach (var (otherRenderer, wasEnabled) in savedDisabled)
                    {
                        if (otherRenderer != null)
                            otherRenderer.enabled = renderersOff ? false : wasEnabled;
                    }
                }

                // ---- Staged capture probe ------------------------------------------------
                // Renders the framing/isolation alternatives and logs which of them show the
                // character; the result drives the final capture configuration.
                var probes = new List<(string Label, bool Forced, bool Layers, bool RenderersOff, bool Covered, int Px)>();
                void Probe(string label, bool forced, bool layers, bool renderersOff)
                {
                    ApplyFrameState(forced);
                    ApplyIsolation(layers, renderersOff);
                    Color32[] pix = RenderCapture(cam, rt, tex, savedTarget, clear, ref dualMode);
                    int px = CountCovered(pix);
                    probes.Add((label, forced, layers, renderersOff, px > 0, px));
                    var dummyRefs = dummy.refs;
                    SkinnedMeshRenderer diag = dummyRefs != null ? dummyRefs.mainRenderer : null;
                    string rig = diag != null && cam != null
                        ? $"mainRig vp=({cam.WorldToViewportPoint(diag.bounds.center).x:F2}," +
                          $"{cam.WorldToViewportPoint(diag.bounds.center).y:F2}," +
                          $"z={cam.WorldToViewportPoint(diag.bounds.center).z:F1}), " +
                          $"boundsSize={diag.bounds.size:F1}"
                        : "no mainRenderer";
                    Plugin.Log.LogInfo($"Probe '{label}': covered={px}/{pix.Length}px, {rig}");
                }
                // Each probe passes dualMode by reference, so the first probe that comes back with
                // opaque corners, which the raw-scene probe is likely to do, switches every later
                // probe and every pose to the dual-background capture for the rest of this run.
                Probe("static(raw+savedFrame)",   false, false, false);
                Probe("isolated+forcedFrame",     true,  true,  true);
                Probe("layersOnly+forcedFrame",   true,  true,  false);
                Probe("raw+forcedFrame",          true,  false, false);
                Probe("isolated+savedFrame",      false, true,  true);

                // ---- pick the capture configuration -------------------------------------
                bool useForced = true;
                bool useLayers = true;
                bool useRenderersOff = true;
                bool ok = false;
                // Preferred order: full isolation with the forced frame first, the raw scene last.
                var order = new (bool, bool, bool)[]
                {
                    (true,  true,  true),
                    (true,  true,  false),
                    (false, true,  true),
                    (true,  false, false),
                    (false, false, false),
                };
                // Takes the first combination in this preference order that some probe showed
                // covered pixels for. The last entry matches the raw-scene probe, so an unisolated
                // capture is used only when nothing better rendered.
                foreach ((bool forced, bool layers, bool renderersOff) in order)
                {
                    foreach (var pr in probes)
                    {
                        if (!pr.Covered) continue;
                        if (pr.Forced != forced || pr.Layers != layers || pr.RenderersOff != renderersOff) continue;
                        ok = true;
                        useForced = forced; useLayers = layers; useRenderersOff = renderersOff;
                        break;
                    }
                    if (ok) break;
                }

                // The room left for the outline when the camera is fitted to the character.
                float outlineShare = (border + 8f) * 2f / res;
                float margin = Mathf.Max(1.03f, 1f / Mathf.Max(0.25f, 1f - outlineShare));
                // Non-zero only when a configuration was found and the baseline capture showed the
                // character.
                int capturedCovered = 0;
                if (ok)
                {
                    ApplyFrameState(useForced);
                    ApplyIsolation(useLayers, useRenderersOff);
                    // Fitted as each pose is, so a pose that did not apply matches it.
                    FitCameraToBounds(cam, keep, margin);
                    referencePixels = RenderCapture(cam, rt, tex, savedTarget, clear, ref dualMode);
                    capturedCovered = CountCovered(referencePixels);
                    Plugin.Log.LogInfo($"Capture config: forcedFrame={useForced}, layers={useLayers}, " +
                                       $"renderersOff={useRenderersOff}, dualMode={dualMode}, covered={capturedCovered}");
                    if (!useLayers || !useRenderersOff)
                        Plugin.Log.LogWarning("Isolation unavailable — stickers may include the scene background.");
                }
                else
                {
                    // The pose loop still runs with the default configuration, and only the skip
                    // checks change, because the baseline is empty.
                    Plugin.Log.LogError("The character never rendered in the capture camera. " +
                                        "See probe lines above.");
                }

                for (int i = 0; i < poses.Count; ++i)
                {
                    if (cam == null || anim == null)
                        break;

                    PoseInfo pose = poses[i];
                    button.SetStatus($"Generando {i + 1}/{poses.Count}");
                    ApplyPose(anim, pose);
                    // One frame passes so the frozen pose reaches the skinned meshes and their
                    // bounds before fitting. Unity objects can be destroyed during that frame,
                    // hence the second null check below.
                    yield return null;

                    if (cam == null || anim == null)
                        break;

                    ApplyFrameState(useForced);
                    ApplyIsolation(useLayers, useRenderersOff);
                    // Fit the camera to the character's actual bounds in this frame, leaving room
                    // for the outline, so no pose is cut off.
                    // Runs after ApplyFrameState on every pose, so each fit starts from the same
                    // frame. When no kept renderer is visible it returns false and that frame is
                    // used unchanged.
                    FitCameraToBounds(cam, keep, margin);

                    Color32[] px = RenderCapture(cam, rt, tex, savedTarget, clear, ref dualMode);
                    if (i == 0)
                    {
                        Plugin.Log.LogInfo($"Pose0 '{pose.State}': " +
                            $"stateMatches={StateMatches(anim, pose.State)}, " +
                            $"covered={CountCovered(px)}/{px.Length}px, sameAsBaseline={SamePixels(referencePixels, px)}");
                    }
                    // A pose is skipped when its capture equals the baseline (the setup idle pose
                    // under the chosen configuration) or the last saved capture, which catches
                    // states that did not apply. Skipped poses leave numSaved unchanged, so file
                    // numbers stay consecutive.
                    bool identical = SamePixels(referencePixels, px) ||
                                     (lastRendered != null && SamePixels(lastRendered, px));
                    if (identical)
                    {
                        if (i == 0)
                            Plugin.Log.LogWarning($"Pose '{pose.State}' did not apply, skipped.");
                        else
                            Plugin.Log.LogDebug($"Pose '{pose.State}' rendered like a previous pose, skipped.");
                        continue;
                    }

                    Color32[] downsampled = Downsample(px, internalRes, 2);
                    Color32[] final = AddOutline(downsampled, res, border, dualMode);
                    if (autoCrop)
                        final = CropToFit(final, res, cropPad);

                    output.SetPixels32(final);
                    byte[] png = output.EncodeToPNG();
                    // Only saved captures become the comparison target, and they are kept at
                    // internal resolution, before downsampling and outlining.
                    lastRendered = px;

                    int n = ++numSaved;
                    // Two digits up to 99, then more. Poses whose states share a suffix get
                    // different numbers, so files are not overwritten.
                    string file = Path.Combine(dir, $"{n:00}_{StateSuffix(pose.State)}.png");
                    File.WriteAllBytes(file, png);
                }

                // Safety net: the character was drawn and covered pixels, but every pose was
                // considered identical. Save that visible baseline pose rather than nothing.
                if (numSaved == 0 && capturedCovered > 0 && referencePixels.Length > 0 &&
                    CountCovered(referencePixels) > 0)
                {
                    Color32[] downsampled = Downsample(referencePixels, internalRes, 2);
                    Color32[] final = AddOutline(downsampled, res, border, dualMode);
                    if (autoCrop)
                        final = CropToFit(final, res, cropPad);
                    output.SetPixels32(final);
                    // The "00_" prefix cannot collide with numbered poses, which start at 01.
                    File.WriteAllBytes(Path.Combine(dir, "00_estatico.png"), output.EncodeToPNG());
                    numSaved = 1;
                    Plugin.Log.LogWarning("No pose produced a new image; saved the static character pose as 00_estatico.png.");
                }

                if (numSaved > 0)
                {
                    button.SetStatus($"¡Listo! {numSaved} stickers");
                    Plugin.Log.LogInfo($"Saved {numSaved} stickers to: {dir}");
                    if (Plugin.OpenFolderConfig.Value)
                    {
                        try
                        {
                            // Shell execution lets the system open a directory with its default
                            // handler; without it a directory cannot be started as a process.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir)
                            {
                                UseShellExecute = true
                            });
                        }
                        catch (Exception openError)
                        {
                            Plugin.Log.LogWarning("Could not open output folder: " + openError.Message);
                        }
                    }
                }
                else
                {
                    button.SetStatus("No se generó ningún sticker (revisa el log)");
                    Plugin.Log.LogError("No stickers were generated. Check the log above.");
                }
            }
            finally
            {
                // Deselect the render texture first so it is never destroyed while still active.
                if (RenderTexture.active == rt)
                    RenderTexture.active = null;

                if (cam != null)
                {
                    cam.targetTexture = savedTarget;
                    cam.clearFlags = savedClear;
                    cam.backgroundColor = savedBg;
                    cam.cullingMask = savedMask;
                    cam.orthographicSize = savedOrtho;
                    cam.rect = savedRect;
                    cam.transform.localPosition = savedLocalPos;
                    cam.enabled = savedCamEnabled;
                    if (urp != null)
                        urp.renderPostProcessing = savedPost;
                }

                foreach (var (go, layer) in savedLayers)
                {
                    if (go != null)
                        go.layer = layer;
                }
                foreach (var (r, e) in savedDisabled)
                {
                    if (r != null)
                        r.enabled = e;
                }
                foreach (var (r, v) in savedUpdateWhenOffscreen)
                {
                    if (r != null)
                        r.updateWhenOffscreen = v;
                }

                // Restore the preview animator to its prior state.
                if (anim != null)
                {
                    // The controller is put back only if it was replaced. Idle is set to the same
                    // 3 used at setup, because its earlier value is not recorded.
                    if (swapped)
                        anim.runtimeAnimatorController = origController;
                    anim.Rebind();
                    anim.SetFloat("Idle", 3f);
                    anim.speed = origSpeed;
                    anim.enabled = savedAnimEnabled;
                    anim.Update(0.02f);
                }

                rt.Release();
                UnityEngine.Object.DestroyImmediate(rt);
                UnityEngine.Object.DestroyImmediate(tex);
                UnityEngine.Object.DestroyImmediate(output);
                // Runs on every exit from the try, so the button always leaves the generating
                // state.
                button.FinishGeneration();
            }
        }

        // Drive the animator in place: raise the emote flag for emotes, play the state directly,
        // advance one frame and freeze at the sample time. `Idle` is only set for idle entries
        // whose state is not found. A state name that does not exist is a silent no-op;
        // StateMatches lets the caller detect that.
        private static void ApplyPose(Animator anim, PoseInfo p)
        {
            anim.speed = 1f;

            // Only emotes raise the flag; idle entries are played without it.
            if (!p.IsIdle)
                anim.SetBool("Emote", true);

            // Load the state, then freeze the sampled frame.
            anim.Play(p.State, 0, 0f);
            anim.Update(0.02f);
            if (p.IsIdle && !StateMatches(anim, p.State))
            {
                // The idle state is not present under that name: reset and select it through
                // the Idle parameter instead.
                anim.Rebind();
                anim.Update(0.02f);
                anim.SetFloat("Idle", p.IdleIndex);
                anim.speed = 0f;
                anim.Update(0.02f);
                return;
            }
            // p.Time is a normalized time. With speed 0 the last update evaluates the pose at that
            // time without moving past it.
            anim.Play(p.State, 0, p.Time);
            anim.speed = 0f;
            anim.Update(0.02f);
        }

        private static bool StateMatches(Animator anim, string stateName)
        {
            AnimatorStateInfo current = anim.GetCurrentAnimatorStateInfo(0);
            // IsName accepts either the short name or the full path, so both forms are tried.
            return current.IsName(stateName) || current.IsName("Base Layer." + stateName);
        }

        // ---------------- pose list ----------------

        /// <summary>
        /// Order is fixed emotes, then wheel emotes, then idles. Duplicates are detected by state
        /// name, ignoring case, and the first occurrence keeps its position and idle flag.
        /// </summary>
        private static List<PoseInfo> BuildPoses(Dictionary<string, float> times)
        {
            var list = new List<PoseInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string state in EmoteStates)
                AddState(state, false);

            // Emotes from the game's emote wheel data.
            foreach (string state in WheelEmoteStates())
                AddState(state, false);

            if (Plugin.IncludeIdlesConfig.Value)
            {
                for (int i = 1; i <= IdleCount; ++i)
                    AddState($"A_Scout_Idle{i}", true, i);
            }

            return list;

            void AddState(string state, bool idle, int idleIndex = 0)
            {
                if (!seen.Add(state))
                    return;
                list.Add(new PoseInfo(state, SampleTime(times, state), idle, idleIndex));
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns assets and prefabs; the valid-scene check keeps only
        /// instances in a loaded scene. Only the first usable wheel is read, because of the yield
        /// break.
        /// </summary>
        private static IEnumerable<string> WheelEmoteStates()
        {
            var wheels = Resources.FindObjectsOfTypeAll<EmoteWheel>();
            foreach (EmoteWheel wheel in wheels)
            {
                if (wheel == null || !wheel.gameObject.scene.IsValid() || wheel.data == null)
                    continue;
                foreach (var e in wheel.data)
                {
                    if (e != null && !string.IsNullOrEmpty(e.anim))
                        yield return e.anim;
                }
                yield break;
            }
        }

        // ---------------- sample times ----------------

        // "Name=time;Name=time" mapping, keyed by the pose display name (Wave, Dance2, ...).
        private static Dictionary<string, float> ParseSampleTimes(string raw)
        {
            // Keys ignore case, and a later duplicate overwrites an earlier one. Entries without
            // '=', with an empty key or with an unparsable number are dropped. Example:
            // "Wave=0.4;;x;=1;Clap=y" gives only Wave = 0.4. The invariant culture keeps "0.5"
            // valid where the system decimal separator is a comma.
            var result = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(raw))
                return result;

            string[] parts = raw.Split(';');
            foreach (string part in parts)
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                    continue;
                string key = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim();
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
                        out float t))
                {
                    result[key] = t;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up the suffix first, then the full state name, then uses 0.5. Example:
        /// "A_Scout_Emote_Dance2" gives "Dance2", which the defaults set to 0.8.
        /// </summary>
        private static float SampleTime(Dictionary<string, float> times, string state)
        {
            string name = StateSuffix(state);
            if (times.TryGetValue(name, out float t))
                return t;
            if (times.TryGetValue(state, out t))
                return t;
            return DefaultSampleTime;
        }

        /// <summary>
        /// Text after the last underscore: "A_Scout_Idle3" becomes "Idle3". A name with no
        /// underscore is returned whole, and one ending in an underscore gives an empty string.
        /// </summary>
        internal static string StateSuffix(string state)
        {
            int underscore = state.LastIndexOf('_');
            return underscore < 0 ? state : state.Substring(underscore + 1);
        }

        /// <summary>
        /// "all", "emotes" and "idles" are compared case-sensitively. Any other value must equal a
        /// full state name, ignoring case, and a value that matches nothing falls back to the whole
        /// list.
        /// </summary>
        private static List<PoseInfo> FilterBySelection(List<PoseInfo> poses)
        {
            string sel = Plugin.SelectedPosesConfig.Value;
            if (string.IsNullOrWhiteSpace(sel) || sel == StickerButton.KeyAll)
                return poses;

            List<PoseInfo> filtered;
            if (sel == StickerButton.KeyEmotes)
                filtered = poses.FindAll(p => !p.IsIdle);
            else if (sel == StickerButton.KeyIdles)
                filtered = poses.FindAll(p => p.IsIdle);
            else
                filtered = poses.FindAll(p => string.Equals(p.State, sel, StringComparison.OrdinalIgnoreCase));

            if (filtered.Count == 0)
            {
                Plugin.Log.LogWarning("Selection '" + sel + "' matched no poses — generating all.");
                return poses;
            }

            Plugin.Log.LogInfo($"Pose selection '{sel}': generating {filtered.Count} pose(s).");
            return filtered;
        }

        // ---------------- isolation helpers ----------------

        // The dummy's configured renderers plus every renderer referenced by a public field of its
        // refs (renderers, game objects and arrays of them). Fields named "Shadow" are skipped, to
        // avoid a double shadow.
        private static HashSet<Renderer> BuildKeepSet(CustomizationRefs refs)
        {
            var keep = new HashSet<Renderer>();

            if (refs.AllRenderers != null)
            {
                foreach (Renderer r in refs.AllRenderers)
                {
                    if (r != null)
                        keep.Add(r);
                }
            }

            // Only public instance fields are scanned, and any field whose name contains "Shadow",
            // ignoring case, is skipped.
            foreach (System.Reflection.FieldInfo field in typeof(CustomizationRefs).GetFields(
                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (field.Name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                AddRefsValue(field.GetValue(refs), keep);
            }

            return keep;
        }

        private static void AddRefsValue(object value, HashSet<Renderer> keep)
        {
            if (value is Renderer r)
            {
                // The second null test uses Unity's equality, which also treats destroyed objects
                // as null, something the type pattern alone does not check.
                if (r != null)
                    keep.Add(r);
            }
            else if (value is GameObject go)
            {
                if (go != null)
                {
                    foreach (Renderer child in go.GetComponentsInChildren<Renderer>(true))
                        keep.Add(child);
                }
            }
            else if (value is Array arr)
            {
                foreach (object item in arr)
                    AddRefsValue(item, keep);
            }
        }

        /// <summary>
        /// Unnamed layers return an empty name. The search starts from 31, and if every layer is
        /// named it falls back to 31 anyway.
        /// </summary>
        private static int FindUnusedLayer()
        {
            for (int i = 31; i >= 0; --i)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                    return i;
            }
            return 31;
        }

        // Camera local position for the forced full-body frame.
        private static readonly Vector3 FullBodyLocalPos = new Vector3(0f, 1.05f, 1f);

        private static Color32[] ReadInto(RenderTexture rt, Texture2D tex)
        {
            // ReadPixels reads from the active render texture; the previously active one is
            // restored afterwards. tex must match rt in size.
            RenderTexture saved = RenderTexture.active;
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            RenderTexture.active = saved;
            return tex.GetPixels32();
        }

        // Renders once over the transparent clear colour. If the render texture comes back with
        // opaque corners (its alpha was not kept), switches to the dual-background capture for
        // this and every later render.
        private static Color32[] RenderCapture(Camera cam, RenderTexture rt, Texture2D tex,
            RenderTexture savedTarget, Color clear, ref bool dualMode)
        {
            if (dualMode)
                return RenderDual(cam, rt, tex, savedTarget, clear);

            cam.backgroundColor = clear;
            cam.targetTexture = rt;
            cam.Render();
            // The camera target is restored before readback, which reads rt directly through
            // RenderTexture.active.
            cam.targetTexture = savedTarget;
            Color32[] px = ReadInto(rt, tex);
            // Any alpha in a corner triggers dual mode, including a character that reaches a
            // corner of the frame.
            if (CornersOpaque(px, rt.width))
            {
                Plugin.Log.LogWarning("Render texture alpha unavailable, using dual-background capture.");
                dualMode = true;
                return RenderDual(cam, rt, tex, savedTarget, clear);
            }
            return px;
        }

        /// <summary>
        /// Dual-background capture: renders once over black and once over white, then rebuilds
        /// colour and alpha from the two images (see CombineDual).
        /// </summary>
        private static Color32[] RenderDual(
            Camera cam, RenderTexture rt, Texture2D tex,
            RenderTexture savedTarget, Color clear)
        {

            cam.backgroundColor = Color.black;
            cam.targetTexture = rt;
            cam.Render();
            // GetPixels32 returns a new array, so this result survives the second readback into
            // the same texture.
            Color32[] onBlack = ReadInto(rt, tex);

            cam.backgroundColor = Color.white;
            cam.Render();
            Color32[] onWhite = ReadInto(rt, tex);

            cam.targetTexture = savedTarget;
            cam.backgroundColor = clear;

            // The flag is static, so this diagnostic is logged once per loaded session, not once
            // per run.
            if (!dualDiagLogged)
            {
                dualDiagLogged = true;
                bool identical = SamePixels(onBlack, onWhite);
                Plugin.Log.LogInfo($"Dual capture diag: blackCovered={CountCovered(onBlack)}/{onBlack.Length}px, " +
                                   $"whiteCovered={CountCovered(onWhite)}/{onWhite.Length}px, identical={identical}");
                if (identical)
                    Plugin.Log.LogError("Black and white renders are identical — " +
                        "RT readback or clear color is not working.");
            }
            return CombineDual(onBlack, onWhite);
        }
        private static bool dualDiagLogged = false;

        // Alpha and colour are reconstructed from two renders over opposite backgrounds:
        //   black bg: cB = alpha*F            white bg: cW = alpha*F + (1 - alpha)
        //   =>   alpha = 1 - (cW - cB),  F = cB / alpha
        // The channels are converted to linear light first when the project uses the linear
        // colour space.
        private static Color32[] CombineDual(Color32[] black, Color32[] white)
        {
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            var output = new Color32[black.Length];
            for (int i = 0; i < black.Length; ++i)
            {
                float bR = ToUnit(black[i].r, linear);
                float bG = ToUnit(black[i].g, linear);
                float bB = ToUnit(black[i].b, linear);
                float wR = ToUnit(white[i].r, linear);
                float wG = ToUnit(white[i].g, linear);
                float wB = ToUnit(white[i].b, linear);

                // clamped so rounding on background pixels cannot go out of range
                float alR = Mathf.Clamp01(1f - (wR - bR));
                float alG = Mathf.Clamp01(1f - (wG - bG));
                float alB = Mathf.Clamp01(1f - (wB - bB));
                float alpha = (alR + alG + alB) / 3f;

                // pixels with almost no alpha count as background
                if (alpha < 0.004f)
                {
                    output[i] = new Color32(255, 255, 255, 0);
                }
                else
                {
                    byte r = FromUnit(Mathf.Clamp01(bR / alpha), linear);
                    byte g = FromUnit(Mathf.Clamp01(bG / alpha), linear);
                    byte b = FromUnit(Mathf.Clamp01(bB / alpha), linear);
                    byte a = (byte)Mathf.RoundToInt(alpha * 255f);
                    output[i] = new Color32(r, g, b, a);
                }
            }
            return output;
        }

        /// <summary>
        /// Convert a byte [0..255] to a unit value [0..1], applying the inverse sRGB curve when
        /// the colour space is linear.
        /// </summary>
        private static float ToUnit(byte v, bool linear)
        {
            float f = v / 255f;
            if (!linear)
                return f;
            return f <= 0.04045f ? f / 12.92f : Mathf.Pow((f + 0.055f) / 1.055f, 2.4f);
        }

        /// <summary>
        /// Convert a unit value back to a byte, applying the sRGB curve when the colour space is
        /// linear.
        /// </summary>
        private static byte FromUnit(float f, bool linear)
        {
            if (!linear)
                return (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
            float c = f <= 0.0031308f ? f * 12.92f : 1.055f * Mathf.Pow(f, 1f / 2.4f) - 0.055f;
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(c) * 255f);
        }

        /// <summary>
        /// True when any of the 4 corner pixels has alpha, a sign that the render texture did not
        /// keep the transparent background.
        /// </summary>
        private static bool CornersOpaque(Color32[] px, int size)
        {
            if (px.Length < size * size) return false;
            // readback origin is bottom-left but corners don't care;
            int s = px[0].a + px[size - 1].a + px[(size - 1) * size].a + px[size * size - 1].a;
            return s > 0;
        }

        // ---------------- staged capture + framing ----------------

        /// <summary>Number of pixels in `px` with alpha > 0.</summary>
        private static int CountCovered(Color32[] px)
        {
            int n = 0;
            for (int i = 0; i < px.Length; ++i) { if (px[i].a > 0) n++; }
            return n;
        }

        // Sizes the orthographic camera to the visible kept renderers' bounds (times margin) and
        // centres it on them. Returns false when nothing visible was found.
        private static bool FitCameraToBounds(Camera cam, HashSet<Renderer> keep, float margin)
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (var r in keep)
            {
                if (r == null || !r.gameObject.activeInHierarchy || !r.enabled || r.forceRenderingOff) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!any || b.size.sqrMagnitude < 1e-6f) return false;

            Transform t = cam.transform;
            Vector3 right = t.right, up = t.up, fwd = t.forward;
            float mr = 0f, mu = 0f;
            // Projects all eight box corners onto the camera's right and up axes. The larger
            // half-extent sets the orthographic size because the render texture is square.
            // Example: half-width 0.4, half-height 0.9, margin 1.1 gives size 0.99, and sizes
            // below 0.4 are raised to 0.4.
            for (int k = 0; k < 8; ++k)
            {
                Vector3 corner = new Vector3(
                    (k & 1) == 0 ? b.min.x : b.max.x,
                    (k & 2) == 0 ? b.min.y : b.max.y,
                    (k & 4) == 0 ? b.min.z : b.max.z);
                Vector3 d = corner - b.center;
                mr = Mathf.Max(mr, Mathf.Abs(Vector3.Dot(d, right)));
                mu = Mathf.Max(mu, Mathf.Abs(Vector3.Dot(d, up)));
            }
            // orthographicSize is half the view height, which is why half-extents are used.
            cam.orthographicSize = Mathf.Max(0.4f, Mathf.Max(mr, mu) * margin);
            // recenter along view ray so the bounds sits at screen center
            Vector3 to = b.center - t.position;
            float dist = Vector3.Dot(to, fwd);
            // Slides the camera within its own view plane so the bounds centre lies on the view
            // axis, keeping the depth along forward. This sets the world position; the finally
            // block restores the local position.
            t.position = b.center - fwd * dist;
            return true;
        }

        // ---------------- auto crop ----------------

        /// <summary>
        /// Crop to the content plus padding, then scale it back up to fill the square frame,
        /// centred on a transparent background. Bilinear resampling keeps edges smooth.
        /// </summary>
        private static Color32[] CropToFit(Color32[] px, int size, int pad)
        {
            int minX = size, minY = size, maxX = -1, maxY = -1;
            for (int y = 0; y < size; ++y)
            {
                int row = y * size;
                for (int x = 0; x < size; ++x)
                {
                    // Alpha up to 8 is ignored when finding content, so faint outline blur does
                    // not widen the crop box.
                    if (px[row + x].a > 8)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }
            if (maxX < 0) return px; // nothing rendered, leave as is

            int l = Mathf.Max(0, minX - pad), b = Mathf.Max(0, minY - pad);
            int r = Mathf.Min(size - 1, maxX + pad), t = Mathf.Min(size - 1, maxY + pad);
            int w = r - l + 1, h = t - b + 1;
            if (w >= size && h >= size) return px; // already fills the frame, no point resampling

            // Uniform scale that fits the padded box into the square. Example: a 200x400 box at
            // size 512 gives scale = min(2.56, 1.28) = 1.28, drawn as 256x512 at offset x = 128.
            float scale = Mathf.Min((float)size / w, (float)size / h);
            int dw = Mathf.Min(size, Mathf.RoundToInt(w * scale));
            int dh = Mathf.Min(size, Mathf.RoundToInt(h * scale));
            // The size factor is at least 1 here, so this only guards against degenerate sizes.
            if (dw < 1 || dh < 1) return px;

            int offX = (size - dw) / 2, offY = (size - dh) / 2;
            var output = new Color32[size * size]; // transparent background

            for (int dy = 0; dy < dh; ++dy)
            {
                // Maps the centre of each destination pixel back to source coordinates, so
                // neighbouring samples are interpolated around pixel centres.
                float sy = b + (dy + 0.5f) / scale - 0.5f;
                int y0 = Mathf.Clamp(Mathf.FloorToInt(sy), 0, size - 1);
                int y1 = Mathf.Clamp(y0 + 1, 0, size - 1);
                float fy = Mathf.Clamp01(sy - y0);
                for (int dx = 0; dx < dw; ++dx)
                {
                    float sx = l + (dx + 0.5f) / scale - 0.5f;
                    int x0 = Mathf.Clamp(Mathf.FloorToInt(sx), 0, size - 1);
                    int x1 = Mathf.Clamp(x0 + 1, 0, size - 1);
                    float fx = Mathf.Clamp01(sx - x0);

                    Color32 c00 = px[y0 * size + x0], c10 = px[y0 * size + x1];
                    Color32 c01 = px[y1 * size + x0], c11 = px[y1 * size + x1];
                    // Alpha is interpolated directly; colour is interpolated premultiplied below.
                    float a = Lerp4(c00.a, c10.a, c01.a, c11.a, fx, fy) / 255f;

                    byte outR = 255, outG = 255, outB = 255;
                    if (a > 0.002f)
                    {
                        // blend premultiplied (r*a), then unpremultiply by the representative alpha, so
                        // transparent neighbours do not pull the edge colour towards white
                        float pr = Lerp4PM(c00.r, c00.a, c10.r, c10.a, c01.r, c01.a, c11.r, c11.a, fx, fy);
                        float pg = Lerp4PM(c00.g, c00.a, c10.g, c10.a, c01.g, c01.a, c11.g, c11.a, fx, fy);
                        float pb = Lerp4PM(c00.b, c00.a, c10.b, c10.a, c01.b, c01.a, c11.b, c11.a, fx, fy);
                        outR = ClampByte(pr / a);
                        outG = ClampByte(pg / a);
                        outB = ClampByte(pb / a);
                    }
                    output[(offY + dy) * size + offX + dx] = new Color32(outR, outG, outB,
                        (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255f), 0, 255));
                }
            }

            return output;

            float Lerp4(float c00, float c10, float c01, float c11, float fx, float fy)
            {
                float row0 = Mathf.Lerp(c00, c10, fx), row1 = Mathf.Lerp(c01, c11, fx);
                return Mathf.Lerp(row0, row1, fy);
            }
            float Lerp4PM(float ra, byte aa, float rb, byte ab, float rc, byte ac, float rd, byte ad, float fx, float fy)
            {
                // Dividing by 65025 (255*255) yields premultiplied colour in 0..1, and dividing
                // that by the 0..1 alpha gives the straight colour.
                float row0 = Mathf.Lerp(ra * aa / 65025f, rb * ab / 65025f, fx);
                float row1 = Mathf.Lerp(rc * ac / 65025f, rd * ad / 65025f, fx);
                return Mathf.Lerp(row0, row1, fy);
            }
            byte ClampByte(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); }
        }

        private static bool SamePixels(Color32[] a, Color32[] b)
        {
            // Different lengths or empty arrays always compare as different.
            if (a.Length != b.Length || a.Length == 0) return false;
            for (int i = 0; i < a.Length; ++i)
            {
                if (a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b || a[i].a != b[i].a) return false;
            }
            return true;
        }

        // ---------------- post-processing ----------------

        private static Color32[] Downsample(Color32[] src, int srcSize, int factor)
        {
            // Box average of factor×factor blocks with truncating division. A srcSize not
            // divisible by factor drops the trailing rows and columns.
            int dstSize = srcSize / factor;
            var dst = new Color32[dstSize * dstSize];
            int div = factor * factor;

            for (int y = 0; y < dstSize; ++y)
            {
                for (int x = 0; x < dstSize; ++x)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    for (int iy = 0; iy < factor; ++iy)
                    {
                        int srcRow = (y * factor + iy) * srcSize + x * factor;
                        for (int ix = 0; ix < factor; ++ix)
                        {
                            Color32 c = src[srcRow + ix];
                            r += c.r;
                            g += c.g;
                            b += c.b;
                            a += c.a;
                        }
                    }
                    dst[y * dstSize + x] = new Color32(
                        (byte)(r / div), (byte)(g / div), (byte)(b / div), (byte)(a / div));
                }
            }

            return dst;
        }

        // Adds the sticker outline. The opaque mask is optionally rounded (dilated then eroded by
        // the configured roundness), then dilated by the border width and softened; the outline is
        // white under the character. Colours are unpremultiplied unless they came from the
        // dual-background capture, which already yields straight colours.
        private static Color32[] AddOutline(Color32[] px, int size, int border, bool straightColors)
        {
            var src = new byte[px.Length];
            for (int i = 0; i < px.Length; ++i)
                src[i] = px[i].a;

            int roundness = Mathf.Clamp(Plugin.RoundnessConfig.Value, 0, 64);
            byte[] opaqueMask = new byte[src.Length];
            for (int i = 0; i < src.Length; ++i)
                opaqueMask[i] = src[i] > 6 ? (byte)255 : (byte)0;

            // Dilation followed by erosion by the same radius closes gaps and concave corners up
            // to about twice the roundness wide, giving rounder outlines.
            if (roundness > 0)
            {
                opaqueMask = MaxFilter(opaqueMask, size, roundness, true);
                opaqueMask = MaxFilter(opaqueMask, size, roundness, false);
                opaqueMask = MinFilter(opaqueMask, size, roundness, true);
                opaqueMask = MinFilter(opaqueMask, size, roundness, false);
            }

            byte[] dilated;
            // Separable max filters grow the mask by a square of border pixels each way, and two
            // blur passes soften its edge.
            if (border > 0)
            {
                dilated = MaxFilter(opaqueMask, size, border, true);
                dilated = MaxFilter(dilated, size, border, false);
                // The blur passes also turn the hard 255/0 mask into a short ramp, so the outline
                // edge is antialiased.
                dilated = BoxBlur3(dilated, size, 2);
            }
            else
            {
                // With no border the mask is all zero, so alpha equals the character's own alpha.
                dilated = new byte[src.Length];
            }

            var output = new Color32[px.Length];
            for (int i = 0; i < px.Length; ++i)
            {
                Color32 c = px[i];
                // The outline sits under the character: the higher alpha wins, and faint pixels
                // take the outline's white.
                byte alpha = c.a > dilated[i] ? c.a : dilated[i];

                if (c.a > 6)
                {
                    byte r = c.r, g = c.g, b = c.b;
                    if (!straightColors)
                    {
                        r = Unpremultiply(c.r, c.a);
                        g = Unpremultiply(c.g, c.a);
                        b = Unpremultiply(c.b, c.a);
                    }
                    output[i] = new Color32(r, g, b, alpha);
                }
                else
                {
                    output[i] = new Color32(255, 255, 255, alpha);
                }
            }

            return output;
        }

        // Undoes premultiplication (v was stored as v*a/255) with rounding.
        private static byte Unpremultiply(byte v, byte a)
        {
            if (a == 0 || a == 255) return v;
            // Example: v = 64 at a = 128 gives (16320 + 64) / 128 = 128.
            int r = (v * 255 + a / 2) / a;
            return (byte)(r > 255 ? 255 : r);
        }

        private static byte[] MaxFilter(byte[] src, int size, int radius, bool horizontal)
        {
            var dst = new byte[src.Length];

            for (int outer = 0; outer < size; ++outer)
            {
                for (int inner = 0; inner < size; ++inner)
                {
                    // The window of 2*radius+1 is clipped at the image edge, so pixels outside the
                    // image are ignored rather than counted as zero.
                    int start = inner - radius;
                    if (start < 0) start = 0;
                    int end = inner + radius;
                    if (end >= size) end = size - 1;

                    byte max = 0;
                    for (int p = start; p <= end; ++p)
                    {
                        byte v = horizontal ? src[outer * size + p] : src[p * size + outer];
                        if (v > max) max = v;
                    }

                    if (horizontal)
                        dst[outer * size + inner] = max;
                    else
                        dst[inner * size + outer] = max;
                }
            }

            return dst;
        }

        private static byte[] MinFilter(byte[] src, int size, int radius, bool horizontal)
        {
            var dst = new byte[src.Length];

            for (int outer = 0; outer < size; ++outer)
            {
                for (int inner = 0; inner < size; ++inner)
                {
                    int start = inner - radius;
                    if (start < 0) start = 0;
                    int end = inner + radius;
                    if (end >= size) end = size - 1;

                    // Because the window is clipped, a mask touching the image edge is not eroded
                    // there.
                    byte min = 255;
                    for (int p = start; p <= end; ++p)
                    {
                        byte v = horizontal ? src[outer * size + p] : src[p * size + outer];
                        if (v < min) min = v;
                    }

                    if (horizontal)
                        dst[outer * size + inner] = min;
                    else
                        dst[inner * size + outer] = min;
                }
            }

            return dst;
        }

        // Separable 3-tap box blur used to soften the synthetic border mask so the result reads as
        // a Telegram sticker outline instead of a hard cut-out background.
        private static byte[] BoxBlur3(byte[] src, int size, int passes)
        {
            byte[] cur = src;
            for (int pass = 0; pass < passes; ++pass)
            {
                var next = new byte[cur.Length];
                for (int y = 0; y < size; ++y)
                {
                    for (int x = 0; x < size; ++x)
                    {
                        // Clamped indices plus a real tap count (n) let border pixels average
                        // fewer taps without darkening. Adding n/2 rounds to nearest.
                        int xm = x > 0 ? x - 1 : 0;
                        int xp = x < size - 1 ? x + 1 : size - 1;
                        int ym = y > 0 ? y - 1 : 0;
                        int yp = y < size - 1 ? y + 1 : size - 1;
                        int sum = 0;
                        int n = 0;
                        for (int yy = ym; yy <= yp; ++yy)
                        {
                            for (int xx = xm; xx <= xp; ++xx)
                            {
                                sum += cur[yy * size + xx];
                                n++;
                            }
                        }
                        next[y * size + x] = (byte)((sum + n / 2) / n);
                    }
                }
                cur = next;
            }
            return cur;
        }
    }
}
