/*
 * Global switches and tuning values that the avatar appearance binding reads on each refresh to
 * gate its experimental materials and scale their lighting.
 */
namespace WKPmxAvatar;

public static class AppearanceOptions
{
    public static bool Enabled;
    public static bool SceneLighting = true;
    public static bool EyeFaceContext = true;
    public static bool EyeShadowFeather = true;
    public static bool EyeCoherence = true;
    public static float AmbientFloor = 0.12f;
    public static float MinimumVisibility = 0.28f;
    public static float Exposure = 1.0f;
    public static float Brightness = 0.8f;
}
