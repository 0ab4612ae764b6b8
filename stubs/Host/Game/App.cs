// Stands in for the game's app services: the telemetry logger's account ids (KoinGames.Game.App.Telemetry) and the
// signed-in user with the active deck (KoinGames.Game.App.MapleIntegration).
using KoinGames.Maple.UserData;

namespace KoinGames.Game.App.Telemetry
{
    public static class ClientBetterStackLogger
    {
        public static bool _hasKoinId;
        public static long _koinId;
        public static bool _hasBeamablePlayerId;
        public static long _beamablePlayerId;
    }
}

namespace KoinGames.Game.App.MapleIntegration
{
    public sealed class MapleUser : Il2CppSystem.Object
    {
        public MapleUser() { }
        public MapleUser(IntPtr pointer) : base(pointer) { }

        public UserDeck? ActiveDeck { get => Get<UserDeck>(); set => Set(value); }
    }

    public static class UnityMaple
    {
        /// <summary>The signed-in user; null before sign-in.</summary>
        public static MapleUser? LocalUser { get; set; }
    }
}
