/*
 * Keeps port marks in one string config entry as semicolon-separated shop|x|y|z|yaw records, and
 * finds shops in the scene through their item spawners. Each edit re-reads the whole entry,
 * changes the list and writes all of it back, so the entry is the only store. Put leaves one
 * record per shop name. Adopt turns a one-off marked position into a record. ShopNear and
 * MarkedShopsWithout scan every ShopItemSpawner and treat a spawner's parent transform as its
 * shop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterStoves
{
    // A port's mark, all in one entry: shop|x|y|z|yaw.
    internal struct PortMark
    {
        public string shop; public float x, y, z, yaw;
        // A y at or below -900 means the height was not caught.
        public bool KnownY => y > -900f;
    }
    internal static class PortMarks
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in both Read and Write, whatever the
        /// player's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// A null or empty entry gives an empty list. Records with fewer than five fields, an empty
        /// shop or any unparsable number are skipped, while extra fields are ignored.
        /// </summary>
        internal static List<PortMark> Read(ConfigEntry<string> e)
        {
            var l = new List<PortMark>();
            if (e == null || string.IsNullOrEmpty(e.Value)) return l;
            foreach (var entry in e.Value.Split(';'))
            {
                var p = entry.Split('|');
                if (p.Length < 5 || p[0].Length == 0) continue;
                PortMark m;
                m.shop = p[0];
                if (!(float.TryParse(p[1], NumberStyles.Float, Inv, out m.x)
                    && float.TryParse(p[2], NumberStyles.Float, Inv, out m.y)
                    && float.TryParse(p[3], NumberStyles.Float, Inv, out m.z)
                    && float.TryParse(p[4], NumberStyles.Float, Inv, out m.yaw))) continue;
                l.Add(m);
            }
            return l;
        }

        /// <summary>
        /// Rewrites the whole entry, rounding positions to three decimals and yaw to one, e.g.
        /// 12.34567 becomes "12.346".
        /// </summary>
        static void Write(ConfigEntry<string> e, List<PortMark> list)
        {
            var p = new List<string>();
            foreach (var m in list)
                p.Add(m.shop + "|" + m.x.ToString("0.###", Inv) + "|" + m.y.ToString("0.###", Inv)
                    + "|" + m.z.ToString("0.###", Inv) + "|" + m.yaw.ToString("0.#", Inv));
            e.Value = string.Join(";", p.ToArray());
        }

        /// <summary>
        /// Returns the first record for the shop; the out value is default when none matches.
        /// </summary>
        internal static bool TryGet(ConfigEntry<string> e, string shop, out PortMark mark)
        {
            foreach (var m in Read(e))
                if (m.shop == shop) { mark = m; return true; }
            mark = default(PortMark); return false;
        }

        /// <summary>
        /// Every record for the shop is dropped and the new one appended, so an updated shop moves
        /// to the end.
        /// </summary>
        internal static void Put(ConfigEntry<string> e, PortMark mark)
        {
            var l = Read(e);
            l.RemoveAll(m => m.shop == mark.shop);
            l.Add(mark);
            Write(e, l);
        }

        /// <summary>
        /// Writes back only when something was removed, and reports whether it was.
        /// </summary>
        internal static bool Remove(ConfigEntry<string> e, string shop)
        {
            var l = Read(e);
            int n = l.RemoveAll(m => m.shop == shop);
            if (n > 0) Write(e, l);
            return n > 0;
        }

        internal static HashSet<string> Shops(ConfigEntry<string> e)
        {
            var s = new HashSet<string>();
            foreach (var m in Read(e))
                s.Add(m.shop);
            return s;
        }

        // The one-off mark: the command's own spot becomes the port's, kept
        // in the one place ports live, and the switch that caught it clears.
        // A mark already in the list keeps its place over it.
        internal static void Adopt(ConfigEntry<string> list, ConfigEntry<bool> useMarked, ConfigEntry<string> shop,
            float x, float y, float z, float yaw)
        {
            // Nothing happens unless the switch is on and a shop name is given.
            if (list == null || useMarked == null || !useMarked.Value || shop == null || string.IsNullOrEmpty(shop.Value)) return;
            PortMark m;
            if (!TryGet(list, shop.Value, out m))
            {
                m.shop = shop.Value; m.x = x; m.y = y; m.z = z; m.yaw = yaw;
                Put(list, m);
            }
            // The switch clears even when an existing mark was kept.
            useMarked.Value = false;
        }

        // The shop a point stands on: a shop that stocks a real stove wins
        // over an incidental spawner, else the nearest spawner within reach,
        // else null.
        internal static Transform ShopNear(Vector3 p, int[] stockStoves)
        {
            // Stove-stocking spawners count within 60 units, any other spawner only within 15.
            Transform stock = null, any = null;
            const float STOCK_RADIUS = 60f, ANY_RADIUS = 15f;
            float sbest = STOCK_RADIUS, abest = ANY_RADIUS;
            foreach (var sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                // A spawner with no parent has no shop and is skipped.
                if (sp == null || sp.itemPrefab == null || sp.transform.parent == null) continue;
                float d = Vector3.Distance(sp.transform.position, p);
                var sa = sp.itemPrefab.GetComponent<SaveablePrefab>();
                // stockStoves holds SaveablePrefab indices; a match marks the spawner as stocking
                // a stove.
                if (sa != null && Array.IndexOf(stockStoves, sa.prefabIndex) >= 0)
                {
                    if (d < sbest) { sbest = d; stock = sp.transform.parent; }
                }
                else if (d < abest) { abest = d; any = sp.transform.parent; }
            }
            return stock != null ? stock : any;
        }

        // Shops named in the list that are not yet stove shops, each with its
        // spawners; spawners of stoves and boilers are left out.
        internal static Dictionary<Transform, List<Transform>> MarkedShopsWithout(
            ConfigEntry<string> e, ICollection<Transform> stoveShops)
        {
            // Shop names are read from the entry once per call.
            var found = new Dictionary<Transform, List<Transform>>();
            var names = Shops(e);
            if (names.Count == 0) return found;
            foreach (var sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.itemPrefab == null || sp.transform.parent == null) continue;
                var parent = sp.transform.parent;
                // A shop is matched by its parent transform's name and must not already be a stove
                // shop.
                if (names.Contains(parent.name) && !stoveShops.Contains(parent)
                    && sp.itemPrefab.GetComponent<TinyStoveItem>() == null
                    && sp.itemPrefab.GetComponent<HearthItem>() == null
                    && sp.itemPrefab.GetComponent<GRBoiler>() == null)
                {
                    List<Transform> at;
                    // Spawners are grouped under their shop transform.
                    if (!found.TryGetValue(parent, out at)) { at = new List<Transform>(); found[parent] = at; }
                    at.Add(sp.transform);
                }
            }
            return found;
        }
    }
}
