// Stand-in for UnityEngine's GL and QualitySettings: settings holders.
using System;

namespace UnityEngine
{
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
    }

    /// <summary>
    /// Each property here only stores its value. In Unity, setting one changes the current quality
    /// level's setting and the rendering it controls.
    /// </summary>
    public static class QualitySettings
    {
        public static string[] names { get; set; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static int level = 3;

        public static bool softParticles { get; set; } = true;
        public static bool softVegetation { get; set; } = true;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static bool billboardsFaceCameraPosition { get; set; } = true;
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static float lodBias { get; set; } = 1f;
        public static int vSyncCount { get; set; } = 1;
        public static int particleRaycastBudget { get; set; } = 4096;
        public static SkinQuality skinWeights { get; set; } = SkinQuality.Bone4;
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static int maxQueuedFrames { get; set; } = 2;
        public static float resolutionScalingFixedDPIFactor { get; set; } = 1f;
    }
}
