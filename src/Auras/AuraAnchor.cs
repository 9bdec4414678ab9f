using UnityEngine;

namespace Auras
{
    /// <summary>
    /// Goes on the aura's own placeholder and nowhere else.
    ///
    /// Keeps the placeholder on the character that wears it: at the character's position, unrotated, and
    /// with its parent's scale cancelled out.
    /// </summary>
    internal sealed class AuraAnchor : MonoBehaviour
    {
        Transform _wearer;

        /// The character this anchors to; null until one is found among the parents.
        public Transform Wearer => _wearer;

        void OnEnable()
        {
            // Looked up afresh each time the object is enabled, so a reused object never keeps an old wearer.
            _wearer = null;
            Follow();
        }

        void LateUpdate() => Follow();

        void Follow()
        {
            // The wearer search is retried every frame until one is found. Until then the
            // placeholder does not move.
            if (!_wearer)
            {
                // Searches this object and then its parents, so the anchor works at any depth
                // under the character.
                var eq = GetComponentInParent<VisEquipment>();
                _wearer = eq ? eq.transform : null;
                if (!_wearer) return;
            }

            // Cancel the parent's scale, then follow only the character's position, never its rotation.
            var parent = transform.parent;
            if (parent)
            {
                var s = parent.lossyScale;
                // An axis with near-zero scale would give an infinite inverse. In that case the
                // last scale is kept.
                if (Mathf.Abs(s.x) > 1e-6f && Mathf.Abs(s.y) > 1e-6f && Mathf.Abs(s.z) > 1e-6f)
                    transform.localScale = new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
            }

            // World-space identity rotation, so the aura never turns with the character.
            transform.SetPositionAndRotation(_wearer.position, Quaternion.identity);
        }
    }
}
