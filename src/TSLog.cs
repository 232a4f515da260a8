using BepInEx.Logging;
#pragma warning disable CS0618
#pragma warning restore CS0618
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    public class TSLog : StoveLogOrder { }
}
