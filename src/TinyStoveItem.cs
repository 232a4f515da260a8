/*
 * Keeps a tiny stove item's look and physics in line with its settings. Start may schedule a shape
 * report, starts a coroutine that waits for the item's rigidbody, and widens the first LOD level
 * to the other mesh renderers, leaving out those carrying cook or fuel trigger components. Each
 * Update rereads chimney length, glass and rail when StoveLooks.Version changes. It re-stretches
 * the pipe through Apply when the length moves, and scales the glow to the inside light. Report
 * and ReportDrop only write diagnostics to the plugin log.
 */
using BepInEx.Logging;
using System.Collections;
#pragma warning disable CS0618
using System.Collections.Generic;
#pragma warning restore CS0618
using UnityEngine;

namespace BetterStoves
{
    public class TinyStoveItem : MonoBehaviour
    {
        /// <summary>
        /// Apply changes only the y scale; x and z keep their values.
        /// </summary>
        public Transform pipe;
        public Transform cap;
        /// <summary>
        /// The smoke: moved with the cap when the pipe is stretched, or it would
        /// sit where the old cap was.
        /// </summary>
        public Transform smoke;
        /// <summary>
        /// Light whose intensity drives the glow; at 1.5 or more the glow is at full strength.
        /// </summary>
        public Light inside;
        /// <summary>the stove's own glow, dimmed to the fire.</summary>
        public Light glow;
        /// <summary>the length the pipe is stretched to.</summary>
        public float length = 0.6f;
        /// <summary>where the pipe's cap is when the pipe isn't stretched.</summary>
        public float pipeBaseY = 0.529f;
        /// <summary>
        /// Pipe height at a y scale of 1; Apply divides length by it, so the default 0.6 gives a
        /// scale of about 0.923.
        /// </summary>
        public float pipeMeshLength = 0.65f;
        /// <summary>
        /// Length last applied; -1 makes the first Update call Apply for any usual length.
        /// </summary>
        private float _applied = -1f;
        /// <summary>
        /// Glow intensity seen on the first Update with both lights set, kept as full brightness;
        /// -1 means not yet captured.
        /// </summary>
        private float _glowFull = -1f;
        /// <summary>
        /// Last StoveLooks.Version read; -1 forces a read on the first Update unless Version is
        /// itself -1.
        /// </summary>
        private int _looksSeen = -1;

        /// <summary>
        /// Static, so shared by every stove: Start reports stop after three and dropped reports
        /// after four, across all instances.
        /// </summary>
        private static int _reported, _dropsReported;

        private void Start()
        {
            if (_reported < 3 && TinyStovePlugin.ReportShapes != null && TinyStovePlugin.ReportShapes.Value)
            {
                _reported++;
                StartCoroutine(Report());
            }
            // Runs whether or not reporting is on.
            StartCoroutine(MatchStockPhysics());
            try
            {
                // Any failure in the LOD change is swallowed and leaves the remaining steps
                // undone.
                LODGroup group = GetComponent<LODGroup>();
                if (group == null)
                {
                    return;
                }
                LOD[] lods = group.GetLODs();
                if (lods.Length == 0)
                {
                    return;
                }
                // Starts from LOD 0's own renderers, treating a null list as empty, and adds every
                // other mesh renderer in the hierarchy, inactive ones included, so they are drawn
                // at the closest level.
                List<Renderer> keep = new List<Renderer>(lods[0].renderers ?? new Renderer[0]);
                foreach (MeshRenderer mesh in GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!keep.Contains(mesh) && mesh.GetComponent<StoveCookTrigger>() == null
                        && mesh.GetComponent<StoveFuelTrigger>() == null)
                    {
                        keep.Add(mesh);
                    }
                }
                // LOD is a struct held in the returned array, so the edit only reaches the group
                // through SetLODs.
                lods[0].renderers = keep.ToArray();
                group.SetLODs(lods);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Waits for the item's physics body, a few frames at most, and gives a
        /// non-kinematic one continuous dynamic collision detection.
        /// </summary>
        private IEnumerator MatchStockPhysics()
        {
            ShipItem item = GetComponent<ShipItem>();
            // Tries for up to 300 frames, yielding before each try; a missing body means trying
            // again next frame, while a found one, kinematic or not, ends the loop.
            for (int i = 0; i < 300; i++)
            {
                yield return null;
                try
                {
                    if (item == null)
                    {
                        yield break;
                    }
                    Rigidbody body = item.itemRigidbodyC != null ? item.itemRigidbodyC.GetComponent<Rigidbody>() : null;
                    if (body == null)
                    {
                        continue;
                    }
                    // A kinematic body keeps its detection mode.
                    if (!body.isKinematic)
                    {
                        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                    }
                    yield break;
                }
                catch (System.Exception) { yield break; }
            }
        }

        /// <summary>
        /// Reports the stove's shapes again after it has been put down. Four per
        /// session, between them.
        /// </summary>
        internal void ReportDrop()
        {
            if (_dropsReported >= 4 || TinyStovePlugin.ReportShapes == null || !TinyStovePlugin.ReportShapes.Value)
            {
                return;
            }
            // Each accepted call counts once toward the limit, though it starts two reports.
            _dropsReported++;
            StartCoroutine(Report(1f, "1 s after being put down"));
            StartCoroutine(Report(3f, "3 s after being put down"));
        }

        /// <summary>
        /// The report made from Start, three seconds after the stove appears.
        /// </summary>
        private IEnumerator Report()
        {
            return Report(3f, "3 s after appearing");
        }

        private IEnumerator Report(float after, string when)
        {
            yield return new WaitForSeconds(after);
            try
            {
                ShipItem item = GetComponent<ShipItem>();
                // A zero-size box at the stove's position, kept when no mesh renderer is found;
                // the first mesh renderer replaces it and later ones are encapsulated, so other
                // renderer kinds are left out.
                Bounds bounds = new Bounds(transform.position, Vector3.zero);
                bool first = false;
                foreach (Renderer r in GetComponentsInChildren<Renderer>())
                {
                    if (!(r is MeshRenderer))
                    {
                        continue;
                    }
                    if (!first)
                    {
                        bounds = r.bounds;
                        first = true;
                    }
                    else
                    {
                        bounds.Encapsulate(r.bounds);
                    }
                }
                string colliders = "";
                // Lists colliders on the stove's own object only, not on its children.
                foreach (Collider another in GetComponents<Collider>())
                {
                    colliders += " [" + another.GetType().Name + (another.isTrigger ? " trigger" : "")
                        + " centre " + another.bounds.center.ToString("F2") + " size " + another.bounds.size.ToString("F2") + "]";
                }
                string carried = "no physics body";
                // Describes the separate physics object: its distance from the stove and, if it
                // has a Rigidbody, its mass and whether it is kinematic or moving.
                if (item != null && item.itemRigidbodyC != null)
                {
                    Transform body = item.itemRigidbodyC.transform;
                    Rigidbody physics = item.itemRigidbodyC.GetComponent<Rigidbody>();
                    carried = "physics body " + (body.position - transform.position).magnitude.ToString("0.00") + " m from the stove"
                        + (physics != null ? ", mass " + physics.mass.ToString("0.0")
                            + (physics.isKinematic ? ", held still" : ", free, moving " + physics.velocity.magnitude.ToString("0.00")
                                + " m/s, turning " + physics.angularVelocity.magnitude.ToString("0.0") + "/s") : "")
                        + ", shapes:";
                    foreach (Collider another in item.itemRigidbodyC.GetComponents<Collider>())
                    {
                        carried += " [" + another.GetType().Name + (another.isTrigger ? " trigger" : "")
                            + " size " + another.bounds.size.ToString("F2") + "]";
                    }
                }
                TinyStovePlugin.Log.LogInfo("Tiny Stove: '" + transform.name + "' " + when + ", "
                    + (item != null && item.sold ? "sold" : "for sale") + (item != null && item.nailed ? ", nailed" : "")
                    + ", layer " + gameObject.layer
                    + ", picture centre " + bounds.center.ToString("F2") + " size " + bounds.size.ToString("F2")
                    + ", pointing shapes:" + colliders + "; " + carried
                    + "; stove at " + transform.position.ToString("F2") + ", scale " + transform.lossyScale.ToString("F2") + ".");
            }
            catch (System.Exception error) { TinyStovePlugin.Log.LogInfo("Tiny Stove: report - " + error.Message); }
        }

        private void Update()
        {
            // Skipped until the chimney look exists; _looksSeen is set before the try, so a
            // failing read is not retried until Version changes again.
            if (_looksSeen != StoveLooks.Version && TinyStovePlugin.LookChimney != null)
            {
                _looksSeen = StoveLooks.Version;
                try
                {
                    length = StoveLooks.Get<float>(this, TinyStovePlugin.LookChimney);
                    TinyStovePlugin.DressPane(transform, StoveLooks.Get<string>(this, TinyStovePlugin.LookGlass));
                    BetterStovesPlugin.ShowPiece(transform, "stove_rail", StoveLooks.Get<bool>(this, TinyStovePlugin.LookRail));
                }
                catch (System.Exception) { }
            }
            // A new length from the looks, or one set directly on the field, reaches the mesh
            // here.
            if (!Mathf.Approximately(length, _applied))
            {
                Apply();
            }
            if (glow != null && inside != null)
            {
                if (_glowFull < 0f)
                {
                    _glowFull = glow.intensity;
                }
                // Full glow at an inside intensity of 1.5 or more; at 0.75 the glow is half its
                // captured value, and at 0 it is off.
                glow.intensity = _glowFull * Mathf.Clamp01(inside.intensity / 1.5f);
                // Below 0.01 the light is disabled rather than left burning at near zero.
                glow.enabled = glow.intensity > 0.01f;
            }
        }

        private void Apply()
        {
            // Recorded first so Update stops calling Apply until length changes again, even when
            // pipe or cap is missing.
            _applied = length;
            if (pipe != null)
            {
                Vector3 scale = pipe.localScale;
                scale.y = length / pipeMeshLength;
                pipe.localScale = scale;
            }
            if (cap != null)
            {
                Vector3 at = cap.localPosition;
                // The cap rides on the pipe's top: with defaults, 0.529 + 0.6 puts it at 1.129 in
                // local space, and the smoke 0.06 higher at 1.189.
                at.y = pipeBaseY + length;
                cap.localPosition = at;

                // The smoke belongs just above the cap.
                if (smoke != null)
                {
                    smoke.localPosition = new Vector3(at.x, at.y + 0.06f, at.z);
                }
            }
        }
    }
}
