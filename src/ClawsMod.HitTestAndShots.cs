/*
 * Runs a scripted hit test and saves screenshots of the result. HitTest is a coroutine: it picks a
 * body part in the scene and detaches the claw from its hand. It then throws the claw at that
 * part, waits, and logs each blade's blood state and tip depth before calling Shot for images.
 * Shot and ShotIsolated render one frame from a temporary camera into a RenderTexture of _shotW by
 * _shotH and write it as a PNG; ShotIsolated also restricts layers and adds its own point light.
 * Dump renders a transform hierarchy as indented text, and Side holds per-hand claw state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppInterop.Runtime;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;

namespace WolverineClaws;

public partial class ClawsMod : MelonMod
{
    private IEnumerator HitTest(Side s, GameObject obj)
    {
        var targets = Object.FindObjectsByType<SliceableBodyPart>(FindObjectsSortMode.None);
        LoggerInstance.Msg($"HIT body parts in scene: {targets.Length}");
        // With no sliceable parts the coroutine ends after logging the count, before the claw is
        // touched.
        if (targets.Length == 0) yield break;
        SliceableBodyPart pick = null;
        // Matching is case-insensitive and the first name containing chest, torso, spine or body
        // wins. Otherwise the first result is used, and FindObjectsSortMode.None gives no defined
        // order.
        foreach (var tg in targets)
        {
            string n = tg.name.ToLower();
            if (n.Contains("chest") || n.Contains("torso") || n.Contains("spine") || n.Contains("body")) { pick = tg; break; }
        }
        pick ??= targets[0];
        var col = pick.GetComponentInChildren<Collider>();
        // Aims at the centre of the first child collider's world bounds when there is one, else at
        // the part's pivot.
        Vector3 tp = col != null ? col.bounds.center : pick.transform.position;
        LoggerInstance.Msg($"HIT target '{pick.name}' on '{pick.transform.root.name}' at {tp}");

        // release the claw from the hand so it flies free
        var grab = s.Grabbable;
        // The Side stops referring to this claw, so its claw, grabbable and anchor state are all
        // cleared together.
        s.Claws = null;
        s.Grabbable = null;
        s.Anchored = false;
        var rb = obj.GetComponent<Rigidbody>();
        if (rb != null) rb.useGravity = true;
        // Forces a release only if the hand still holds this grabbable; any exception is swallowed
        // so the test carries on.
        try { if (grab != null && s.Hand.GrabbedTarget == grab) s.Hand.ForceRelease(); } catch { }
        // Waits one frame after the release before the claw is repositioned.
        yield return null;

        // throw: blade 1 aimed at the target from 0.7 m off, moving straight at it
        var blade = obj.transform.Find("Colliders/Blade1");
        // Start is 0.7 m from the target along a fixed diagonal, lifted 5 cm so that after
        // the shift below the blade axis still runs through the target.
        Vector3 start = tp + Vector3.up * 0.05f + Vector3.Normalize(new Vector3(1f, 0.2f, 0.3f)) * 0.7f;
        // Start is tp plus (0.05 up + 0.7 × unit diagonal), so dir is just the reverse of that
        // offset, normalized.
        Vector3 dir = (tp - start).normalized;
        obj.transform.position = start;
        // Premultiplying applies the turn in world space, swinging blade 1's up axis onto dir.
        obj.transform.rotation = Quaternion.FromToRotation(blade.up, dir) * obj.transform.rotation;
        // The rotation turns the claw about its root, so this shift moves it back until the point
        // 5 cm along blade 1 sits exactly on start.
        obj.transform.position += start - (blade.position + blade.up * 0.05f);
        // At 9 m/s the 0.7 m gap is covered in roughly 0.08 s.
        rb.velocity = dir * 9f;
        rb.angularVelocity = Vector3.zero;

        // where the beam would hit the skin first; the tip depth is counted from here
        float entryT = 0f;
        bool hasEntry = false;
        // The ray starts 0.5 m behind start so it begins outside the body, and it reaches at most
        // 3 m. entryT is the entry point's projection onto dir, so depth is a difference of
        // projections: 2.03 − 2.00 gives 3.0 cm.
        if (col != null && col.Raycast(new Ray(start - dir * 0.5f, dir), out RaycastHit skin, 3f)) { hasEntry = true; entryT = Vector3.Dot(skin.point, dir); }

        // Reset just before the throw, so the counts logged at the end cover only this throw.
        ClawSharpness.ResetCounters();
        LoggerInstance.Msg("HIT thrown");
        // Waits 1.5 s of scaled game time for the claw to land and settle.
        float until = Time.time + 1.5f;
        while (Time.time < until) yield return null;

        for (int i = 0; i < 3; i++)
        {
            // Blades 0 to 2 are checked; a missing blade, or a destroyed claw, is skipped.
            var b = obj != null ? obj.transform.Find($"Colliders/Blade{i}") : null;
            if (b == null) continue;
            var mr = b.GetComponent<Renderer>();
            // the side claws are shorter than the middle one
            float tipCm = hasEntry ? (Vector3.Dot(b.TransformPoint(ClawVisuals.TipLocal(i == 1 ? _clawLength.Value : _clawLength.Value * 0.94f)), dir) - entryT) * 100f : float.NaN;
            LoggerInstance.Msg($"HIT Blade{i}: bloody={ClawBlood.IsBloody(mr)} tip depth past the body surface={tipCm:F1} cm (sharp={(ClawSharpness.Disabled ? "old" : "new")})");
        }
        if (obj != null)
        {
            // These fields persist, so later Shot calls also render at 1280×960.
            _shotW = 1280; _shotH = 960;
            // Both claw shots look at a point 15 cm along blade 1.
            Vector3 anchor = blade.position + blade.up * 0.15f;
            Shot(anchor + Vector3.up * 0.25f + Vector3.right * 0.25f, anchor, ShotDir + @"\hit_claws.png", Vector3.up);
            Shot(anchor - blade.right * 0.25f + Vector3.up * 0.1f, anchor, ShotDir + @"\hit_claws_other_side.png", Vector3.up);
        }
        // The target shot is taken even if the claw object is gone.
        Shot(tp + Vector3.up * 0.4f + Vector3.right * 0.7f, tp, ShotDir + @"\hit_target.png", Vector3.up);
        LoggerInstance.Msg($"HIT game cut events: slashes={ClawSharpness.Slashes} slices={ClawSharpness.Slices}");
        LoggerInstance.Msg("HIT test done");
    }

    /// <summary>
    /// Unlike Shot, it only renders and lights layers in mask, against a fixed dark background.
    /// </summary>
    private void ShotIsolated(Vector3 from, Vector3 at, string path, Vector3 up, float fov, int mask)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var camObj = new GameObject("WC_IconCam");
            var cam = camObj.AddComponent<Camera>();
            // None makes the camera render mono into its texture instead of a headset eye.
            cam.stereoTargetEye = StereoTargetEyeMask.None;
            cam.nearClipPlane = 0.01f;
            cam.fieldOfView = fov;
            cam.cullingMask = mask;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.035f, 0.035f, 0.045f, 1f);
            camObj.transform.position = from;
            camObj.transform.LookAt(at, up);
            var lightObj = new GameObject("WC_IconLight");
            // The light sits 35 cm above and 25 cm to the left of the camera, in the camera's own
            // frame.
            lightObj.transform.position = from + camObj.transform.up * 0.35f - camObj.transform.right * 0.25f;
            var light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 3f;
            light.intensity = 1.6f;
            light.cullingMask = mask;
            // 24-bit depth buffer with 8x MSAA.
            var rt = new RenderTexture(_shotW, _shotH, 24) { antiAliasing = 8 };
            cam.targetTexture = rt;
            cam.Render();
            // ReadPixels copies from the active RenderTexture, so it must be set here and cleared
            // after.
            RenderTexture.active = rt;
            var tex = new Texture2D(_shotW, _shotH, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0f, 0f, _shotW, _shotH), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            File.WriteAllBytes(path, ImageConversion.EncodeToPNG(tex).ToArray());
            // The texture is unbound from the camera before it is destroyed.
            cam.targetTexture = null;
            Object.Destroy(rt);
            Object.Destroy(tex);
            Object.Destroy(camObj);
            Object.Destroy(lightObj);
            LoggerInstance.Msg("AUTOTEST shot " + path);
        }
        catch (Exception e)
        {
            LoggerInstance.Warning("Icon shot failed: " + e.Message);
        }
    }

    /// <summary>
    /// Uses the scene's normal layers and lighting; up defaults to world up and fov to 50°.
    /// </summary>
    private void Shot(Vector3 from, Vector3 at, string path, Vector3? up = null, float fov = 50f)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var camObj = new GameObject("WC_ShotCam");
            var cam = camObj.AddComponent<Camera>();
            cam.stereoTargetEye = StereoTargetEyeMask.None;
            // A 4 mm near plane lets the camera sit very close to a blade without clipping it.
            cam.nearClipPlane = 0.004f;
            cam.fieldOfView = fov;
            camObj.transform.position = from;
            camObj.transform.LookAt(at, up ?? Vector3.up);
            var rt = new RenderTexture(_shotW, _shotH, 24) { antiAliasing = 8 };
            cam.targetTexture = rt;
            cam.Render();
            RenderTexture.active = rt;
            var tex = new Texture2D(_shotW, _shotH, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0f, 0f, _shotW, _shotH), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            File.WriteAllBytes(path, ImageConversion.EncodeToPNG(tex).ToArray());
            cam.targetTexture = null;
            Object.Destroy(rt);
            Object.Destroy(tex);
            Object.Destroy(camObj);
            LoggerInstance.Msg("AUTOTEST shot " + path);
        }
        catch (Exception e)
        {
            LoggerInstance.Warning("Shot failed: " + e.Message);
        }
    }

    /// <summary>
    /// Recursive: each line holds the name, tag and Il2Cpp component type names, indented two
    /// spaces per level, with children at depth + 1. Null components are skipped.
    /// </summary>
    private static string Dump(Transform t, int depth)
    {
        var sb = new StringBuilder();
        sb.Append(' ', depth * 2).Append(t.name).Append(" [").Append(t.gameObject.tag).Append("] ");
        foreach (var c in t.GetComponents<Component>())
            if (c != null) sb.Append(c.GetIl2CppType().Name).Append(' ');
        sb.Append('\n');
        for (int i = 0; i < t.childCount; i++) sb.Append(Dump(t.GetChild(i), depth + 1));
        return sb.ToString();
    }

    /// <summary>
    /// Per-hand state. HitTest clears Claws, Grabbable and Anchored together when it detaches a
    /// claw.
    /// </summary>
    private class Side
    {
        public bool Left;
        public HVRHandGrabber Hand;
        public GameObject Claws;
        public HVRGrabbable Grabbable;
        public bool AutoChecked;
        public bool PrevTrigger;
        public bool Anchored;
        public Transform AnchorRef;
        public Vector3 AnchorDir;
        public float AnchorSpan;
        public float Slide;
        public int Corrections;
        public int BaseJoints;
        public int SkippedInCut;
        /// <summary>
        /// Starts at -1.
        /// </summary>
        public int Button = -1;
        /// <summary>
        /// Three entries each, sized at construction.
        /// </summary>
        public Vector3[] AnchorPos = new Vector3[3];
        public Quaternion[] AnchorRot = new Quaternion[3];

        public Side(bool left) => Left = left;
    }
}
