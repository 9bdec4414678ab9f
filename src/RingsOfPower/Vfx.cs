using UnityEngine;

namespace RingsOfPower
{
    /// <summary>Shared helpers for the powers' effects.</summary>
    internal static class Vfx
    {
        public static readonly Color LightningBlue = new Color(0.65f, 0.8f, 1f);

        /// <summary>The height of the solid ground under a point, or the point's own height.</summary>
        public static float GroundHeight(Vector3 point)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out float height)) return height;
            return point.y;
        }
    }

    /// <summary>A lightning bolt: a jagged line of glowing segments that fades after its life.</summary>
    internal static class Bolt
    {
        /// <param name="jitter">How far the bolt's joints stray from the straight line.</param>
        /// <param name="lightRange">The reach of the flash at the bolt's end.</param>
        public static GameObject Spawn(Vector3 from, Vector3 to, float width, float life, Color color,
            float intensity, float jitter, float lightRange)
        {
            var bolt = new GameObject("RoP_Bolt");
            bolt.transform.position = to;
            int joints = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, to) / 4f), 1, 24);
            Vector3 last = from;
            for (int i = 1; i <= joints; i++)
            {
                Vector3 next = Vector3.Lerp(from, to, i / (float)joints);
                if (i < joints) next += Random.insideUnitSphere * jitter * 0.25f;
                var segment = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(segment.GetComponent<Collider>());
                segment.transform.SetParent(bolt.transform, true);
                segment.transform.position = (last + next) * 0.5f;
                segment.transform.rotation = Quaternion.LookRotation(next - last);
                segment.transform.localScale = new Vector3(width * 0.2f, width * 0.2f, Vector3.Distance(last, next));
                segment.GetComponent<Renderer>().material.color = color * intensity;
                last = next;
            }
            var flash = bolt.AddComponent<Light>();
            flash.color = color;
            flash.intensity = intensity;
            flash.range = lightRange;
            Object.Destroy(bolt, life);
            return bolt;
        }
    }
}
