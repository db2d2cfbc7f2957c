namespace GenLib.MCalc
{
    /// <summary>
    /// Formats the lines of a billing details text.
    /// </summary>
    public static class BillingDetail
    {
        /// <summary>
        /// One aligned line: the label padded to a column, the value and the note when given.
        /// </summary>
        public static string FormatField(string label, object value, object note = null)
        {
            var line = string.Format("{0,-24}{1}", label, value);
            var noteText = note == null ? string.Empty : note.ToString();
            return noteText.Length == 0 ? line : line + " " + noteText;
        }
    }
}
