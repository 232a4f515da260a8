namespace BetterStoves;

using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

// Lets the copper boiler hang on wall hooks through HooksHangMore, posed so that the top of
// its lid sits at the hook.
internal static class BoilerHook
{
    internal const string HhmGuid = "com.raddude.hookshangmore";

    // How far out from the hook the pivot sits.
    private const float HookOut = 0.128f;

    internal static void Arm(Harmony h, string name)
    {
        var hhmLoaded = false;
        // Any failure to read the plugin table counts as not loaded.
        try { hhmLoaded = Chainloader.PluginInfos.ContainsKey(HhmGuid); } catch (Exception) { }
        // Resolved by reflection, so this mod runs without HooksHangMore present.
        var plugin = hhmLoaded ? AccessTools.TypeByName("HooksHangMore.HHM_Plugin") : null;
        var hhmApi = plugin != null
            ? AccessTools.Method(plugin, "AddHangingOffset")
            : null;
        if (hhmApi == null)
        {
            BetterStovesPlugin.Log.LogInfo("Galley Range: HooksHangMore is not loaded - " +
                                "the copper boiler hangs on no hook.");
            return;
        }
        // Register both the bare name and the instantiated "(Clone)" name.
        foreach (var k in new[] { name, name + "(Clone)" })
        {
            hhmApi.Invoke(null, new object[] { k, new Vector3(0.0f, -0.48f, -0.12f), Vector3.zero, true, true });
        }
        // Runs after the other LateUpdate postfixes so the final pose is ours.
        h.Patch(
            original: AccessTools.Method(typeof(HangableItem), "LateUpdate"),
            postfix: new HarmonyMethod(typeof(BoilerHook), nameof(AfterHangLateUpdate))
                { priority = Priority.Last });
        BetterStovesPlugin.Log.LogInfo("Galley Range: the copper boiler hangs on hooks " +
                            "(HooksHangMore), by its lid's handle.");
    }

    // Caches per item instance whether it is a boiler.
    private static readonly Dictionary<int, bool> _isBoiler = new Dictionary<int, bool>();

    /// <summary>
    /// Harmony injects the hook by the private field name currentHook. Any exception leaves the
    /// earlier pose in place.
    /// </summary>
    public static void AfterHangLateUpdate(HangableItem __instance, Collider ___currentHook)
    {
        if (___currentHook == null) return;             // not hooked
        try
        {
            var itemId = __instance.GetInstanceID();
            if (!_isBoiler.TryGetValue(itemId, out var isBoiler))
            {
                // Clearing everything past 4096 entries bounds memory. Evicted items are simply
                // looked up again.
                if (_isBoiler.Count > 4096) _isBoiler.Clear();
                isBoiler = __instance.GetComponent<GRBoiler>() != null;
                _isBoiler[itemId] = isBoiler;
            }
            if (!isBoiler) return;
            var mf = __instance.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;

            var b = mf.sharedMesh.bounds;
            var t = ___currentHook.transform;
            var facing = Vector3.ProjectOnPlane(-t.forward, Vector3.up);  // away from the wall, flattened
            // A hook facing nearly straight up or down gives no horizontal direction, so the pose
            // is left as is.
            if (facing.sqrMagnitude < 1e-4f) return;
            facing.Normalize();

            // The tip is the top centre of the mesh, just below its highest point.
            var tip = new Vector3(b.center.x, b.max.y - 0.01f, b.center.z);
            var edge = Mathf.Max(b.extents.x, b.extents.z);
            // The 0.01 floor keeps hyp above zero for the division below.
            var drop = Mathf.Max(0.01f, tip.y - GalleyRangePlugin.BoilerTopY);
            var hyp = Mathf.Sqrt(drop * drop + edge * edge);
            // Worked example: with drop 0.3 and edge 0.4, hyp is 0.5, yaw is 0.236 and tilt is
            // about 53.1° − 13.7° ≈ 39.5°. The clamp keeps Asin inside its domain.
            var yaw = Mathf.Clamp(0.11800001f / hyp, -1f, 1f);
            var tilt = Mathf.Clamp((Mathf.Atan2(edge, drop) - Mathf.Asin(yaw)) * Mathf.Rad2Deg, 0f, 60f);

            // Face away from the wall, tilt back, and put the tip at the pivot out from the hook.
            var rotation = Quaternion.LookRotation(facing, Vector3.up)
                * Quaternion.Euler(-tilt, 0f, 0f);
            var pivot = t.position - t.forward * HookOut;
            // Subtracting the rotated tip puts that tip exactly on the pivot.
            __instance.transform.SetPositionAndRotation(pivot - rotation * tip, rotation);
        }
        catch (Exception) { }
    }
}
