using System;

namespace WelmeVo
{
    /// <summary>
    /// Encoder figures for one named profile. An unknown name is taken as "auto", which picks a
    /// profile from the source size so that larger screens get more bits a second.
    /// </summary>
    public sealed class H264QualitySettings
    {
        public int TargetBitrateKbps { get; private set; }
        public int MaxFrameRate { get; private set; }
        public int KeyFrameIntervalFrames { get; private set; }

        public static H264QualitySettings ForProfile(string profile, int width, int height)
        {
            switch ((profile ?? "").Trim().ToLowerInvariant())
            {
                case "low":
                    return new H264QualitySettings { TargetBitrateKbps = 800, MaxFrameRate = 15, KeyFrameIntervalFrames = 60 };
                case "balanced":
                    return new H264QualitySettings { TargetBitrateKbps = 2500, MaxFrameRate = 30, KeyFrameIntervalFrames = 120 };
                case "high":
                    return new H264QualitySettings { TargetBitrateKbps = 6000, MaxFrameRate = 30, KeyFrameIntervalFrames = 120 };
                default:
                    long pixels = (long)Math.Max(0, width) * Math.Max(0, height);
                    return ForProfile(pixels <= 640 * 480 ? "low" : (pixels <= 1920 * 1080 ? "balanced" : "high"), width, height);
            }
        }
    }
}
