// Stand-in for BepInEx's Paths: not the real BepInEx, only the members this project calls.
namespace BepInEx
{
}
