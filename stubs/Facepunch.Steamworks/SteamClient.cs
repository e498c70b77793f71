// Stand-in for the Steam client (Facepunch.Steamworks): the signed-in user, set by whoever starts the game.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }

    public static class SteamClient
    {
        // false until the starter signs a user in
        public static bool IsValid { get; set; }

        public static SteamId SteamId { get; set; }

        public static string Name { get; set; }
    }
}
