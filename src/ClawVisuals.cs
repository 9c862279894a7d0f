/*
 * Builds the claws' look procedurally. ClawMesh sweeps a mirrored 18-point cross-section along a
 * bent blade into a cached mesh, and EnsureTextures fills albedo, metallic-smoothness and normal
 * textures whose zones across U line up with the ring's vertex positions. GetMaterial wraps those
 * textures in a copy of a game material, and it runs EnsureTextures itself on its first build.
 * MetalMaterial stays null until GetMaterial has built a material. The specular variant can be
 * missing from a scene, so OnSceneChanged clears a flag that lets the next GetMaterial call try it
 * once more. Built assets are kept in static fields and flagged DontUnloadUnusedAsset, so Unity's
 * unused-asset unloading leaves them alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using MelonLoader;
using UnityEngine;

namespace WolverineClaws
{
    // Adamantium claws: procedural claw mesh, generated textures and the claw material.
    // Mesh-local frame: X = across (+pinky), Y = along (+tip/forward), Z = out of palm.
    internal static class ClawVisuals
    {
        /// <summary>
        /// Full blade depth at the root is 2 × 0.0095 = 0.019 from EdgeSpine, which matches this
        /// width. BaseThick is scaled and halved in Ring to give the half-thickness on each side of
        /// X = 0.
        /// </summary>
        public const float BaseWidth = 0.019f;
        public const float BaseThick = 0.0052f;
        /// <summary>
        /// Scales the quadratic sideways offset of the spine in Centre. A negative value bows the
        /// blade towards −Z as it grows longer.
        /// </summary>
        public const float Bend = -0.045f;        // spine bend
        // station progression u: 0..0.035 handle root -> 0.035 full width ->
        // 0.30 end of micro-saw -> 0.86 flat end -> 1 tip.
        private const int Stations = 160;         // length segments (finer = smoother curve)
        /// <summary>
        /// The same thresholds are reused by EnsureTextures as distances across the texture, from
        /// the edge (0) to the back (1). Texture zones therefore fall on the ring vertices whose
        /// RingU entries hold 0.035, 0.3 and 0.86.
        /// </summary>
        private const float UEdge = 0f, UMicro = 0.035f, UGrind = 0.30f, UFlatEnd = 0.86f, USpine = 1f;

        /// <summary>
        /// _mat is the material handed out by GetMaterial. It is either the URP/Lit copy converted
        /// by ConvertToPaintCel, or the specular build that replaced it.
        /// </summary>
        private static Material _mat;
        private static Texture2D _albedo;
        private static Texture2D _mask;
        private static Texture2D _normal;
        /// <summary>
        /// Ring vertex count. Ring computes indices 0..9 and mirrors 10..17 from 8..1, so 0 (edge)
        /// and 9 (back peak) lie on X = 0.
        /// </summary>
        private const int P = 18;
        /// <summary>
        /// This gives 4,194,304 pixels, or 16 MiB per RGBA32 texture before mipmaps. Generation
        /// allocates four float arrays and three Color32 arrays of this size.
        /// </summary>
        private const int TexW = 1024, TexH = 4096;
        private const string SpecShader = "Shader Graphs/PaintCel2Specular";
        /// <summary>
        /// Holds the converted URP/Lit material, so a later GetMaterial call can rebuild the
        /// specular variant from it.
        /// </summary>
        private static Material _baseBloodMat;
        private static Material _metalMat;
        private static Texture2D _clear;
        /// <summary>
        /// True once _mat is the specular material. After that, GetMaterial makes no further
        /// attempts.
        /// </summary>
        private static bool _matSpecular;
        /// <summary>
        /// Set after each specular attempt and cleared by OnSceneChanged. This limits retries to
        /// one per GetMaterial call after a scene change.
        /// </summary>
        private static bool _specTried;

        /// <summary>
        /// Keyed by the length in thousandths. For example, 0.2 gives key 200, so lengths that
        /// round to the same integer share one mesh.
        /// </summary>
        private static readonly Dictionary<int, Mesh> Meshes = new Dictionary<int, Mesh>();
        // ring vertices that get a split UV seam
        private static readonly bool[] Hard = new bool[] { true, true, true, false, false, false, false, false, false, false, false, false, false, false, false, false, true, true };
        // progress (along U) of every ring vertex
        private static readonly float[] RingU = new float[] { 0, 0.035f, 0.3f, 0.48666668f, 0.67333335f, 0.86f, 0.895f, 0.93f, 0.965f, 1f, 0.965f, 0.93f, 0.895f, 0.86f, 0.67333335f, 0.48666668f, 0.3f, 0.035f };

        /// <summary>
        /// At u = 1, EdgeSpine returns TipZ for both edge and spine, so the tip sits on the bowed
        /// centre line. For example, len 0.2 gives (0, 0.2, −0.009 + 0.00228 = −0.00672).
        /// </summary>
        public static Vector3 TipLocal(float len) => new Vector3(0, len, Centre(1f, len) + TipZ());

        /// <summary>
        /// These four helpers return points on X = 0 at height u·len. The grind point at 40% from
        /// edge to spine matches the grindZ = depth·0.4 used in Ring.
        /// </summary>
        public static Vector3 EdgeLocal(float u, float len) { EdgeSpine(u, out float e, out _); return new Vector3(0, u * len, Centre(u, len) + e); }
        public static Vector3 SpineLocal(float u, float len) { EdgeSpine(u, out _, out float s); return new Vector3(0, u * len, Centre(u, len) + s); }
        public static Vector3 MidLocal(float u, float len) { EdgeSpine(u, out float e, out float s); return new Vector3(0, u * len, Centre(u, len) + (e + s) * 0.5f); }
        public static Vector3 GrindLocal(float u, float len) { EdgeSpine(u, out float e, out float s); return new Vector3(0, u * len, Centre(u, len) + e + (s - e) * 0.4f); }

        /// <summary>
        /// Quadratic bow, zero at the root. For example, len 0.2 at u = 0.5 gives −0.045·0.2·0.25 =
        /// −0.00225.
        /// </summary>
        private static float Centre(float u, float len) => Bend * len * u * u;
        private static float TipZ() => 0.00228f;

        private static float Clamp01(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
        /// <summary>
        /// Smoothstep of x between a and b, clamped to 0..1. It needs a ≠ b.
        /// </summary>
        private static float Smooth(float a, float b, float x) { float t = Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t); }

        // edge/spine at a normalised height, shared by the mesh and the debug curves
        private static void EdgeSpine(float u, out float edgeZ, out float spineZ)
        {
            float tip = TipZ();
            // The edge starts curving towards the tip from u = 0.52, but the spine only from 0.80.
            // This gives the blade a straight back and a sweeping cutting edge.
            float w  = MathF.Pow(Smooth(0.52f, 1f, u), 1.25f);
            float t  = MathF.Pow(Smooth(0.80f, 1f, u), 1.9f);
            // At u = 0 the edge is at −0.0095 and the spine at +0.0095. At u = 1 both equal TipZ,
            // so depth (spine − edge) falls to zero at the tip.
            edgeZ  = Lerp(-0.0095f * (1f - 0.10f * u), tip, w);
            spineZ = Lerp( 0.0095f * (1f - 0.05f * u), tip, t);
        }

        // ring cross-section at u; the second half mirrors the first
        private static void Ring(float u, float len, float[] x, float[] z)
        {
            float off = Centre(u, len);
            void Set(int i, float px, float pz) { x[i] = px; z[i] = off + pz; } // z is measured from the bowed spine
            EdgeSpine(u, out float edge, out float spine);
            // Clamped so that rounding near the tip can never give a negative depth.
            float depth = MathF.Max(spine - edge, 0f);
            // Half-thickness. At u = 0 it is 0.0026, and at u = 1 it is 0.0052·0.82·0.06·0.5 ≈
            // 0.000128, so the tip stays slightly thick.
            float thick = BaseThick * (1f - 0.18f * u) * (1f - 0.94f * Smooth(0.70f, 1f, u)) * 0.5f;
            float grindZ = depth * 0.4f, grind = MathF.Min(0.00045f, depth * 0.05f), lip = MathF.Min(0.00011f, thick * 0.25f);
            // The back-corner radius is capped by the half-thickness and by 45% of the flat face's
            // height. This keeps the arc from passing the grind line.
            float cornerR = MathF.Min(thick, MathF.Max(depth - grindZ, 0f) * 0.45f);
            float bulge = 0.0001f * (1f - u);
            float e = edge + grindZ, s = spine - cornerR;
            // Vertices 0–2 form the cutting edge. They run from the edge on X = 0, through a tiny
            // lip, to the grind line at full thickness.
            Set(0, 0f, edge);
            Set(1, lip, edge + grind);
            Set(2, thick, e);
            // Vertices 3 and 4 split the flat face into thirds and push it out slightly by the
            // bulge, which shrinks to zero at the tip.
            Set(3, thick + bulge * 0.87f, Lerp(e, s, 1f / 3f));
            Set(4, thick + bulge * 0.87f, Lerp(e, s, 2f / 3f));
            Set(5, thick, s);
            float r = thick - cornerR;
            for (int k = 1; k <= 3; k++)
            {
                float a = k * MathF.PI / 8f;
                // Arc points at 22.5°, 45° and 67.5° around (r, s). They run from vertex 5 at
                // (thick, s) towards the spine.
                Set(5 + k, r + cornerR * MathF.Cos(a), s + cornerR * MathF.Sin(a));
            } // rounded back corner
            Set(9, 0f, spine); // back peak
            // Mirrors with negated X: index 10 copies 8, and 17 copies 1.
            for (int k = 10; k < P; k++) { int q = P - k; x[k] = -x[q]; z[k] = z[q]; }
        }

        public static Mesh ClawMesh(float len)
        {
            int key = Mathf.RoundToInt(len * 1000f);
            // Also rejects a cached mesh that Unity has destroyed, because the overloaded !=
            // reports it as null.
            if (Meshes.TryGetValue(key, out Mesh cached) && cached != null) return cached;

            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            // vertex of a ring corner as reached from the previous corner / as left towards the next one
            var inV = new int[Stations + 1, P]; var outV = new int[Stations + 1, P];
            var x = new float[P]; var z = new float[P];
            for (int s = 0; s <= Stations; s++)
            {
                float t = s / (float)Stations;
                // Packs stations towards the tip, where curvature is highest. For example, t = 0.5
                // gives u = 1 − 0.5^1.7 ≈ 0.69.
                float u = 1f - MathF.Pow(1f - t, 1.7f); // stations packed towards the tip
                Ring(u, len, x, z);
                float y = u * len;
                for (int p = 0; p < P; p++)
                {
                    var pos = new Vector3(x[p], y, z[p]);
                    float ru = RingU[p];
                    // U runs 0..0.5 along one side from edge to peak, and back down to 1 along the
                    // mirrored side. Texture zones are therefore symmetric about U = 0.5.
                    float tu = p <= 9 ? ru * 0.5f : 1f - ru * 0.5f;
                    // Vertex 0 is the wrap seam. Its copy reached from vertex 17 uses U = 1, and
                    // the copy leaving towards vertex 1 uses U = 0.
                    float uIn = p == 0 ? 1f : tu;
                    float uOut = p == 0 ? 0f : tu;
                    inV[s, p] = v.Count; v.Add(pos); uv.Add(new Vector2(uIn, u));
                    if (Hard[p]) { outV[s, p] = v.Count; v.Add(pos); uv.Add(new Vector2(uOut, u)); }
                    else outV[s, p] = inV[s, p];
                }
            }

            for (int s = 0; s < Stations; s++)
            {
                for (int p = 0; p < P; p++)
                {
                    // Wraps 17 back to 0. Because inV[s, 0] is the U = 1 copy, that last strip
                    // does not stretch across the whole texture.
                    int q = (p + 1) % P;
                    // Each station pair gives 18 quads, for 160·18·2 = 5760 side triangles.
                    AddQuad(tris, v, outV[s, p], inV[s, q], outV[s + 1, p], inV[s + 1, q], len);
                }
            }

            // cap at the base ring
            int capCenter = v.Count; var capCen = Vector3.zero;
            // The cap uses fresh copies of the base ring, so its normals stay separate from the
            // side faces. With 161 stations of 23 vertices plus 19 cap vertices, the mesh has 3722
            // vertices.
            for (int p = 0; p < P; p++) capCen += v[inV[0, p]];
            capCen /= P; v.Add(capCen); uv.Add(new Vector2(0.6f, 0f));
            for (int p = 0; p < P; p++) { v.Add(v[inV[0, p]]); uv.Add(new Vector2(0.6f, 0f)); }
            // Faces are oriented towards −Y, which is away from the blade, since the blade runs
            // towards +Y.
            for (int p = 0; p < P; p++) AddTri(tris, v, capCenter, capCenter + 1 + p, capCenter + 1 + (p + 1) % P, Vector3.down);

            var mesh = new Mesh { name = "AdamantiumClaw" };
            // uv2 gets the same coordinates as uv.
            mesh.vertices = v.ToArray(); mesh.uv = uv.ToArray(); mesh.uv2 = mesh.uv;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Meshes[key] = mesh;
            return mesh;
        }

        private static void AddQuad(List<int> tris, List<Vector3> v, int a0, int b0, int a1, int b1, float len)
        {
            // outward = from the cross-section centre to the middle of the quad
            Vector3 cen = (v[a0] + v[b0] + v[a1] + v[b1]) * 0.25f;
            // Height fraction of the quad. It is used to find the cross-section's midpoint between
            // edge and spine at that height.
            float u = Clamp01(cen.y / len);
            EdgeSpine(u, out float e, out float sp);
            Vector3 outward = new Vector3(cen.x, 0, cen.z - (Centre(u, len) + (e + sp) * 0.5f));
            AddTri(tris, v, a0, b0, a1, outward);
            AddTri(tris, v, b0, b1, a1, outward);
        }

        private static void AddTri(List<int> tris, List<Vector3> v, int a, int b, int c, Vector3 outward)
        {
            // Keeps the winding whose cross product points along the outward vector, and swaps b
            // and c otherwise. This way, every triangle's winding is set by geometry rather than
            // by index order.
            if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), outward) >= 0f) { tris.Add(a); tris.Add(b); tris.Add(c); }
            else { tris.Add(a); tris.Add(c); tris.Add(b); }
        }

        /// <summary>
        /// Integer mixing hash. The unchecked block lets the multiplications wrap.
        /// </summary>
        private static uint Hash(uint x) { unchecked { x ^= x >> 16; x *= 2146121005u; x ^= x >> 15; x *= 2221713035u; x ^= x >> 16; return x; } }
        /// <summary>
        /// Combines two integers into a hash, and maps its low 24 bits to 0..1 inclusive.
        /// </summary>
        private static float Rand(int a, int b = 0) => (Hash((uint)(a * 73856093 ^ b * 19349663)) & 0xFFFFFFu) / 16777215f;

        private static float ValueNoise(float x, int seed)
        {
            // Smoothstep-interpolated value noise between the random values at lattice points i
            // and i+1.
            int i = (int)MathF.Floor(x); float f = x - i; f = f * f * (3f - 2f * f);
            return Lerp(Rand(i, seed), Rand(i + 1, seed), f);
        }

        private static float ValueNoise2(float x, float y, int seed)
        {
            int i = (int)MathF.Floor(x), j = (int)MathF.Floor(y); float f = x - i, g = y - j;
            f = f * f * (3f - 2f * f); g = g * g * (3f - 2f * g);
            // A row stride of 7919 turns the 2D lattice point (i, j) into one integer for Rand.
            float a = Rand(i * 7919 + j, seed), b = Rand((i + 1) * 7919 + j, seed);
            float d = Rand(i * 7919 + j + 1, seed), t = Rand((i + 1) * 7919 + j + 1, seed);
            return Lerp(Lerp(a, b, f), Lerp(d, t, f), g);
        }

        private static float Fbm2(float x, float y, int seed)
        {
            float s = 0, amp = 0.5f;
            for (int i = 0; i < 4; i++) { s += ValueNoise2(x, y, seed + i * 31) * amp; x *= 2.03f; y *= 2.03f; amp *= 0.5f; }
            // Four octaves at amplitudes 0.5 + 0.25 + 0.125 + 0.0625 = 0.9375. Dividing by that
            // total returns the sum to 0..1.
            return s / 0.9375f;
        }

        public static void EnsureTextures(MelonLogger.Instance log)
        {
            // Generation runs only once. Later calls return as soon as all three textures exist.
            if (_albedo != null && _mask != null && _normal != null) return;

            var sw = Stopwatch.StartNew();
            int n = TexW * TexH; // total pixels
            var nx = new float[n]; var ny = new float[n];
            var smooth = new float[n]; var tone = new float[n];
            // Per-column values are computed serially before the parallel loop, and the loop only
            // reads them. Because every column keeps one streak value, streaks run along V, which
            // is the blade's length.
            float[] colStreak = new float[TexW], colFine = new float[TexW], colPhase = new float[TexW];
            for (int x = 0; x < TexW; x++)
            {
                colPhase[x] = Rand(x, 15) * 1000f;
                colStreak[x] = ValueNoise(x * 0.55f, 11) * 0.45f + ValueNoise(x * 0.30f, 12) * 0.35f + ValueNoise(x * 0.07f, 13) * 0.2f;
                colFine[x] = ValueNoise(x * 2.3f, 14);
            }

            // Each row iteration writes only the indices of its own row.
            Parallel.For(0, TexH, y =>
            {
                float v = y / (float)(TexH - 1);
                for (int x = 0; x < TexW; x++)
                {
                    float ru = x / (float)(TexW - 1); // u across the claw's texture
                    // Folds texture U into the same edge-to-back distance used by the mesh ring.
                    // For example, ru = 0.75 gives fw = 0.5.
                    float fw = ru < 0.5f ? ru * 2f : (1f - ru) * 2f; // 0 = edge/bottom, 1 = back/top
                    int i = y * TexW + x;
                    float streakJitter = ValueNoise(v * 30f + colPhase[x], 21); // the streaks break up and don't run in one straight line
                    float streakJ = Lerp(colStreak[x], streakJitter, 0.35f);
                    float mottle = Fbm2(ru * 10f, v * 26f, 51);
                    float smoothness, brightness, streakU = 0, streakV = 0;
                    // The zones match UMicro, UGrind and UFlatEnd: a polished micro edge, a grind
                    // that gets glossier towards the edge, a streaked flat, and a rougher back.
                    if (fw < UMicro) { smoothness = 0.97f; brightness = 1f; }
                    else if (fw < UGrind)
                    {
                        float g = 1f - (fw - UMicro) / (UGrind - UMicro);
                        smoothness = Lerp(0.86f, 0.95f, g * g) - (colFine[x] - 0.5f) * 0.02f;
                        brightness = 0.93f + g * 0.05f;
                    }
                    else if (fw < UFlatEnd)
                    {
                        smoothness = 0.71f + streakJ * 0.06f; brightness = 0.85f + streakJ * 0.04f;
                        streakU = (streakJ - 0.5f) * 0.045f;
                        // bright band just behind the grind line
                        float ru2 = (fw - (UGrind + 0.025f)) / 0.020f, bs = MathF.Exp(-ru2 * ru2);
                        smoothness += bs * 0.09f; brightness += bs * 0.05f;
                    }
                    else
                    {
                        smoothness = 0.63f + streakJ * 0.05f; brightness = 0.81f + streakJ * 0.03f;
                        streakU = (streakJ - 0.5f) * 0.04f;
                    }
                    smoothness -= (mottle - 0.5f) * 0.07f; brightness += (mottle - 0.5f) * 0.02f;
                    // Over the lowest 5% of V, brightness drops to ×0.72 and smoothness to ×0.82
                    // at the very base.
                    float ao = Smooth(0f, 0.05f, v); // darker at the base
                    brightness *= Lerp(0.72f, 1f, ao); smoothness *= Lerp(0.82f, 1f, ao);
                    // streakV is always 0 here. The scratches below are the only thing that adds a
                    // V component to the normal.
                    smooth[i] = smoothness; tone[i] = brightness; nx[i] = streakU; ny[i] = streakV;
                }
            });
            // scratches
            for (int k = 0; k < 120; k++)
            {
                // Scratch seeds are fixed by k, so every run produces the same 120 scratches. They
                // start beyond the grind line, on either half of U.
                float at = Lerp(UGrind + 0.02f, 1f, Rand(k, 41));
                float startU = Rand(k, 46) < 0.5f ? at * 0.5f : 1f - at * 0.5f;
                // The angle stays within ±0.4 rad of the V axis, so scratches run mostly along the
                // blade.
                float startV = Rand(k, 42), a = (Rand(k, 43) - 0.5f) * 0.8f;
                float lineLen = Lerp(80f, 900f, Rand(k, 44)), depth = Lerp(0.015f, 0.06f, Rand(k, 45));
                float sa = MathF.Sin(a), ca = MathF.Cos(a);
                float startX = startU * (TexW - 1), startY = startV * (TexH - 1);
                for (int t = 0; t < lineLen; t++)
                {
                    int px = (int)MathF.Round(startX + sa * t), py = (int)MathF.Round(startY + ca * t);
                    // A scratch stops at the texture border or on reaching the grind or edge zone.
                    // This keeps the edge bands unmarked.
                    if (px < 0 || px >= TexW || py < 0 || py >= TexH) break;
                    float colX = px / (float)(TexW - 1);
                    if ((colX < 0.5f ? colX * 2f : (1f - colX) * 2f) < UGrind) break;
                    // Sine taper, so depth is zero at both ends and full at the middle of the
                    // scratch.
                    float bump = MathF.Sin(t / lineLen * MathF.PI); // tapering at the ends
                    for (int xd = -1; xd <= 1; xd++)
                    {
                        int fx = px + xd;
                        if (fx >= 0 && fx < TexW)
                        {
                            int index = py * TexW + fx; float w = xd == 0 ? 1f : 0.35f;
                            smooth[index] -= depth * bump * w; tone[index] += depth * 0.35f * bump * w;
                            // The side pixels tilt the normal in opposite directions,
                            // perpendicular to the scratch. The centre pixel (xd = 0) only loses
                            // smoothness.
                            nx[index] += ca * 0.1f * bump * xd; ny[index] -= sa * 0.1f * bump * xd;
                        }
                    }
                }
            }

            var albedo = new Color32[n];
            // G and B are left at 0. URP reads smoothness from alpha, because
            // _SmoothnessTextureChannel is set to 0 later.
            var mask = new Color32[n]; // R = metallic, A = smoothness
            var nrm = new Color32[n];
            Parallel.For(0, TexH, y =>
            {
                for (int x = 0; x < TexW; x++)
                {
                    int i = y * TexW + x;
                    float bright = Clamp01(tone[i]);
                    albedo[i].r = (byte)(bright * 250f);
                    albedo[i].g = (byte)(bright * 245f);
                    albedo[i].b = (byte)(bright * 236f);
                    albedo[i].a = 255;
                    mask[i].r = 255; mask[i].g = 0; mask[i].b = 0; mask[i].a = (byte)(Clamp01(smooth[i]) * 255f);
                    float dx = nx[i], dy = ny[i];
                    // Tangent-space normal from the slope (dx, dy, 1), normalised. For example, dx
                    // = 0.1 gives len ≈ 0.995, R ≈ 140 and B ≈ 254.
                    float len = 1f / MathF.Sqrt(dx * dx + dy * dy + 1f);
                    nrm[i].r = (byte)((dx * len * 0.5f + 0.5f) * 255f);
                    nrm[i].g = (byte)((dy * len * 0.5f + 0.5f) * 255f);
                    nrm[i].b = (byte)((len * 0.5f + 0.5f) * 255f);
                    nrm[i].a = 255;
                }
            });

            // Measured before upload, so the log shows generation time and total time separately.
            long tGenMs = sw.ElapsedMilliseconds;
            _albedo = MakeTex("AdamantiumAlbedo", albedo, false);
            _mask = MakeTex("AdamantiumMetalSmooth", mask, true);
            _normal = MakeTex("AdamantiumNormal", nrm, true);
            log.Msg($"Claw textures {TexW}x{TexH}: generated in {tGenMs} ms, uploaded by {sw.ElapsedMilliseconds} ms");
        }

        private static Texture2D MakeTex(string name, Color32[] px, bool linear)
        {
            // Uncompressed RGBA32; linear for mask/normal (no sRGB).
            var t = new Texture2D(TexW, TexH, TextureFormat.RGBA32, -1, linear) { name = name };
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 16;
            t.SetPixels32(px);
            // Builds the mipmaps, then makes the texture non-readable, which frees its CPU copy.
            t.Apply(true, true);
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        // Material on the game's "Shader Graphs/PaintCel2Specular" shader, preferring a metal-like one from the game.
        private static Material BuildSpecularBloodMaterial(MelonLogger.Instance log, Material baseMat)
        {
            Material best = null; int bestScore = -1;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                // Scoring: names containing "dummy" get 0, everything else 1, plus 2 for knife,
                // blade, metal or sword. With a strict comparison, the first material found wins a
                // tie.
                if (m == null || m.shader == null || m.shader.name != SpecShader) continue;
                string key = m.name.ToLower();
                int score = key.Contains("dummy") ? 0 : 1;
                if (key.Contains("knife") || key.Contains("blade") || key.Contains("metal") || key.Contains("sword")) score += 2;
                if (score > bestScore) { bestScore = score; best = m; }
            }

            Material mat;
            // The helpers only touch properties the shader has, so an absent property is skipped
            // silently.
            void Tex(string prop, Texture t) { if (mat.HasProperty(prop)) mat.SetTexture(prop, t); }
            void F(string prop, float v) { if (mat.HasProperty(prop)) mat.SetFloat(prop, v); }
            void V(string prop, Vector4 v) { if (mat.HasProperty(prop)) mat.SetVector(prop, v); }
            void C(string prop, Color c) { if (mat.HasProperty(prop)) mat.SetColor(prop, c); }

            if (best != null)
            {
                mat = new Material(best) { name = "Adamantium" };
            }
            else
            {
                var shader = Shader.Find(SpecShader);
                if (shader == null)
                {
                    log.Msg("'Shader Graphs/PaintCel2Specular' not available in this scene yet; will retry");
                    // Returning null leaves GetMaterial on the converted URP material. It can
                    // retry once _specTried is cleared.
                    return null;
                }
                mat = new Material(baseMat) { name = "Adamantium", shader = shader };
            }
            var tiling = new Vector4(1f, 1f, 0f, 0f);
            Tex("_BaseMap", _albedo);        V("_BaseMap_ST", tiling);
            Tex("_BumpMap", _normal);        V("_BumpMap_ST", tiling);
            F("_BumpScale", 1f);
            Tex("_MetallicGlossMap", _mask); V("_MatallicMap_ST", tiling);
            Tex("_EmissionMap", null);       C("_EmissionColor", Color.black);
            Tex("_HeightMap", null);         F("_HeightMapScale", 0f);
            Tex("_OcclusionMap", null);      F("_AmbientOcclusion", 1f);
            V("_CustomTile", tiling);
            C("_BaseColor", Color.white);
            Tex("_GoreTexture", null);       Tex("_GoreNormalTexture", null);
            F("_Metallic", 1f);              F("_Glossiness", 0.9f);
            V("_Specular", new Vector4(0.55f, 0.55f, 0.55f, 0f));
            F("_CelSmoothness", 0.85f);
            F("_ReflectionStrength", 0.30f); F("_ReflectionRoughness", 0.15f);
            F("_DarkestBlack", 0.02f);
            // Keeps the existing splat smoothness if that is higher, but raises it to at least
            // 0.8.
            if (mat.HasProperty("_SplatSmoothness")) F("_SplatSmoothness", Math.Max(mat.GetFloat("_SplatSmoothness"), 0.8f));
            F("_SplatMetallic", 0f);
            log.Msg($"Claw material: '{SpecShader}' based on '{(best != null ? best.name : "shader only")}'");
            return mat;
        }

        /// <summary>
        /// Null until GetMaterial has built the URP/Lit material.
        /// </summary>
        public static Material MetalMaterial => _metalMat;

        public static Texture2D ClearTexture
        {
            get
            {
                if (_clear != null) return _clear;
                // Created lazily on first read: a 4×4 texture, fully transparent white, with a
                // single mip level.
                _clear = new Texture2D(4, 4, TextureFormat.RGBA32, 1, false) { name = "ClawClear", hideFlags = HideFlags.DontUnloadUnusedAsset };
                var px = new Color32[16];
                for (int i = 0; i < 16; i++) { px[i].r = 255; px[i].g = 255; px[i].b = 255; px[i].a = 0; }
                _clear.SetPixels32(px);
                _clear.Apply();
                return _clear;
            }
        }

        public static void OnSceneChanged()
        {
            _specTried = false;
        }

        public static Material GetMaterial(MelonLogger.Instance log)
        {
            // Retry path: a material already exists, but specular was not yet built or tried since
            // the last scene change.
            if (_mat != null && !_matSpecular && !_specTried && _baseBloodMat != null)
            {
                _specTried = true;
                Material spec = BuildSpecularBloodMaterial(log, _baseBloodMat);
                if (spec != null)
                {
                    spec.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _mat = spec; _matSpecular = true;
                }
            }
            // Once a material exists, later calls never search again, whether or not the specular
            // retry worked.
            if (_mat != null) return _mat;

            EnsureTextures(log);

            Material best = null; int bestScore = -1;
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null || m.shader.name != "Universal Render Pipeline/Lit") continue;
                int score = 0;
                if (m.IsKeywordEnabled("_NORMALMAP")) score += 2;
                if (m.IsKeywordEnabled("_METALLICSPECGLOSSMAP")) score += 2;
                if (m.IsKeywordEnabled("_EMISSION")) score--;
                // The search starts at −1 and needs a strictly higher score. A material with a
                // negative score, such as one that is transparent or alpha-tested, is never
                // chosen. If nothing scores 0 or more, a fresh URP/Lit material is used.
                if (m.IsKeywordEnabled("_ALPHATEST_ON") || m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")) score -= 5;
                if (score > bestScore) { bestScore = score; best = m; }
            }

            Material mat;
            if (best != null)
            {
                mat = new Material(best);
                log.Msg($"Claw material based on '{best.name}' (score {bestScore})");
            }
            else
            {
                var shader = Shader.Find("Universal Render Pipeline/Lit");
                // Returns null without setting _mat, so the next call repeats the whole search.
                if (shader == null) { log.Warning("URP/Lit not found; claws use default material"); return null; }
                mat = new Material(shader);
                log.Msg("Claw material: fresh URP/Lit");
            }

            mat.name = "Adamantium";
            mat.SetTexture("_BaseMap", _albedo); mat.SetTexture("_MainTex", _albedo);
            mat.SetTextureScale("_BaseMap", Vector2.one); mat.SetTextureOffset("_BaseMap", Vector2.zero);
            mat.SetColor("_BaseColor", Color.white); mat.SetColor("_Color", Color.white);
            mat.SetTexture("_MetallicGlossMap", _mask);
            mat.EnableKeyword("_METALLICSPECGLOSSMAP");
            mat.SetFloat("_Metallic", 1f);
            mat.SetFloat("_Smoothness", 1f);
            mat.SetFloat("_GlossMapScale", 1f);
            // A value of 0 tells URP to read smoothness from the metallic map's alpha, where
            // EnsureTextures stored it.
            mat.SetFloat("_SmoothnessTextureChannel", 0f);
            mat.SetTexture("_BumpMap", _normal); mat.EnableKeyword("_NORMALMAP"); mat.SetFloat("_BumpScale", 1f);
            mat.SetTexture("_OcclusionMap", Texture2D.whiteTexture); mat.SetFloat("_OcclusionStrength", 0f);
            mat.SetColor("_EmissionColor", Color.black); mat.DisableKeyword("_EMISSION");
            mat.SetFloat("_DetailAlbedoMapScale", 0f); mat.SetFloat("_DetailNormalMapScale", 0f);
            mat.SetFloat("_SpecularHighlights", 1f); mat.SetFloat("_EnvironmentReflections", 1f);
            mat.DisableKeyword("_SPECULARHIGHLIGHTS_OFF"); mat.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");

            // plain metal copy before the conversion
            _metalMat = new Material(mat) { name = "AdamantiumMetal", hideFlags = HideFlags.DontUnloadUnusedAsset };
            try
            {
                // Runs the game's conversion in place on mat. If it throws, mat stays URP/Lit and
                // the code below still uses it.
                Il2Cpp.ConvertURPMatToPaintCel.ConvertToPaintCel(mat);
                var s = new StringBuilder();
                foreach (string o in mat.GetTexturePropertyNames())
                {
                    var t = mat.GetTexture(o);
                    if (t != null) s.Append($" {o}={t.name}");
                }
                log.Msg($"Claw material converted to '{mat.shader.name}'; textures:{s}");
            }
            catch (Exception ex) { log.Warning("ConvertToPaintCel failed, blood may not show on the claws: " + ex.Message); }

            // Saved before the specular attempt, because the retry path in GetMaterial builds from
            // this material.
            _baseBloodMat = mat;
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Material specular = BuildSpecularBloodMaterial(log, mat);
            if (specular != null) { mat = specular; _matSpecular = true; }

            // Marked as tried even when the specular build failed. After that, only OnSceneChanged
            // allows another attempt.
            _specTried = true;
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _mat = mat;
            return mat;
        }
    }
}
