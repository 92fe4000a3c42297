/*
 * Holds the outcome of a lobby enter attempt: the lobby id, whether the call itself failed on I/O,
 * and an integer response whose values 1 to 7 the constants Success through Limited name.
 */
namespace DamageInsight.Coop.Net
{
    internal readonly struct LobbyEnterResult
    {
        public const int Success = 1;
        public const int DoesntExist = 2;
        public const int NotAllowed = 3;
        public const int Full = 4;
        public const int Error = 5;
        public const int Banned = 6;
        public const int Limited = 7;

        public readonly ulong Lobby;
        /// <summary>
        /// True when the Steam call itself reported an I/O failure.
        /// </summary>
        public readonly bool IoFailure;
        public readonly int Response;

        public LobbyEnterResult(ulong lobby, bool ioFailure, int response)
        {
            Lobby = lobby;
            IoFailure = ioFailure;
            Response = response;
        }
    }
}
