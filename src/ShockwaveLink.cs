using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using Shockwave;

namespace LowGravity;

/*
 * A soft link to the shockwave plug-in, which throws players: while it has the local player in flight, the fall is
 * slowed by that flight's power.
 */
internal static class ShockwaveLink
{
    internal const string ShockwaveGuid = "Shockwave";

    internal static bool InFlight(out float power)
    {
        power = 0f;
        return Chainloader.PluginInfos.ContainsKey(ShockwaveGuid) && Read(out power);
    }

    /// <summary>
    /// NoInlining keeps the ShockwaveApi references inside this method's own body, so they are resolved only when
    /// that plug-in is loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool Read(out float power)
    {
        power = ShockwaveApi.FlightPower;
        return ShockwaveApi.LocalPlayerInFlight;
    }
}
