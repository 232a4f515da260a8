using System;
using System.Collections;
using UnityEngine;

namespace BetterStoves
{
    /// <summary>
    /// The oven's door leaf: a click swings it open or shut, and its hover line tells what is in the oven. While the stove
    /// itself is held, the leaf cannot be clicked.
    /// </summary>
    public class HearthDoorLeaf : GoPointerButton
    {
        public ShipItemStove stove;
        public StoveCookTrigger oven;
        public Transform leaf;
        public BoxCollider box;                          // off while the stove is held
        public HearthOvenMouth mouth;                    // live only while the door stands open
        public Quaternion shutRot, openRot;
        public bool open;
        private bool _moving;
        private float _next;

        void Update()
        {
            // Polled every 0.3 seconds, not every frame.
            if (Time.time < _next) return;
            _next = Time.time + 0.3f;
            try
            {
                // While the stove itself is held, the leaf is unclickable, its collider is off and
                // the mouth is dead.
                bool fed = stove != null && stove.held != null;
                unclickable = fed;
                if (box != null && box.enabled == fed) box.enabled = !fed;
                if (mouth != null) mouth.SetLive(open && !fed && !_moving);
                CookableFood food = oven != null ? oven.currentFood : null;
                ShipItem item = food != null ? food.GetComponent<ShipItem>() : null;
                if (item != null) { try { item.UpdateLookText(); } catch (Exception) { } }   // the food's own text is refreshed first
                string inside = item == null ? "" : OvenText.Of(item);
                description = (open ? "oven door - shut it" : "oven door - open it") + (inside.Length > 0 ? "\nin the oven: " + inside + (open ? "\n(not baking while the door is open)" : "") : "");
                lookText = "";
            }
            catch (Exception) { }
        }

        public override void OnActivate(GoPointer activatingPointer)
        {
            base.OnActivate(activatingPointer);
            try
            {
                // Clicks during a swing are ignored, so two swings never run at once.
                if (_moving || leaf == null || (stove != null && stove.held != null)) return;
                StartCoroutine(Swing(!open));
            }
            catch (Exception e) { HearthStovesPlugin.Log.LogWarning("Hearth stoves (oven door): " + e); }
        }

        public override bool OnItemClick(PickupableItem heldItem) { return false; }     // nothing sets on a door

        private IEnumerator Swing(bool toOpen)
        {
            _moving = true;
            // open flips at the start of the swing, while the mouth stays dead until the swing
            // ends.
            open = toOpen;
            if (mouth != null) mouth.SetLive(false);
            Quaternion from = leaf.localRotation, to = toOpen ? openRot : shutRot;
            // Takes about 0.5 seconds with one step per frame. The loop can stop short of t 1, so
            // the rotation is snapped to its end afterwards.
            for (float t = 0f; t <= 1f; t += Time.deltaTime / 0.5f) { leaf.localRotation = Quaternion.Slerp(from, to, t); yield return new WaitForEndOfFrame(); }
            leaf.localRotation = to;
            _moving = false;
            if (mouth != null) mouth.SetLive(open && (stove == null || stove.held == null));
        }

        void OnEnable()
        {
            // A re-enabled leaf is shown shut; a swing that the disable stopped is over.
            try { if (leaf != null) { _moving = false; open = false; leaf.localRotation = shutRot; } } catch (Exception) { }
        }
    }
}
