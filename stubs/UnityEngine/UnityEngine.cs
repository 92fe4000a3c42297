// Stand-in for the Unity engine (UnityEngine namespace): not the real engine, only the members this project calls.
namespace UnityEngine
{
}
