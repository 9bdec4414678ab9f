using UnityEngine;

namespace RingsOfPower
{
    /// <summary>The see-through material that covers an invisible wearer.</summary>
    internal static class Haze
    {
        /// <summary>Null until Load, and on a headless server.</summary>
        public static Material Material { get; private set; }

        public static void Load()
        {
            if (Statuses.Headless) return;
            Shader shader = Shader.Find("Standard");
            if (shader == null) throw new System.InvalidOperationException("No Standard shader for the haze.");
            Material = new Material(shader) { name = "RoP_Haze", color = new Color(0.7f, 0.8f, 1f, 0.15f) };
        }
    }
}
