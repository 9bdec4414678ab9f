using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The wearer's aura: visible only while the ring is held by a character.
    /// </summary>
    internal sealed class HeldAura : MonoBehaviour
    {
        /// <summary>
        /// Decided once in Start; the children are not toggled again afterwards.
        /// </summary>
        private void Start()
        {
            // Shown where the ring is held, hidden where it lies on its own.
            bool held = GetComponentInParent<VisEquipment>() != null;
            foreach (Transform child in transform)
                if (child.gameObject.activeSelf != held) child.gameObject.SetActive(held);
        }
    }

}
