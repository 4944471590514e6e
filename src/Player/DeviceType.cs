/*
 * Enumerates the three device kinds the player code distinguishes.
 */
namespace SollaVo.Player
{
    enum DeviceType
    {
        Chromecast,
        DLNA,
        AirPlay
    }
}
