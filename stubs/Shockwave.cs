// Stand-in for the shockwave plug-in's side of ShockwaveLink: that plug-in throws players with a shockwave and sets
// these while the local player is in flight.
namespace Shockwave
{
    public static class ShockwaveApi
    {
        public static bool LocalPlayerInFlight;
        public static float FlightPower;
    }
}
