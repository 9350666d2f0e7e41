/*
 * A key, value and description attached to a system software entry; equal only when all three
 * strings match, hashed by key alone.
 */
namespace PCReporter.Services.Scanner.Entities
{
    public class ExtraInfo
    {
        public string key;
        public string value;
        public string description;

        public override bool Equals(object obj)
        {
            return obj is ExtraInfo other && key == other.key && value == other.value && description == other.description;
        }

        public override int GetHashCode()
        {
            return key?.GetHashCode() ?? 0;
        }
    }
}
