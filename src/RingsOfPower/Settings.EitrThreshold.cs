/*
 * Adds one BepInEx float setting to the static Settings class.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RingsOfPower
{
    internal static partial class Settings
    {
        /// <summary>
        /// Stays null until assigned, as it has no initializer.
        /// </summary>
        public static ConfigEntry<float> EitrThreshold;
    }
}
