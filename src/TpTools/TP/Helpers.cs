namespace TP.Helpers
{
    /// <summary>
    /// TP courts are equal when their IDs are
    /// </summary>
    public class CourtIDComparer : IEqualityComparer<Court>
    {
        /// <summary>
        /// Two nulls are equal, while a null and a court never are.
        /// </summary>
        public bool Equals(Court? x, Court? y) => x?.ID == y?.ID;
        public int GetHashCode(Court obj) => obj.ID.GetHashCode();
    }

    internal static class DebugFile
    {
        private static int s_count = 0;

        /// <summary>
        /// Saves a document of TP's traffic in the debug directory, when one is set
        /// </summary>
        public static void Save(string? directory, string name, string text)
        {
            if (string.IsNullOrEmpty(directory))
                return;

            Directory.CreateDirectory(directory);
            // The counter keeps names distinct when several documents land in the same second,
            // giving names like "yyyyMMdd-HHmmss-7-tv.xml".
            File.WriteAllText(Path.Combine(directory, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref s_count)}-{name}.xml"), text);
        }
    }
}
