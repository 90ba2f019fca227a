namespace PAClientShared
{
    /// <summary>
    /// English plural of a single noun by the regular spelling rules: "file" gives "files",
    /// "box" gives "boxes", "category" gives "categories".
    /// </summary>
    public static class Pluralizer
    {
        public static string ToPlural(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            string lower = text.ToLowerInvariant();
            if (lower.Length > 1 && lower.EndsWith("y") && "aeiou".IndexOf(lower[lower.Length - 2]) < 0)
                return text.Substring(0, text.Length - 1) + "ies";

            if (lower.EndsWith("s") || lower.EndsWith("x") || lower.EndsWith("z") || lower.EndsWith("ch") || lower.EndsWith("sh"))
                return text + "es";

            return text + "s";
        }
    }
}
