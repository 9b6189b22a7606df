/*
 * Translation flags stored in a byte, plus a request struct holding the term, text and language
 * codes.
 */
namespace I2.Loc
{
    public enum TranslationFlag : byte
    {
        AutoTranslated_Normal = 1,
        AutoTranslated_Touch,
        /// <summary>
        /// 0xFF sets every bit of the byte.
        /// </summary>
        AutoTranslated_All = 0xFF
    }
    public struct TranslationRequest
    {
        public string Term;
        public string Text;
        public string LanguageCode;
        public string[] TargetLanguagesCode;
        public string[] Results;
    }
}
