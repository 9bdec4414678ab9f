/*
 * Holds measured finger geometry for the three body models that rings are fitted to. Each RingFit
 * is named after a BodyFit model. RingModel.BuildWorn reads its centre, axis, top and side to
 * place the stone, and it reads Radii to mould the worn band around the finger.
 */
using UnityEngine;

namespace Auras
{
    /// <summary>
    /// How a finger wears a ring: the finger's centre and axis, the directions
    /// of its top and side, and its cross-section radius at evenly spaced angles
    /// around the axis, in the player's frame.
    /// </summary>
    internal sealed class RingFit
    {
        /// <summary>
        /// Must match one of BodyFit's model names. It also names and caches the worn band mesh, so
        /// two fits sharing a Name would share one band.
        /// </summary>
        public string Name = "";
        public string Body = "";
        public Vector3 Centre;
        public Vector3 Axis;
        public Vector3 Top;
        public Vector3 Side;
        /// <summary>
        /// Each entry is the finger radius at its index times 2π divided by the count, starting
        /// along Top and turning toward Side. With the 32 samples used here, entry 0 lies along Top
        /// and also seats the stone, and entry 8, at 90 degrees, lies along Side.
        /// </summary>
        public float[] Radii = new float[0];
    }

    internal static class RingFits
    {
        public static readonly RingFit[] All =
        {
            new RingFit
            {
                // The masculine and feminine fits share a centre and axes and differ only in
                // Radii. The slim fit also moves its centre.
                Name = BodyFit.Masculine, Body = "body",
                Centre = new Vector3(-0.61691f, 0.94004f, -0.07649f),
                Axis = new Vector3(-0.66288f, -0.74842f, 0.02138f),
                Top = new Vector3(-0.74859f, 0.66304f, -0f),
                Side = new Vector3(0.01418f, 0.01601f, 0.99977f),
                Radii = new[] { 0.02297f, 0.02432f, 0.02627f, 0.02193f, 0.01838f, 0.01604f, 0.0147f, 0.01405f, 0.01396f, 0.0144f, 0.01549f, 0.0172f, 0.01924f, 0.01737f, 0.01614f, 0.01563f, 0.0157f, 0.01627f, 0.01746f, 0.01925f, 0.01943f, 0.01751f, 0.01625f, 0.01572f, 0.0158f, 0.01651f, 0.01801f, 0.02074f, 0.02472f, 0.02336f, 0.02246f, 0.02233f },
            },
            new RingFit
            {
                Name = BodyFit.Feminine, Body = "bodyfem",
                Centre = new Vector3(-0.61691f, 0.94004f, -0.07649f),
                Axis = new Vector3(-0.66288f, -0.74842f, 0.02138f),
                Top = new Vector3(-0.74859f, 0.66304f, -0f),
                Side = new Vector3(0.01418f, 0.01601f, 0.99977f),
                Radii = new[] { 0.01833f, 0.01939f, 0.02099f, 0.01749f, 0.01475f, 0.01303f, 0.0121f, 0.0117f, 0.01175f, 0.01226f, 0.01334f, 0.01495f, 0.01382f, 0.01238f, 0.01141f, 0.01097f, 0.011f, 0.01154f, 0.01269f, 0.01439f, 0.01543f, 0.014f, 0.01308f, 0.01272f, 0.01286f, 0.01355f, 0.01496f, 0.01725f, 0.02018f, 0.01876f, 0.01794f, 0.01784f },
            },
            new RingFit
            {
                Name = BodyFit.Slim, Body = "bodyfem_slim",
                Centre = new Vector3(-0.59813f, 0.96163f, -0.07279f),
                Axis = new Vector3(-0.66288f, -0.74842f, 0.02138f),
                Top = new Vector3(-0.74859f, 0.66304f, -0f),
                Side = new Vector3(0.01418f, 0.01601f, 0.99977f),
                Radii = new[] { 0.01486f, 0.01571f, 0.017f, 0.01429f, 0.01212f, 0.01073f, 0.00997f, 0.00965f, 0.00969f, 0.0101f, 0.01098f, 0.01228f, 0.0112f, 0.01005f, 0.00928f, 0.00893f, 0.00896f, 0.00939f, 0.01031f, 0.01166f, 0.01241f, 0.01128f, 0.01055f, 0.01027f, 0.01038f, 0.01092f, 0.01204f, 0.01389f, 0.01634f, 0.01520f, 0.01454f, 0.01446f },
            },
        };
    }
}
