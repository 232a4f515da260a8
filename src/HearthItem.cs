using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    /// <summary>
    /// What every hearth stove carries: which kind it is, the chimney height from the looks, the galley's splash plates and
    /// soot, the fire's lights, coals and particles that follow the fuel, and lifting food out of slots not meant for it.
    /// </summary>
    public class HearthItem : MonoBehaviour
    {
        /// <summary>Every enabled hearth stove.</summary>
        internal static readonly List<HearthItem> All = new List<HearthItem>();
        public int kindIndex;                    // into HearthStovesPlugin.Kinds
        public float grateFull = 1f;
        public Transform pipe;
        public Transform cap;
        public float pipeBaseY = 1f;
        public float pipeMeshLength = 1f;        // the pipe mesh's own height in local units
        public Transform smoke;                  // rides the cap
        public Light inside;
        public Light glow;
        public Light grateLight;
        public float insideFull = 1f;
        public StoveFuelTrigger fuel;            // the lit state comes straight from the stove's own fuel trigger
        public MeshRenderer[] coals;             // swapped between the coal and the ash material with the lit state
        public Color coalsFull;                  // their emission at full
        public Material coalMat;
        public Material ashMat;
        public ParticleSystem fire2;             // the fire's second particle system - its emission cut while the stove is out
        private float _nextMisfit;
        private float _applied = -1f;
        private float _glowFull = -1f;
        private float _seed = -1f;
        private bool _ash = true;
        private int _looksSeen = -1;
        private float _len = 1f;
        private float _soot = -1f;
        private string _sides = "none";
        private Light[] _lights;                 // every light on the stove
        private static bool _lightsLogged;       // the other lights are logged once
        private string _splashes;
        private bool _back;                      // looks: the back splash is wanted

        public HearthStovesPlugin.Kind kind
        {
            get
            {
                // Null when there is no Kinds list or the index is outside it, so every caller
                // must handle a null kind.
                return HearthStovesPlugin.Kinds == null || kindIndex < 0 || kindIndex >= HearthStovesPlugin.Kinds.Length
                    ? null : HearthStovesPlugin.Kinds[kindIndex];
            }
            // A kind not found in Kinds stores -1, which the getter turns back into null. With no
            // Kinds list the index becomes 0.
            set { kindIndex = HearthStovesPlugin.Kinds != null ? Array.IndexOf(HearthStovesPlugin.Kinds, value) : 0; }
        }
        /// <summary>
        /// Reads the trigger's non-public currentFuel field. The stove counts as lit while that
        /// value is above zero.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoveFuelTrigger, int> CurrentFuel
            = AccessTools.FieldRefAccess<StoveFuelTrigger, int>("currentFuel");
        private MeshRenderer[] _films;
        private MaterialPropertyBlock _filmBlock;
        /// <summary>
        /// The check keeps a stove from being listed twice.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void ReadLooks()
        {
            HearthStovesPlugin.Kind k = kind;
            // With no chimney look, _len keeps its last value, so the chimney does not change.
            if (k != null && k.LookChimney != null) _len = StoveLooks.Get<float>(this, k.LookChimney);
            // Splashes and soot apply only to the galley. Without a back-splash look, sides and
            // soot are never read.
            if (!ReferenceEquals(k, HearthStovesPlugin.Galley) || HearthStovesPlugin.LookBack == null) return;
            _back = StoveLooks.Get<bool>(this, HearthStovesPlugin.LookBack);
            _sides = StoveLooks.Get<string>(this, HearthStovesPlugin.LookSides) ?? "none";
            ApplySplashes();
            // Clamped to 0..1 because the strength is used as an alpha.
            ApplySoot(Mathf.Clamp01(StoveLooks.Get<float>(this, HearthStovesPlugin.LookSoot)));
        }
        private void ApplySplashes()
        {
            if (!ReferenceEquals(kind, HearthStovesPlugin.Galley)) return;
            // The key joins both settings. For example, back on with sides "left" gives "Bleft".
            // _splashes starts null, so the first call always applies.
            string want = (_back ? "B" : "-") + _sides;                      // only when it changes - this runs every couple of seconds
            if (want == _splashes) return;
            _splashes = want;
            // Any sides value other than left, right or both hides both side plates.
            bool left = _sides == "left" || _sides == "both", right = _sides == "right" || _sides == "both";
            foreach (Transform ch in transform)
            {
                if (!ch.name.StartsWith("splash_")) continue;
                // Only direct children are visited. A splash_ child that is neither back nor left
                // follows the right-hand setting, and splash soot films are toggled along with
                // their plates.
                bool on = ch.name.StartsWith("splash_back_") ? _back
                    : ch.name.StartsWith("splash_left_") ? left : right;
                if (ch.gameObject.activeSelf != on) ch.gameObject.SetActive(on);
            }
        }

        /// <summary>Fades the galley's soot films to the strength the looks ask for.</summary>
        private void ApplySoot(float strength)
        {
            // _soot starts at -1, so the first clamped strength always applies.
            if (Mathf.Approximately(strength, _soot)) return;
            _soot = strength;
            // Films are gathered once, inactive ones included. Renderers added later are never
            // faded.
            if (_films == null)
            {
                List<MeshRenderer> list = new List<MeshRenderer>();
                foreach (MeshRenderer m in GetComponentsInChildren<MeshRenderer>(true))
                    if (m.name == "galley_soot_front" || (m.name.StartsWith("splash_") && m.name.EndsWith("_soot"))) list.Add(m);
                _films = list.ToArray();
                _filmBlock = new MaterialPropertyBlock();
            }
            foreach (MeshRenderer m in _films)
            {
                if (m == null) continue;
                // Reading the block first keeps any other properties already set on the renderer.
                // One block is reused for every film.
                m.GetPropertyBlock(_filmBlock);
                _filmBlock.SetColor("_Color", new Color(1f, 1f, 1f, strength));
                m.SetPropertyBlock(_filmBlock);
                // Near zero, the film is hidden instead of drawn fully transparent.
                m.enabled = strength > 0.001f;
            }
        }

        void Start()
        {
            // the stove's own renderers, bar its cook and fuel triggers, join the first LOD
            try
            {
                // Without a LOD group or any LODs, the renderers stay as they are. Every failure
                // here is swallowed.
                LODGroup lod = GetComponent<LODGroup>();
                if (lod == null) return;
                LOD[] lods = lod.GetLODs();
                if (lods.Length == 0) return;
                List<Renderer> first = new List<Renderer>(lods[0].renderers ?? new Renderer[0]);
                // Inactive renderers are included. Any renderer carrying a cook or fuel trigger is
                // kept out of the first LOD.
                foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true))
                    if (!first.Contains(mr) && mr.GetComponent<StoveCookTrigger>() == null && mr.GetComponent<StoveFuelTrigger>() == null)
                        first.Add(mr);
                lods[0].renderers = first.ToArray();
                lod.SetLODs(lods);
            }
            catch (Exception) { }
        }

        void Update()
        {
            // Looks are reread only when StoveLooks.Version moves. _looksSeen starts at -1, so the
            // first frame reads them.
            if (_looksSeen != StoveLooks.Version)
            {
                _looksSeen = StoveLooks.Version;
                try { ReadLooks(); } catch (Exception) { }
            }
            float len = _len;
            // _applied starts at -1, so the chimney is laid out on the first frame.
            if (!Mathf.Approximately(len, _applied))
            {
                _applied = len;
                // The y scale is the wanted length over the mesh's own length. For example, len
                // 1.5 with pipeMeshLength 0.5 gives a scale of 3.
                if (pipe != null) { Vector3 ls = pipe.localScale; ls.y = len / pipeMeshLength; pipe.localScale = ls; }
                // The cap sits on top of the scaled pipe: pipeBaseY 1 with len 1.5 puts it at 2.5,
                // and the smoke 0.07 above that.
                if (cap != null) { Vector3 p = cap.localPosition; p.y = pipeBaseY + len; cap.localPosition = p; if (smoke != null) smoke.localPosition = new Vector3(p.x, p.y + 0.07f, p.z); }
            }
            if (Time.time >= _nextMisfit)
            {
                // _nextMisfit starts at 0, so the first frame checks. After that the check runs
                // every 2 seconds.
                _nextMisfit = Time.time + 2f;
                try { LiftMisfits(); ApplySplashes(); }
                catch (Exception) { }
            }
        }

        void LateUpdate()
        {
            // Without the inside light nothing below runs: no other lights, particles or coals.
            if (inside == null) return;
            // Each stove picks its own seed, so stoves do not flicker in step.
            if (_seed < 0f) _seed = UnityEngine.Random.Range(0f, 100f);
            // The glow's authored intensity is captured once, before this method first scales it.
            if (_glowFull < 0f && glow != null) _glowFull = glow.intensity;
            bool on;
            // If the field cannot be read, the stove counts as out.
            try { on = fuel != null && CurrentFuel(fuel) > 0; }
            catch (Exception) { on = false; }
            // the live flicker: two perlins at two speeds, a slow swell plus a quick tremor
            float f = 0.86f + 0.10f * Mathf.PerlinNoise(Time.time * 1.7f, _seed) + 0.06f * Mathf.PerlinNoise(Time.time * 9f, _seed + 7f);
            // f stays roughly between 0.86 and 1.02. For example, both noises at 0.5 give 0.86 +
            // 0.05 + 0.03 = 0.94.
            inside.intensity = on ? insideFull * f : 0f;
            if (inside.enabled != on) inside.enabled = on;
            if (glow != null) { glow.intensity = on ? _glowFull * f : 0f; glow.enabled = on; }
            if (grateLight != null) { grateLight.intensity = on ? grateFull * f : 0f; if (grateLight.enabled != on) grateLight.enabled = on; }
            // every other light on the stove burns only while it is lit; what they are is logged once
            if (_lights == null)
            {
                // Gathered once, inactive lights included. The fire, glow and grate lights in the
                // list are skipped below.
                _lights = GetComponentsInChildren<Light>(true);
                if (!_lightsLogged)
                {
                    // The flag is static, so only the first stove of any kind to get here writes
                    // the log line.
                    _lightsLogged = true;
                    List<string> notInside = new List<string>();
                    foreach (Light l in _lights) if (l != null && l != inside && l != glow && l != grateLight) notInside.Add(l.name + " (" + l.type + ", " + l.intensity.ToString("0.##") + ", range " + l.range.ToString("0.#") + ", shadows " + l.shadows + ")");
                    BetterStovesPlugin.Log.LogInfo("Hearth stoves: lights on the " + (kind != null ? kind.name : "stove") + " besides its fire and glow: " + (notInside.Count == 0 ? "none" : string.Join(", ", notInside.ToArray())) + " - all burn only while it is lit.");
                }
            }
            foreach (Light l in _lights) if (l != null && l != inside && l != glow && l != grateLight && l.enabled != on) l.enabled = on;
            // the fire's second particle system has its emission cut with the light
            if (fire2 != null) { ParticleSystem.EmissionModule em = fire2.emission; if (em.enabled != on) em.enabled = on; }
            if (coals != null && coals.Length > 0)
            {
                // The swap runs when the lit state differs from _ash, or when the first coal's
                // material does not match that state. _ash starts true, so a first lit frame
                // always swaps.
                if (_ash == on || (coals[0] != null && coals[0].sharedMaterial != (on ? coalMat : ashMat)))
                {
                    _ash = !on;
                    foreach (MeshRenderer m in coals)
                    {
                        if (m == null) continue;
                        m.enabled = true;
                        // If either material is missing, the coals are only switched on and keep
                        // their current material.
                        if (coalMat != null && ashMat != null) m.sharedMaterial = on ? coalMat : ashMat;
                    }
                }
                // Maps f from 0.86..1.02 to 0.7..1.1, so f 0.94 gives 0.9. coalMat is a shared
                // material, so this tints every renderer that uses it.
                if (on && coalMat != null)
                    coalMat.SetColor("_EmissionColor", coalsFull * (0.7f + 0.4f * (f - 0.86f) / 0.16f));   // the same flicker on the coal material
            }
        }

        /// <summary>
        /// Lifts food out of a slot whose kind does not allow it and sets it above the stove's eye grill (or above the stove
        /// when it has none).
        /// </summary>
        private void LiftMisfits()
        {
            ShipItemStove st = GetComponent<ShipItemStove>();
            // A stove with no slot list has nothing to check.
            if (st == null || st.slots == null) return;
            foreach (StoveCookTrigger t in st.slots)
            {
                if (t == null || t.currentFood == null) continue;
                GRSlot gr = t.GetComponent<GRSlot>();
                // Slots without a GRSlot, and food the slot allows, are left alone.
                if (gr == null || GRSlot.Allows(gr.kind, t.currentFood)) continue;
                CookableFood f = t.currentFood;
                try
                {
                    // The food leaves the cooker before it is moved.
                    f.TakeOutOfCooker();
                    Transform place = null;
                    // The first eye-grill slot in slot order is used. The food goes 0.25 above it,
                    // or 1.3 above the stove's origin when there is none.
                    foreach (StoveCookTrigger x in st.slots)
                    {
                        GRSlot xs = x != null ? x.GetComponent<GRSlot>() : null;
                        if (xs != null && xs.kind == GRSlot.Kind.EyeGrill) { place = x.transform; break; }
                    }
                    f.transform.position = place != null ? place.position + Vector3.up * 0.25f
                        : transform.TransformPoint(new Vector3(0f, 1.3f, 0f));
                    f.transform.rotation = transform.rotation;
                    ShipItem item = f.GetComponent<ShipItem>();
                    if (item != null && item.itemRigidbodyC != null)
                    {
                        // On a boat the rigidbody is handed to ForceRigidbodyToWalkCol. Otherwise
                        // its transform is set to match the food directly.
                        if (item.currentActualBoat != null) item.itemRigidbodyC.ForceRigidbodyToWalkCol();
                        else { item.itemRigidbodyC.transform.position = f.transform.position; item.itemRigidbodyC.transform.rotation = f.transform.rotation; }
                    }
                    HearthStovesPlugin.Log.LogInfo("Hearth stoves: '" + f.name + "' was in the " + gr.kind + " place, which is not for it - lifted onto the top.");
                }
                catch (Exception e) { HearthStovesPlugin.Log.LogWarning("Hearth stoves (lift): " + e.Message); }
            }
        }
    }
}
