/*
 * RegularText — a TMP text preprocessor that runs text through the regular
 * markup rule.
 */

using TMPro;

namespace CyriBex.Core
{
    internal sealed class RegularText : ITextPreprocessor
    {
        /// <summary>
        /// It holds no state, so one shared instance serves every text component.
        /// </summary>
        internal static readonly RegularText Instance = new RegularText();

        public string PreprocessText(string text)
        {
            return TypographyRules.RegularMarkup(text);
        }
    }
}
