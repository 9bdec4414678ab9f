/*
 * Carries a ring's look settings: a seed, a colour converter, brightness, density and speed (each
 * defaulting to 1) and light (defaulting to 0).
 */
using System;
using UnityEngine;

namespace Auras
{
    /// <summary>What an aura ring looks like.</summary>
    internal sealed class AuraLook
    {
        public int Seed { get; set; }

        public Func<Color, Color> Convert { get; set; }

        public float Brightness = 1f;
        public float Density = 1f;
        public float Speed = 1f;
        public float Light;
    }
}
