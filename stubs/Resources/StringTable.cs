// Stand-in for the program's hidden string table. The real table is not part of this code;
// each call returns a marker that names the id, so texts built from it carry markers where
// the hidden words stand. It decodes nothing.
namespace Resources
{
    /// <summary>
    /// Stand-in string table: every id reads as a marker that names it.
    /// </summary>
    public static class StringTable
    {
        /// <summary>
        /// Returns the marker for the given id, such as [#1426]. It holds no brace, so
        /// string.Format leaves it as it is.
        /// </summary>
        public static string GetString(int id)
        {
            return "[#" + id + "]";
        }
    }
}
