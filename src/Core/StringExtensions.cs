namespace Carbon.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text itself when the condition holds, otherwise the alternative.
        /// </summary>
        public static string When(this string text, bool condition, string otherwise) => condition ? text : otherwise;
    }
}
