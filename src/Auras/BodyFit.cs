using BepInEx.Bootstrap;
using UnityEngine;

namespace Auras
{
    /// <summary>
    /// Which finger mesh a ring sits on. Vanilla's model_index picks the body -
    /// 0 masculine, 1 feminine - and with Feminine Figure installed a feminine
    /// player may show the slim model instead. Only the child named after the
    /// current model is kept active.
    /// </summary>
    internal sealed class BodyFit : MonoBehaviour
    {
        public const string Masculine = "model";
        public const string Feminine = "model_F";
        public const string Slim = "model_FF";

        /// <summary>
        /// Shows the masculine model until the first Apply.
        /// </summary>
        public string Shown { get; private set; } = Masculine;

        private const string FeminineFigureGuid = "com.skaket.valheim.femininefigure";
        private const float CheckSeconds = 1f;

        private static bool? _feminineFigure;
        private VisEquipment _equipment;
        private float _nextCheck;

        /// <summary>
        /// Looked up in the loaded plugin list once, then cached.
        /// </summary>
        internal static bool FeminineFigureInstalled =>
            _feminineFigure ??= Chainloader.PluginInfos.ContainsKey(FeminineFigureGuid);

        /// <summary>
        /// Which of a hand's bodies is showing. A feminine body prefers the slim
        /// model, then the feminine one, and falls back to the masculine one.
        /// </summary>
        public static string Pick(Transform holder, int bodyShape)
        {
            // Only index 1 counts as feminine, and any other value shows the masculine model. Find
            // matches direct children by name.
            if (bodyShape == 1)
            {
                if (FeminineFigureInstalled && holder.Find(Slim)) return Slim;
                if (holder.Find(Feminine)) return Feminine;
            }
            return Masculine;
        }

        private void OnEnable() { Apply(); }

        private void Update()
        {
            // Unscaled time keeps the check running while time is stopped.
            if (Time.unscaledTime >= _nextCheck) Apply();
        }

        private void Apply()
        {
            _nextCheck = Time.unscaledTime + CheckSeconds;
            if (!_equipment) _equipment = GetComponentInParent<VisEquipment>();
            // Without a VisEquipment above, index 0 is used.
            Shown = Pick(transform, _equipment ? _equipment.GetModelIndex() : 0);

            foreach (Transform child in transform)
            {
                // Every child whose name isn't Shown is hidden, whatever it holds.
                bool visible = child.name == Shown;
                // Toggles only on change, which avoids repeated enable and disable events.
                if (child.gameObject.activeSelf != visible) child.gameObject.SetActive(visible);
            }
        }
    }
}
