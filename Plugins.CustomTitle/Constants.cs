namespace Plugins.CustomTitle
{
    /// <summary>
    /// A rule is one line of a rules file: process;title pattern;title replacement;document
    /// pattern;document replacement. Lines starting with the comment character are skipped.
    /// </summary>
    internal static class Constants
    {
        public const string RulesFileName = "Plugins-CustomTitle.rules.xml";
        public const string LocalRulesFileName = "Plugins-CustomTitle.local-rules.xml";
        public const string CommentChar = "#";
        public static readonly char[] Delimiter = { ';' };

        public const int ActivityReplaceFieldIndex = 2;
        public const int CategoryExtractFieldIndex = 3;
        public const int CategoryReplaceFieldIndex = 4;

        /// <summary>A whole match plus at least one group.</summary>
        public const int ActivityMinGroupCount = 2;
        public const int CategoryMinGroupCount = 2;

        public const string CustomRuleDocumentType = "CustomTitle";
    }
}
