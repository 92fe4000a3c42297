// The start: stands in for the game's executable with BepInEx installed; not the real game.
namespace Host
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
