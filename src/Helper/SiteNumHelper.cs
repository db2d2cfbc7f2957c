namespace WeighbridgeModule.Helper
{
    /// <summary>
    /// Compares site and sub-location numbers.
    /// </summary>
    public static class SiteNumHelper
    {
        /// <summary>
        /// True for null, blank or "0".
        /// </summary>
        public static bool IsEmpty(string id)
        {
            return string.IsNullOrWhiteSpace(id) || id.Trim() == "0";
        }

        /// <summary>
        /// True when both are empty or equal once trimmed.
        /// </summary>
        public static bool IsSame(string a, string b)
        {
            if (IsEmpty(a) || IsEmpty(b))
            {
                return IsEmpty(a) && IsEmpty(b);
            }
            return a.Trim() == b.Trim();
        }
    }
}
