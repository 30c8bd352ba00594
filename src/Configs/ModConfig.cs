/*
 * Binds the mod's four settings to the BepInEx config file and exposes the entries so other code
 * can read them through Value. Init must run before any property is read, because each property
 * stays null until it is bound. The bucket capacity is also pushed into BucketWaterMath.Capacity
 * when it is bound and again whenever the setting changes.
 */
using BepInEx.Configuration;
using Terraform.Water;

namespace Terraform.Configs;

public static class ModConfig
{
    public static ConfigEntry<float> BrushSize { get; private set; }
    public static ConfigEntry<float> StonePerCubicMeter { get; private set; }
    public static ConfigEntry<bool> DebugMode { get; private set; }
    public static ConfigEntry<float> BucketCapacity { get; private set; }

    /// <summary>
    /// Stores the capacity as the configured value divided by 0.25. The default of 4 becomes 16,
    /// and the allowed range of 0.25–50 maps to 1–200.
    /// </summary>
    private static void ApplyBucketCapacity()
    {
        BucketWaterMath.Capacity = BucketCapacity.Value / 0.25f;
    }

    public static void Init(ConfigFile config)
    {
        BucketCapacity = config.Bind(
            "Water",
            "BucketCapacity",
            4f,
            new ConfigDescription(
                "Water the bucket holds, in cubic metres. Applied live.",
                new AcceptableValueRange<float>(0.25f, 50f)));
        // The handler is subscribed first and then applied once, so BucketWaterMath matches the
        // value loaded from the file and follows later edits.
        BucketCapacity.SettingChanged += (_, _) => ApplyBucketCapacity();
        ApplyBucketCapacity();

        BrushSize = config.Bind(
            "Digging",
            "BrushSize",
            2f,
            new ConfigDescription(
                "Radius of the dig brush in world units.",
                new AcceptableValueRange<float>(0.5f, 8f)));

        StonePerCubicMeter = config.Bind(
            "Digging",
            "StonePerCubicMeter",
            0.4f,
            new ConfigDescription(
                "Stone dropped per cubic metre of ground the pickaxe removes. Hoe level / smooth that fills ground is paid back from later digs. Applied live.",
                new AcceptableValueRange<float>(0f, 5f)));

        DebugMode = config.Bind(
            "Debug",
            "DebugMode",
            false,
            "Log extra info to the BepInEx console and enable the debug keys (F1 smooth, F3 raise, F4 dig, F10-F12 diagnostics).");
    }
}
