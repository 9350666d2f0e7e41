/*
 * A local account, equal when name and sid both match and hashed by sid, so a renamed account
 * keeps its hash but compares unequal.
 */
namespace PCReporter.Services.Scanner.Entities
{
    /// <summary>
    /// A local user account.
    /// </summary>
    public class UsersProperty
    {
        public string name;
        public string sid;

        public override bool Equals(object obj)
        {
            return obj is UsersProperty other && name == other.name && sid == other.sid;
        }

        public override int GetHashCode()
        {
            return sid?.GetHashCode() ?? 0;
        }
    }
}
