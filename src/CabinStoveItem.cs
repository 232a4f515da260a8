/*
 * Drives one cabin stove: it reshapes the chimney, animates the fire and can write diagnostic
 * reports to the log. Start first launches the optional report and the physics coroutine, then
 * adds the model's child meshes to the first LOD. Each Update re-reads the look settings only when
 * StoveLooks.Version changes, and calls Apply when the chimney length differs from the last
 * applied value. LateUpdate flickers the inside light, the glow light and the coal emission from a
 * per-stove Perlin seed. Static counters cap the number of reports across all stoves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterStoves
{
    public class CabinStoveItem : MonoBehaviour
    {
        public Transform pipe;
        public Transform cap;
        public Transform smoke;
        public Light inside;
        public Light glow;
        public MeshRenderer[] coals;
        public Color coalsFull;

        /// <summary>
        /// Chimney length in local units. Apply scales the pipe to length / pipeMeshLength and sets
        /// the cap at pipeBaseY + length.
        /// </summary>
        public float length = 0.8f;
        public float pipeBaseY = 1.01f;
        public float pipeMeshLength = 1f;

        public float insideFull = 1.7f;
        /// <summary>
        /// The -1 values mean "not yet set". _applied forces Apply on the first Update, _glowFull
        /// is captured in the first LateUpdate and _seed is picked once.
        /// </summary>
        float _applied = -1f, _glowFull = -1f, _seed = -1f;
        Material _coalsOwn;
        int _looksSeen = -1;
        /// <summary>
        /// Static, so shared by every stove: at most three appearance reports per session.
        /// </summary>
        static int _reported = 0;

        void Start()
        {
            if (_reported < 3 && CabinStovePlugin.ReportShapes != null && CabinStovePlugin.ReportShapes.Value)
            {
                _reported++;
                StartCoroutine(Report());
            }

            // Both coroutines start before the LOD block, so its early returns cannot skip them.
            StartCoroutine(MatchStockPhysics());

            // The model is built from parts, so every mesh it is made of goes on
            // the first LOD beside what stock already lists there.
            try
            {
                var lod = GetComponent<LODGroup>();
                if (lod == null) return;
                LOD[] lods = lod.GetLODs();
                if (lods.Length == 0) return;
                // A null renderer list is treated as empty.
                var keep = new List<Renderer>(lods[0].renderers ?? new Renderer[0]);
                // Only the model's own renderers, never the cooking or fuel triggers.
                foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
                    if (!keep.Contains(mr) && mr.GetComponent<StoveCookTrigger>() == null && mr.GetComponent<StoveFuelTrigger>() == null) keep.Add(mr);
                // LOD is a struct that GetLODs hands back in an array, so the edited array must go
                // back through SetLODs to take effect.
                lods[0].renderers = keep.ToArray();
                lod.SetLODs(lods);
            }
            catch (Exception) { }
        }

        // Once the physics body exists and is free, it is given
        // ContinuousSpeculative collision detection.
        System.Collections.IEnumerator MatchStockPhysics()
        {
            var item = GetComponent<ShipItem>();
            // Polls for up to 300 frames until the game's rigidbody exists, then gives up
            // silently.
            for (int i = 0; i < 300; i++)
            {
                // The wait sits outside the try because C# forbids yield return inside a try that
                // has a catch.
                yield return null;
                try
                {
                    if (item == null) yield break;
                    var rb = item.itemRigidbodyC != null ? item.itemRigidbodyC.GetComponent<Rigidbody>() : null;
                    if (rb == null) continue;
                    // A kinematic body is left alone, but the loop still ends, so the mode is
                    // never set later.
                    if (!rb.isKinematic) rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                    yield break;
                }
                catch (Exception) { yield break; }
            }
        }

        // Once more shortly after being put down.
        internal void ReportDrop()
        {
            // The static cap allows four drops across all stoves, and each drop logs two reports.
            if (_dropsReported >= 4 || CabinStovePlugin.ReportShapes == null || !CabinStovePlugin.ReportShapes.Value) return;
            _dropsReported++;
            StartCoroutine(Report(1f, "1 s after being put down"));
            StartCoroutine(Report(3f, "3 s after being put down"));
        }

        static int _dropsReported = 0;

        IEnumerator Report() { return Report(3f, "3 s after appearing"); }

        IEnumerator Report(float after, string when)
        {
            yield return new WaitForSeconds(after);
            try
            {
                var item = GetComponent<ShipItem>();
                // Starts as an empty box at the stove's position. The first mesh replaces it
                // outright, so the origin is not included unless no mesh exists.
                var pic = new Bounds(transform.position, Vector3.zero);
                bool any = false;
                foreach (var r in GetComponentsInChildren<Renderer>())
                {
                    // Only the meshes are drawn.
                    if (!(r is MeshRenderer)) continue;
                    if (!any) { pic = r.bounds; any = true; } else pic.Encapsulate(r.bounds);
                }

                // Every collider here that is not part of the cooking or fuel
                // triggers, and where each one is.
                string hit = "";
                foreach (var c in GetComponentsInChildren<Collider>())
                {
                    // GetComponentInParent also checks the collider's own object, so trigger
                    // colliders and everything under them are skipped.
                    if (c.GetComponentInParent<StoveCookTrigger>() != null || c.GetComponentInParent<StoveFuelTrigger>() != null) continue;
                    hit += " [" + c.GetType().Name + (c.transform != transform ? " on " + c.name : "")
                        + (c.isTrigger ? " trigger" : "") + " centre " + c.bounds.center.ToString("F2")
                        + " size " + c.bounds.size.ToString("F2") + "]";
                }

                // The physics body the game itself uses, and the shapes under it.
                string body = "no physics body";
                if (item != null && item.itemRigidbodyC != null)
                {
                    Transform a = item.itemRigidbodyC.transform;
                    Rigidbody rbb = item.itemRigidbodyC.GetComponent<Rigidbody>();
                    body = "physics body " + (a.position - transform.position).magnitude.ToString("0.00") + " m from the stove"
                        + (rbb != null ? ", mass " + rbb.mass.ToString("0.0")
                            + (rbb.isKinematic ? ", held still" : ", free, moving " + rbb.velocity.magnitude.ToString("0.00") + " m/s, turning " + rbb.angularVelocity.magnitude.ToString("0.0") + "/s")
                          : "")
                        + ", shapes:";
                    foreach (var c in item.itemRigidbodyC.GetComponentsInChildren<Collider>())
                        body += " [" + c.GetType().Name + (c.transform != a ? " on " + c.name : "")
                            + (c.isTrigger ? " trigger" : "") + " size " + c.bounds.size.ToString("F2") + "]";
                }

                CabinStovePlugin.Log.LogInfo("Cabin Stove: '" + name + "' " + when + ", "
                    + (item != null && item.sold ? "sold" : "for sale") + (item != null && item.nailed ? ", nailed" : "")
                    + ", layer " + gameObject.layer
                    + ", picture centre " + pic.center.ToString("F2") + " size " + pic.size.ToString("F2")
                    + ", pointing shapes:" + hit + "; " + body
                    + "; stove at " + transform.position.ToString("F2") + ", scale " + transform.lossyScale.ToString("F2") + ".");
            }
            catch (Exception e) { CabinStovePlugin.Log.LogInfo("Cabin Stove: report - " + e.Message); }
        }

        void Update()
        {
            // Read only when the look has changed. A look that cannot be read
            // leaves the stove as it is.
            if (_looksSeen != StoveLooks.Version && CabinStovePlugin.LookChimney != null)
            {
                _looksSeen = StoveLooks.Version;
                // If one Get throws, the settings after it are skipped. The version is already
                // recorded, so they wait for the next look change.
                try
                {
                    length = StoveLooks.Get<float>(this, CabinStovePlugin.LookChimney);
                    CabinStovePlugin.DressPane(transform, StoveLooks.Get<string>(this, CabinStovePlugin.LookGlass));
                    BetterStovesPlugin.ShowPiece(transform, "cabin_rail", StoveLooks.Get<bool>(this, CabinStovePlugin.LookRail));
                }
                catch (Exception) { }
            }

            // Approximately keeps float noise from reapplying the length every frame. A length set
            // directly by other code is also picked up here.
            if (!Mathf.Approximately(length, _applied)) Apply();
        }

        void LateUpdate()
        {
            if (inside == null) return;
            if (_seed < 0f) _seed = UnityEngine.Random.Range(0f, 100f);
            // The coals of every stove share one material, so each stove's coals get a copy of their own for their glow.
            if (_coalsOwn == null && coals != null && coals.Length > 0 && coals[0] != null) { _coalsOwn = new Material(coals[0].sharedMaterial); foreach (var c in coals) if (c != null) c.sharedMaterial = _coalsOwn; }
            // Whatever intensity the glow light has on its first frame is treated as full.
            if (_glowFull < 0f && glow != null) _glowFull = glow.intensity;

            // The lit state comes from the intensity other code last set. A lit light stays above
            // zero here and an unlit one stays at zero, so only outside changes switch it.
            bool lit = inside.intensity > 0.001f;
            // A candle, not a hearth: quick in and out, and a quicker beat on top.
            float flicker = 0.86f
                + 0.10f * Mathf.PerlinNoise(Time.time * 1.7f, _seed)
                + 0.06f * Mathf.PerlinNoise(Time.time * 9f, _seed + 7f);

            inside.intensity = lit ? insideFull * flicker : 0f;
            if (glow != null)
            {
                glow.intensity = lit ? _glowFull * flicker : 0f;
                glow.enabled = lit;
            }

            if (coals != null && coals.Length > 0)
            {
                foreach (var c in coals) if (c != null) c.enabled = lit;
                if (lit && coals[0] != null)
                    coals[0].sharedMaterial.SetColor("_EmissionColor", coalsFull * (0.7f + 0.4f * (flicker - 0.86f) / 0.16f));
            }
        }

        void Apply()
        {
            // Recorded first, so Update sees the length as applied even when the pipe or cap is
            // missing.
            _applied = length;
            if (pipe != null)
            {
                var s = pipe.localScale;
                // With length 0.8 and pipeMeshLength 1, the y scale becomes 0.8. The cap then sits
                // at 1.01 + 0.8 = 1.81.
                s.y = length / pipeMeshLength;
                pipe.localScale = s;
            }
            if (cap != null)
            {
                var p = cap.localPosition;
                p.y = pipeBaseY + length;
                cap.localPosition = p;
                // Smoke follows the cap, 0.07 above it with the same x and z. It is only moved
                // when a cap exists.
                if (smoke != null) smoke.localPosition = new Vector3(p.x, p.y + 0.07f, p.z);
            }
        }
    }
}
