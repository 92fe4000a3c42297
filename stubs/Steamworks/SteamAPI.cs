// Stand-in for Steamworks.NET: not the real Steam API, only the members this project calls.
namespace Steamworks
{
}
