// Stand-in for the game's code (Assembly-CSharp): not the real game, only the members this project calls.
namespace Singletons
{
}
