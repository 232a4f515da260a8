using System;
using UnityEngine;

namespace BetterStoves
{
    internal static class OvenText
    {
        /// <summary>
        /// The food's text for a hover line: its name or description, with the line breaks before the first tag turned into
        /// dashes and everything from the first tag on left as it is.
        /// </summary>
        internal static string Of(ShipItem it)
        {
            // Uses the item's name when the description is empty.
            string s = string.IsNullOrEmpty(it.description) ? it.name : it.description;
            int i = s.IndexOf('<');                      // before any tag is the food's title and readout
            // With no tag, every line break becomes a dash.
            if (i < 0) return s.Replace("\n", " - ");
            string head = s.Substring(0, i), tags = s.Substring(i);
            // For example, "Bread\nraw\n<b>x</b>" becomes "Bread - raw\n<b>x</b>". All trailing
            // breaks are trimmed and exactly one is put back.
            if (head.EndsWith("\n"))                     // keep the one line break under the title
            { head = head.TrimEnd('\n'); tags = "\n" + tags; }
            return head.Replace("\n", " - ") + tags;
        }
    }

    /// <summary>
    /// An oven door button: its hover line tells what is in the oven, a click with an empty hand takes the food out, and a
    /// click with food goes on to the stove. Its collider is there only while the oven holds food or the hand holds food
    /// the oven takes, and never while the stove itself is held.
    /// </summary>
    public class HearthOvenDoor : GoPointerButton
    {
        public ShipItemStove stove;
        public StoveCookTrigger oven;
        public BoxCollider box;
        private float _next;
        private int _tookFrame = -10;

        void Update()
        {
            if (Time.time < _next) return;
            // Polled every 0.4 seconds.
            _next = Time.time + 0.4f;
            try
            {
                CookableFood food = oven != null ? oven.currentFood : null;
                bool live = food != null;
                if (!live)
                {
                    PickupableItem held = GRPart.HeldNow();
                    CookableFood heldFood = held != null ? held.GetComponent<CookableFood>() : null;
                    // With the oven empty, the collider is live only for held food the oven
                    // allows.
                    live = heldFood != null && GRSlot.Allows(GRSlot.Kind.Oven, heldFood);
                }
                bool fed = stove != null && stove.held != null;
                // A held stove overrides both cases.
                if (fed) live = false;
                unclickable = fed;
                if (box != null && box.enabled != live) box.enabled = live;
                if (food == null) { description = "oven door - empty"; lookText = ""; return; }
                ShipItem item = food.GetComponent<ShipItem>();
                if (item == null) { description = "oven door"; return; }
                try { item.UpdateLookText(); } catch (Exception) { }
                description = "in the oven: " + OvenText.Of(item);
                lookText = "";
            }
            catch (Exception) { }
        }

        public override void OnActivate(GoPointer activatingPointer)
        {
            base.OnActivate(activatingPointer);
            try
            {
                PickupableItem held = activatingPointer != null ? activatingPointer.GetHeldItem() : null;
                HearthStovesPlugin.Log.LogDebug("Hearth stoves: oven door clicked - holding " + (held != null ? held.name : "nothing") + ", in the oven " + (oven != null && oven.currentFood != null ? oven.currentFood.name : "nothing") + ".");
                // A click with something in hand does nothing here. That food reaches the stove
                // through OnItemClick.
                if (activatingPointer == null || held != null) return;
                PickupableItem got = HearthStovesPlugin.TakeOut(oven);
                if (got != null)
                {
                    activatingPointer.PickUpItem(got);
                    // The frame is kept so the item click that follows this pickup is not passed
                    // to the stove.
                    _tookFrame = Time.frameCount;
                }
            }
            catch (Exception e) { HearthStovesPlugin.Log.LogWarning("Hearth stoves (oven door): " + e); }
        }

        public override bool OnItemClick(PickupableItem heldItem)
        {
            // For example, food taken at frame 100 is refused on frames 100 to 102.
            if (Time.frameCount - _tookFrame < 3) return false;       // the click that just took the food out
            try { return stove != null && stove.OnItemClick(heldItem); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// The open oven's mouth: live only while the door leaf stands open. Its hover line tells what is in the oven, a click
    /// with an empty hand takes the food out, and a click with food goes on to the stove.
    /// </summary>
    public class HearthOvenMouth : GoPointerButton
    {
        public ShipItemStove stove;
        public StoveCookTrigger oven;
        public HearthDoorLeaf door;
        public BoxCollider box;
        public MeshRenderer panel;       // shown only while the door is open
        /// <summary>
        /// Set only for the length of a stove.OnItemClick call from the mouth, and null otherwise.
        /// </summary>
        internal static ShipItemStove Stove;             // the stove while the mouth's own click is reaching it
        internal static int Frame = -10;                 // ...and the frame that click started
        private int _tookFrame = -10;

        internal void SetLive(bool live)
        {
            // The collider and the panel are always switched together.
            if (box != null && box.enabled != live) box.enabled = live;
            if (panel != null && panel.enabled != live) panel.enabled = live;
        }
        private float _next;
        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.3f;
            try
            {
                CookableFood food = oven != null ? oven.currentFood : null;
                ShipItem item = food != null ? food.GetComponent<ShipItem>() : null;
                if (item == null) { description = "oven - empty"; lookText = ""; return; }
                try { item.UpdateLookText(); } catch (Exception) { }
                description = "in the oven: " + OvenText.Of(item) + "\n(not baking while the door is open)";
                lookText = "";
            }
            catch (Exception) { }
        }
        public override void OnActivate(GoPointer activatingPointer)
        {
            base.OnActivate(activatingPointer);
            try
            {
                // Without a door, or with the door shut, the mouth takes nothing out.
                if (activatingPointer == null || door == null || !door.open) return;
                if (activatingPointer.GetHeldItem() != null) return;
                PickupableItem got = HearthStovesPlugin.TakeOut(oven);
                if (got != null)
                {
                    activatingPointer.PickUpItem(got);
                    _tookFrame = Time.frameCount;
                }
            }
            catch (Exception e) { HearthStovesPlugin.Log.LogWarning("Hearth stoves (oven mouth): " + e); }
        }
        public override bool OnItemClick(PickupableItem heldItem)
        {
            // food clicked here while the door is open goes on to the stove; Frame and Stove mark the click while it runs
            if (Time.frameCount - _tookFrame < 3) return false;
            if (door == null || !door.open || stove == null) return false;
            // The finally below clears both even if OnItemClick throws, so they never outlive the
            // call.
            Frame = Time.frameCount; Stove = stove;
            try { return stove.OnItemClick(heldItem); }
            catch (Exception) { return false; }
            finally { Frame = -10; Stove = null; }
        }
    }
}
