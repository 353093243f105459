using BepInEx.Configuration;

namespace Wispbone;

/// <summary>
/// Tags a setting with the attributes the Configuration Manager mod reads from its <c>Tags</c> (only the
/// Order is used here). Like the Configuration Manager's own ConfigurationManagerAttributes class, the
/// tagged object matches by shape rather than by type.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Within a section the Configuration Manager lists a higher Order first, so Tracked (3) comes
    /// before IgnoredSources (1).
    /// </summary>
    public int? Order;
}
