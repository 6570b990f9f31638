/*
 * Adds IsEmpty, true for null, empty or whitespace-only strings.
 */
namespace service.Extensions
{
    public static class GTExtensions
    {
        public static bool IsEmpty(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }
    }
}
