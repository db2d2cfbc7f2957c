namespace WeighbridgeModule.Utils
{
    /// <summary>
    /// Translates texts into the UI's language.
    /// </summary>
    public static class FormTranslator
    {
        /// <summary>
        /// The text in the UI's language; the module ships English only.
        /// </summary>
        public static string T(string text)
        {
            return text;
        }
    }
}
