using System.Globalization;

namespace ResourceStrings
{
    /// <summary>
    /// Stands where the agent's hidden strings are looked up. The strings are not decoded here:
    /// each lookup gives its key as text.
    /// </summary>
    public static class StringTable
    {
        public static string Get(int key)
        {
            return key.ToString(CultureInfo.InvariantCulture);
        }

        public static string GetString(int key)
        {
            return Get(key);
        }
    }
}
