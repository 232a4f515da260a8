using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    // == THE BEHAVIOUR ==============================================================================
    public class GRRange : MonoBehaviour
    {
        // -- assembled at birth ---------------------------------------------------------------------
        public Transform pipe, cowl, spit, smoke;
        public Light     inside, glow;
        public StoveFuelTrigger fuel;

        // The joints, the cord inside, and where the mesh's own pipe begins.
        public GRPart[]     parts;
        public MeshRenderer[] coals;       // the coals in the mesh's firebox - they glow when the stove is lit and go out when it is not
        /// <summary>
        /// Starting as lit means the first frame with no fire swaps the coals to ash; a first frame
        /// that is lit changes no material.
        /// </summary>
        bool _coalsLit = true;
        public Vector3      pipeFoot;

        [NonSerialized] public string lastRefusal;

        public float pipeMeshLength = 0.44f, cowlHeight = 0.74f;
        float _applied = -1f;
        float _glowFull = -1f;

        float _nextFuelRead;
        float _nextMisfit;
        int   _fuelNow;
        Traverse _fuelField;

        // Where it was nailed, relative to the boat, and when a move away from there was last logged.
        Transform  _holdBoat;
        Vector3    _holdPos;
        Quaternion _holdRot;
        float      _holdLogged;

        // Its construction is read off the item's attributes.
        int   _looksSeen = -1;
        float _len = 1.2f, _facing;
        bool  _fromWind;

        // Food sitting on a cooking place that is not for it is taken out and put on the top of the stove.
        void LiftMisfits()
        {
            ShipItemStove stove = GetComponent<ShipItemStove>();
            if (stove == null || stove.slots == null) return;

            foreach (StoveCookTrigger slot in stove.slots)
            {
                if (slot == null || slot.currentFood == null) continue;
                GRSlot place = slot.GetComponent<GRSlot>();
                // Slots without a GRSlot are left alone; only places that declare a kind are
                // policed.
                if (place == null || GRSlot.Allows(place.kind, slot.currentFood)) continue;

                CookableFood food = slot.currentFood;
                // Each lift is caught on its own so one failing item does not stop the rest from
                // being checked.
                try
                {
                    food.TakeOutOfCooker();
                    // The food is set 1.75 up and 0.1 forward in the range's own space, on its
                    // top, and turned to match the range.
                    food.transform.position = transform.TransformPoint(new Vector3(0f, 1.75f, 0.1f));
                    food.transform.rotation = transform.rotation;
                    ShipItem item = food.GetComponent<ShipItem>();
                    if (item != null && item.itemRigidbodyC != null)
                        item.itemRigidbodyC.ForceRigidbodyToWalkCol();
                    GalleyRangePlugin.Log.LogInfo("Galley Range: '" + food.name + "' was in the " + place.kind.ToString()
                        + " place, which is not for it - lifted onto the top.");
                }
                catch (Exception ex)
                {
                    GalleyRangePlugin.Log.LogWarning("Galley Range (lift): " + ex.Message);
                }
            }
        }

        // Every mesh of the range that is not a cook or fuel trigger is drawn with the nearest level of detail.
        void Start()
        {
            try
            {
                LODGroup group = GetComponent<LODGroup>();
                if (group == null) return;
                LOD[] lods = group.GetLODs();
                if (lods.Length == 0) return;

                List<Renderer> near = new List<Renderer>(lods[0].renderers ?? new Renderer[0]);
                foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (near.Contains(mr)) continue;
                    // Trigger meshes are kept out of the near level so they are not drawn with the
                    // visible parts.
                    if (mr.GetComponent<StoveCookTrigger>() != null || mr.GetComponent<StoveFuelTrigger>() != null) continue;
                    near.Add(mr);
                }
                // GetLODs gives a copy, so the changed array must be written back with SetLODs.
                lods[0].renderers = near.ToArray();
                group.SetLODs(lods);
            }
            catch (Exception) { }
        }

        // Once nailed aboard, the range is held where it was nailed; anything that shifts it is undone.
        void LateUpdate()
        {
            try
            {
                ShipItem si = GetComponent<ShipItem>();
                if (si == null || !si.sold || !si.nailed || ((PickupableItem)si).held != null || si.currentActualBoat == null)
                {
                    _holdBoat = null;
                    return;
                }

                Transform  boat = si.currentActualBoat;
                Vector3    pos  = boat.InverseTransformPoint(transform.position);
                Quaternion rot  = Quaternion.Inverse(boat.rotation) * transform.rotation;

                // A new boat, or the first frame after being freed, picked up or unsold, records
                // the current spot as the hold point rather than snapping back to an old one.
                if (_holdBoat != boat)
                {
                    _holdBoat = boat;
                    _holdPos  = pos;
                    _holdRot  = rot;
                    GalleyRangePlugin.Log.LogInfo("Galley Range: '" + name + "' nailed aboard '" + boat.name + "' at "
                        + pos.ToString("F2") + ", heading " + rot.eulerAngles.ToString("F0") + " - held there from now on.");
                    return;
                }

                float moved  = (pos - _holdPos).magnitude;
                float turned = Quaternion.Angle(rot, _holdRot);
                // Drift under 5 cm and 3 degrees is left alone, so small physics jitter is not
                // fought every frame and only a real shift is put back.
                if (moved < 0.05f && turned < 3f) return;

                Rigidbody body = si.itemRigidbodyC != null ? si.itemRigidbodyC.GetComponent<Rigidbody>() : null;
                // The warning is logged at most once every five seconds, however often the range
                // is put back.
                if (Time.time - _holdLogged > 5f)
                {
                    _holdLogged = Time.time;
                    string bodyState = body == null ? "none"
                        : body.isKinematic ? "held still"
                        : "FREE, moving " + body.velocity.magnitude.ToString("0.00") + " m/s";
                    string gameState = GameState.recovering ? "recovering" : GameState.playing ? "playing" : "not playing";
                    GalleyRangePlugin.Log.LogWarning("Galley Range: '" + name + "' was moved on the ship while nailed - "
                        + moved.ToString("0.00") + " m and " + turned.ToString("0") + " degrees (physics body " + bodyState
                        + ", game " + gameState + ") - put back where it was nailed.");
                }

                transform.position = boat.TransformPoint(_holdPos);
                transform.rotation = boat.rotation * _holdRot;
                // After the transform is reset the item's rigidbody is brought back to it, so the
                // physics body does not pull it off again next frame.
                if (si.itemRigidbodyC != null) si.itemRigidbodyC.ForceRigidbodyToWalkCol();
            }
            catch (Exception) { }
        }

        void Update()
        {
            // Read again whenever the looks have changed.
            if (_looksSeen != StoveLooks.Version && GalleyRangePlugin.LookChimney != null)
            {
                // The version is stored before reading, so a failed read is not retried until the
                // looks change again.
                _looksSeen = StoveLooks.Version;
                try
                {
                    _len      = StoveLooks.Get<float>(this, GalleyRangePlugin.LookChimney);
                    _fromWind = StoveLooks.Get<bool> (this, GalleyRangePlugin.LookCowlWind);
                    _facing   = StoveLooks.Get<float>(this, GalleyRangePlugin.LookCowlFacing);
                }
                catch (Exception) { }
            }

            float targetLen = _len;
            // Scale and cowl position are only rewritten when the length changes. _applied starts
            // at -1 so the first frame always applies it.
            if (!Mathf.Approximately(targetLen, _applied))
            {
                _applied = targetLen;
                // The pipe mesh is pipeMeshLength tall at scale 1: a 1.2 length gives a y scale of
                // 1.2 / 0.44, about 2.73.
                if (pipe != null) { Vector3 ps = pipe.localScale; ps.y = targetLen / pipeMeshLength; pipe.localScale = ps; }
                // The cowl sits at the pipe's foot raised by the full chimney length, so it stays
                // on top of the stretched pipe.
                if (cowl != null) cowl.localPosition = pipeFoot + new Vector3(0f, targetLen, 0f);
            }

            if (cowl != null)
            {
                Quaternion want;
                if (_fromWind)
                {
                    // Head into the wind.
                    Vector3 wind = Wind.currentWind; wind.y = 0f;
                    // Under 0.1 of level wind there is no clear heading, so the cowl keeps its
                    // rotation instead of turning on noise.
                    want = wind.sqrMagnitude > 0.01f
                        ? Quaternion.LookRotation(-wind.normalized, Vector3.up)
                        : cowl.rotation;
                }
                else want = transform.rotation * Quaternion.Euler(0f, 180f + _facing, 0f);
                // The cowl turns toward its target gradually, at 0.8 of the remaining angle per
                // second, never snapping.
                cowl.rotation = Quaternion.Slerp(cowl.rotation, want, Time.deltaTime * 0.8f);
            }

            // If something that does not belong here is sitting on a cooking place, it is lifted off onto the top.
            if (Time.time >= _nextMisfit)
            {
                _nextMisfit = Time.time + 2f;
                try { LiftMisfits(); } catch (Exception) { }
            }

            // The fuel counter field by name, read every half second so it is not a reflection per frame.
            if (Time.time >= _nextFuelRead)
            {
                _nextFuelRead = Time.time + 0.5f;
                try
                {
                    if (_fuelField == null && fuel != null)
                        _fuelField = Traverse.Create(fuel).Field("currentFuel");
                    // Without a fuel trigger or field, fuel reads as 0, which stops the spit; a
                    // failed read also counts as empty.
                    _fuelNow = _fuelField != null ? _fuelField.GetValue<int>() : 0;
                }
                catch (Exception) { _fuelNow = 0; }
            }

            // The spit turns while there is fuel in the stove and the setting allows it.
            if (spit != null && _fuelNow > 0 && GalleyRangePlugin.SpitTurns != null && GalleyRangePlugin.SpitTurns.Value)
                spit.Rotate(transform.right, 36f * Time.deltaTime, Space.World);

            // The firebox glow rides the inside bulb: full out when it burns hot, dim when it runs low, off when it
            // is not lit at all.
            if (glow != null && inside != null)
            {
                // The glow's starting intensity is recorded once as its full value, because later
                // frames overwrite the intensity.
                if (_glowFull < 0f) _glowFull = glow.intensity;
                // The inside light at 1.6 or more gives the full recorded glow; at 0.8 it gives
                // half, at 0 none.
                glow.intensity = _glowFull * Mathf.Clamp01(inside.intensity / 1.6f);
                glow.enabled   = glow.intensity > 0.01f;
            }

            // The mesh's coals glow with the same fire - emission on its own material, no light cast onto the box's inside.
            try
            {
                // Lit needs the inside light enabled and above 0.05; below that the coals count as
                // out.
                bool lit = inside != null && inside.enabled && inside.intensity > 0.05f;
                if (coals != null && lit != _coalsLit)
                {
                    _coalsLit = lit;
                    foreach (MeshRenderer co in coals)
                        if (co != null) co.sharedMaterial = lit ? GalleyRangePlugin._coalMat : GalleyRangePlugin._ashMat;
                }
                // This sets the colour on the shared coal material, so every range showing that
                // material gets this range's brightness. The factor is held between 0.45 and 1.1,
                // so lit coals never go fully dark.
                if (lit && GalleyRangePlugin._coalMat != null)
                    GalleyRangePlugin._coalMat.SetColor("_EmissionColor",
                        GalleyRangePlugin.CoalGlow * Mathf.Clamp(inside.intensity / 1.6f, 0.45f, 1.1f));
            }
            catch (Exception) { }

            // The cord: each joint is told what is held in hand right now, once the range has been bought.
            try
            {
                if (parts != null && parts.Length > 0)
                {
                    ShipItem si = GetComponent<ShipItem>();
                    // Joints only see the held item once the range is sold; before that they are
                    // told nothing is held.
                    PickupableItem hand = (si != null && si.sold) ? GRPart.HeldNow() : null;
                    foreach (GRPart pt in parts) if (pt != null) pt.SetLive(hand);
                }
            }
            catch (Exception) { }
        }
        public GRRange()
        {
        }
    }
}
