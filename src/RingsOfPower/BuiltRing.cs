/*
 * Holds one ring's definition, prefab, shared item data, finger visual and placed flag.
 */
using UnityEngine;

namespace RingsOfPower
{
    internal sealed class BuiltRing
    {
        public RingDef Def;
        public GameObject Prefab;
        public ItemDrop.ItemData.SharedData Shared;
        public Transform FingerVisual;
        public bool Placed;
    }
}
