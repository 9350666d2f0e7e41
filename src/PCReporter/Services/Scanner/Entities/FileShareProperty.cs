/*
 * One file share; two shares are equal only when name, path, description and status all match.
 */
namespace PCReporter.Services.Scanner.Entities
{
    public class FileShareProperty
    {
        public string name;
        public string path;
        public string description;
        public string status;

        public override bool Equals(object obj)
        {
            return obj is FileShareProperty other && name == other.name && path == other.path
                && description == other.description && status == other.status;
        }

        /// <summary>
        /// Hashes on name only, so a share whose status changes keeps its hash but no longer
        /// compares equal.
        /// </summary>
        public override int GetHashCode()
        {
            return name?.GetHashCode() ?? 0;
        }
    }
}
