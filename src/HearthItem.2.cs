/*
 * Drives the visible state of a stove object. Update re-reads the chosen looks from StoveLooks
 * whenever that store's version changes. It then stretches the chimney pipe, moves its cap and
 * smoke to match, and, for the galley kind, shows splashboards and sets soot decals. LateUpdate
 * reads the fuel trigger's private fuel count by reflection, and that count alone switches the
 * stove's lights, sparks and coal material, all using one shared Perlin flicker factor. Every two
 * seconds Update also lifts food out of slots whose GRSlot kind refuses it. Most steps run inside
 * try blocks, so a failure is swallowed or logged rather than stopping the stove.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    public class HearthItem : MonoBehaviour
    {
        /// <summary>
        /// Index into HearthStovesPlugin.Kinds; the kind property converts it to and from the Kind
        /// object.
        /// </summary>
        public int kindIndex;
        /// <summary>
        /// Authored full-burn values. The pipe is scaled by chimney length over pipeMeshLength, and
        /// the cap sits at pipeBaseY plus that length. grateFull and insideFull are the lit
        /// intensities that the flicker multiplies.
        /// </summary>
        public float grateFull = 1f, pipeBaseY = 1f, pipeMeshLength = 1f, insideFull = 1f;
        public Transform pipe, cap, smoke;
        public Light inside, glow, grateLight;
        public StoveFuelTrigger fuel;
        public MeshRenderer[] coals;           // the coal strip in the fire tray
        public Color coalsFull;                // its full-burn glow
        public Material coalMat, ashMat;       // its two dressings: coal, and the ash left once the fire is out
        public ParticleSystem fire2;           // the sparks

        public HearthStovesPlugin.Kind kind
        {
            // Yields null when Kinds is missing or the index is out of range, so callers must
            // expect a null kind.
            get => HearthStovesPlugin.Kinds != null && kindIndex >= 0 && kindIndex < HearthStovesPlugin.Kinds.Length
                ? HearthStovesPlugin.Kinds[kindIndex] : null;
            // IndexOf stores -1 for a Kind not in the array, which the getter then reads back as
            // null; with no Kinds array the index becomes 0.
            set => kindIndex = HearthStovesPlugin.Kinds != null ? System.Array.IndexOf(HearthStovesPlugin.Kinds, value) : 0;
        }

        /// <summary>
        /// Reflection handle on StoveFuelTrigger's non-public currentFuel; if it is null,
        /// LateUpdate treats the stove as unlit.
        /// </summary>
        static readonly FieldInfo CurrentFuel = AccessTools.Field(typeof(StoveFuelTrigger), "currentFuel");

        /// <summary>
        /// The -1 values mean "not yet": the chimney is applied on the first Update, and the glow's
        /// authored intensity and the flicker seed are captured once on the first LateUpdate.
        /// </summary>
        float _applied = -1f, _glowFull = -1f, _seed = -1f;
        /// <summary>
        /// Whether the coals currently wear ash; compared against the burning state each frame to
        /// detect a change.
        /// </summary>
        bool _ash = true;
        /// <summary>
        /// Last StoveLooks.Version seen, so looks are re-read only after the store changes.
        /// </summary>
        int _looksSeen = -1;

        /// <summary>
        /// _len is the chimney length from the looks, defaulting to 1. _soot starts at -1 so that a
        /// first soot value of 0 still differs and gets applied.
        /// </summary>
        float _len = 1f, _soot = -1f;
        bool _back;
        /// <summary>
        /// Compared against "left", "right" and "both"; any other value shows no side splashboards.
        /// </summary>
        string _sides = "none";
        /// <summary>
        /// Soot renderers are found once, lazily, and share one reused property block.
        /// </summary>
        MeshRenderer[] _films; MaterialPropertyBlock _filmBlock;
        float _nextMisfit;
        Light[] _lights;
        /// <summary>
        /// Static, so only the first stove in the session logs its extra lights.
        /// </summary>
        static bool _lightsLogged;

        /// <summary>
        /// Chimney length is read for any kind that defines LookChimney; backboard, sides and soot
        /// are read only for the galley and only when LookBack exists.
        /// </summary>
        void ReadLooks()
        {
            var k = kind;
            if (k != null && k.LookChimney != null) _len = StoveLooks.Get<float>(this, k.LookChimney);
            if (k != HearthStovesPlugin.Galley || HearthStovesPlugin.LookBack == null) return;
            _back = StoveLooks.Get<bool>(this, HearthStovesPlugin.LookBack);
            _sides = StoveLooks.Get<string>(this, HearthStovesPlugin.LookSides) ?? "none";
            ApplySplashes();
            ApplySoot(Mathf.Clamp01(StoveLooks.Get<float>(this, HearthStovesPlugin.LookSoot)));
        }

        /// <summary>
        /// Cache key such as "Bleft" or "-none"; it starts null so the first call always applies.
        /// </summary>
        string _splashes;
        void ApplySplashes()
        {
            if (kind != HearthStovesPlugin.Galley) return;
            var want = (_back ? "B" : "-") + _sides;
            if (want == _splashes) return;
            _splashes = want;
            bool left = _sides == "left" || _sides == "both";
            bool right = _sides == "right" || _sides == "both";
            // Only direct children are visited. A splash_back_ name follows the backboard, a
            // splash_left_ name follows the left side, and any other splash_ child follows the
            // right side.
            foreach (Transform c in transform)
                if (c.name.StartsWith("splash_"))
                {
                    bool on = c.name.StartsWith("splash_back_") ? _back
                        : c.name.StartsWith("splash_left_") ? left : right;
                    if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
                }
        }

        // One white-on-transparent decal per splashboard; the look is a value
        // 0..1, and this turns it into opacity.
        void ApplySoot(float soot)
        {
            // Skips the work when the soot amount has not meaningfully changed.
            if (Mathf.Approximately(soot, _soot)) return;
            _soot = soot;
            if (_films == null)
            {
                var list = new List<MeshRenderer>();
                // Includes inactive children, so films on hidden splashboards are set too and show
                // correctly once shown.
                foreach (var m in GetComponentsInChildren<MeshRenderer>(true))
                    if (m.name == "galley_soot_front" || (m.name.StartsWith("splash_") && m.name.EndsWith("_soot"))) list.Add(m);
                _films = list.ToArray();
                _filmBlock = new MaterialPropertyBlock();
            }
            foreach (var f in _films)
            {
                if (f == null) continue;
                // The existing block is read first so other per-renderer properties survive the
                // colour change.
                f.GetPropertyBlock(_filmBlock);
                // Alpha is the soot amount, so 0.4 gives a 40% opaque white decal.
                _filmBlock.SetColor("_Color", new Color(1f, 1f, 1f, soot));
                f.SetPropertyBlock(_filmBlock);
                f.enabled = soot > 0.001f; // 0 is nothing, not a transparent face in the way of the light
            }
        }

        /// <summary>
        /// Adds every child MeshRenderer not already in LOD 0 to LOD 0, so the LOD group governs
        /// them with the authored ones. Renderers carrying cook or fuel triggers are left out.
        /// </summary>
        void Start()
        {
            try
            {
                var lod = GetComponent<LODGroup>();
                if (lod == null) return;
                var lods = lod.GetLODs();
                if (lods.Length == 0) return;
                // A LOD level with a null renderer array is treated as empty.
                var r = new List<Renderer>(lods[0].renderers ?? new Renderer[0]);
                foreach (var m in GetComponentsInChildren<MeshRenderer>(true))
                    if (!r.Contains(m) && m.GetComponent<StoveCookTrigger>() == null && m.GetComponent<StoveFuelTrigger>() == null)
                        r.Add(m);
                lods[0].renderers = r.ToArray();
                lod.SetLODs(lods);
            }
            catch (System.Exception) { } // cosmetics only - never what stops the stove assembling
        }

        void Update()
        {
            if (_looksSeen != StoveLooks.Version) { _looksSeen = StoveLooks.Version; try { ReadLooks(); } catch (System.Exception) { } }
            float want = _len;
            // Pipe and cap are touched only when the length changed, not every frame.
            if (!Mathf.Approximately(want, _applied))
            {
                _applied = want;
                // For example, a length of 1.5 on a 0.5-long mesh gives a y scale of 3.
                if (pipe != null) { var s = pipe.localScale; s.y = want / pipeMeshLength; pipe.localScale = s; }
                if (cap != null)
                {
                    // The cap rides on the pipe's top, and the smoke sits 0.07 above the cap.
                    var p = cap.localPosition; p.y = pipeBaseY + want; cap.localPosition = p;
                    if (smoke != null) smoke.localPosition = new Vector3(p.x, p.y + 0.07f, p.z);
                }
            }
            // Every two seconds, food in a slot it does not fit is lifted out.
            if (Time.time >= _nextMisfit) { _nextMisfit = Time.time + 2f; try { LiftMisfits(); ApplySplashes(); } catch (System.Exception) { } }
        }

        // The fire's lights burn, with a little flicker, only while there is fuel.
        void LateUpdate()
        {
            if (inside == null) return;
            // Each stove draws its own seed so stoves do not flicker in step.
            if (_seed < 0f) _seed = Random.Range(0f, 100f);
            if (_glowFull < 0f && glow != null) _glowFull = glow.intensity;
            bool burning = false;
            // Fuel only, never heat: a stove with no fuel is cold.
            try { burning = fuel != null && CurrentFuel != null && (int)CurrentFuel.GetValue(fuel) > 0; } catch (System.Exception) { burning = false; }
            // A slow and a fast noise layer keep f near 0.86 to 1.02, so the fire never dims below
            // about 86%.
            float f = 0.86f + 0.10f * Mathf.PerlinNoise(Time.time * 1.7f, _seed) + 0.06f * Mathf.PerlinNoise(Time.time * 9f, _seed + 7f);
            inside.intensity = burning ? insideFull * f : 0f;
            if (inside.enabled != burning) inside.enabled = burning;
            if (glow != null) { glow.intensity = burning ? _glowFull * f : 0f; glow.enabled = burning; }
            if (grateLight != null)
            {
                grateLight.intensity = burning ? grateFull * f : 0f;
                if (grateLight.enabled != burning) grateLight.enabled = burning;
            }
            // Any other light in the stove follows the fire too; the first
            // stove to find them logs one entry per light.
            if (_lights == null)
            {
                // Gathered once, including inactive lights; lights added to the stove later are
                // not picked up.
                _lights = GetComponentsInChildren<Light>(true);
                if (!_lightsLogged)
                {
                    _lightsLogged = true;
                    var names = new List<string>();
                    foreach (var l in _lights)
                        if (l != null && l != inside && l != glow && l != grateLight)
                            names.Add(l.name + " (" + l.type + ", " + l.intensity.ToString("0.##")
                                + ", range " + l.range.ToString("0.#") + ", shadows " + l.shadows + ")");
                    BetterStovesPlugin.Log.LogInfo("Hearth stoves: lights on the " + (kind != null ? kind.name : "stove")
                        + " besides its fire and glow: " + (names.Count == 0 ? "none" : string.Join(", ", names.ToArray()))
                        + " - all burn only while it is lit.");
                }
            }
            // The three managed lights are excluded here because they were set above.
            foreach (var l in _lights) if (l != null && l != inside && l != glow && l != grateLight && l.enabled != burning) l.enabled = burning;
            // The sparks are switched off while cold.
            if (fire2 != null) { var em = fire2.emission; if (em.enabled != burning) em.enabled = burning; }
            // The coals wear what the grate holds: ember glow while the fire is
            // in, pale ash once it has gone out.
            if (coals != null && coals.Length > 0)
            {
                // Swaps material when the stored ash state disagrees with burning, or when the
                // first coal shows the wrong material, e.g. after something else changed it.
                if (_ash == burning || (coals[0] != null && coals[0].sharedMaterial != (burning ? coalMat : ashMat)))
                {
                    _ash = !burning;
                    foreach (var r in coals)
                        if (r != null) { r.enabled = true; if (coalMat != null && ashMat != null) r.sharedMaterial = burning ? coalMat : ashMat; }
                }
                // Maps f from 0.86 to 1.02 onto 0.7 to 1.1 of coalsFull. coalMat is a shared
                // material, so this tints every renderer using it.
                if (burning && coalMat != null) coalMat.SetColor("_EmissionColor", coalsFull * (0.7f + 0.4f * ((f - 0.86f) / 0.16f)));
            }
        }

        // Every slot of this stove is checked, and food that is not welcome
        // there is put back on top, beside the grate.
        void LiftMisfits()
        {
            // The slots are the stove's StoveCookTriggers; a stove without them is skipped.
            var stove = GetComponent<ShipItemStove>();
            if (stove == null || stove.slots == null) return;
            foreach (var trigger in stove.slots)
            {
                if (trigger == null || trigger.currentFood == null) continue;
                var slot = trigger.GetComponent<GRSlot>();
                // Slots with no GRSlot are unrestricted, and food that GRSlot.Allows permits stays
                // put.
                if (slot == null || GRSlot.Allows(slot.kind, trigger.currentFood)) continue;
                var food = trigger.currentFood;
                try
                {
                    // The food is released from the cooker before being moved, so the slot no
                    // longer holds it.
                    food.TakeOutOfCooker();
                    // Just above the eye grill, else above the stove.
                    Transform anchor = null;
                    // The first slot of kind EyeGrill is the drop point.
                    foreach (var other in stove.slots)
                    {
                        var os = other != null ? other.GetComponent<GRSlot>() : null;
                        if (os != null && os.kind == GRSlot.Kind.EyeGrill) { anchor = other.transform; break; }
                    }
                    // Either 0.25 above the eye grill, or 1.3 up in the stove's own space.
                    food.transform.position = (anchor != null ? anchor.position + Vector3.up * 0.25f : transform.TransformPoint(new Vector3(0f, 1.3f, 0f)));
                    food.transform.rotation = transform.rotation;
                    var item = food.GetComponent<ShipItem>();
                    if (item != null && item.itemRigidbodyC != null)
                    {
                        // On a boat its body is put back on the boat's walk collider, else it follows the item.
                        if (item.currentActualBoat != null) item.itemRigidbodyC.ForceRigidbodyToWalkCol();
                        else { item.itemRigidbodyC.transform.position = food.transform.position; item.itemRigidbodyC.transform.rotation = food.transform.rotation; }
                    }
                    HearthStovesPlugin.Log.LogInfo("Hearth stoves: '" + food.name + "' was in the " + slot.kind
                        + " place, which is not for it - lifted onto the top.");
                }
                catch (System.Exception e) { HearthStovesPlugin.Log.LogWarning("Hearth stoves (lift): " + e.Message); }
            }
        }
    }
}
