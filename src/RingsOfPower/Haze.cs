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
            // HazeStrength scales how much of the haze is drawn over what is behind it.
            Material = new Material(shader)
            {
                name = "RoP_Haze",
                color = new Color(0.7f, 0.8f, 1f, 0.15f * Settings.HazeStrength.Value),
                renderQueue = 3000,
            };
            // The Standard shader's transparent mode: blended over what is behind, not written to depth.
            Material.SetFloat("_Mode", 3f);
            Material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            Material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            Material.SetInt("_ZWrite", 0);
            Material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
        }
    }
}
