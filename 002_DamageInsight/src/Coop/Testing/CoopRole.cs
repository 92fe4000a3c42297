/*
 * Which side this machine plays in a co-op test, or none.
 */
namespace DamageInsight.Coop.Testing
{
    public enum CoopRole
    {
        None,
        Host,
        Join,
    }
}
