/*
 * Declares a class whose single field, IsAdvanced, stays null unless set.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterStoves {
    internal sealed class ConfigurationManagerAttributes {
        public bool? IsAdvanced;
    }
}
