/*
 * Holds three BepInEx config entries together: an on/off switch, a float weight and a simultaneity
 * flag.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Photon.Realtime;

namespace WELDETEC
{
    internal class ChaosCfg
    {
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<float> Weight;
        public ConfigEntry<bool> AllowSimultaneous;
    }
}
