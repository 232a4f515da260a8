// Stand-in for the HooksHangMore mod (HooksHangMore.HHM_Plugin): other mods register by item name
// how an item hangs on a hook (AddHangingOffset), and an item so registered hangs from its hook by
// that offset, after the game's own LateUpdate has placed it.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HooksHangMore
{
    [BepInPlugin("com.raddude.hookshangmore", "HooksHangMore", "1.0.0")]
    public class HHM_Plugin : BaseUnityPlugin
    {
        public sealed class HangingOffset
        {
            public Vector3 position;
            public Vector3 rotation;       // Euler angles
            public bool inHookFrame;       // position taken along the hook's axes, else the world's
            public bool turnWithHook;      // rotation on top of the hook's, else on its own
        }

        public static readonly Dictionary<string, HangingOffset> Offsets = new Dictionary<string, HangingOffset>();

        public static void AddHangingOffset(string itemName, Vector3 positionOffset, Vector3 rotationOffset, bool inHookFrame, bool turnWithHook)
        {
            Offsets[itemName] = new HangingOffset
            {
                position = positionOffset, rotation = rotationOffset, inHookFrame = inHookFrame, turnWithHook = turnWithHook
            };
        }

        private void Awake()
        {
            new Harmony("com.raddude.hookshangmore").Patch(AccessTools.Method(typeof(HangableItem), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(HHM_Plugin), nameof(AfterLateUpdate)));
        }

        public static void AfterLateUpdate(HangableItem __instance, Collider ___currentHook)
        {
            HangingOffset o;
            if (___currentHook == null || !Offsets.TryGetValue(__instance.name, out o)) return;
            Transform hook = ___currentHook.transform;
            __instance.transform.SetPositionAndRotation(
                o.inHookFrame ? hook.TransformPoint(o.position) : hook.position + o.position,
                o.turnWithHook ? hook.rotation * Quaternion.Euler(o.rotation) : Quaternion.Euler(o.rotation));
        }
    }
}
