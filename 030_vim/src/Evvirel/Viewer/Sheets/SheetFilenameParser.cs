/*
 * Splits a sheet file name into name, description and revision with one lazily built regular
 * expression. Parse strips directory and extension, runs the pattern and copies each non-empty
 * named group, trimmed, into its out value. Parts the pattern does not find stay null, except
 * name, which keeps the bare file name. For example, "A-000 - Info (C3).pdf" gives name "A-000",
 * description "Info" and revision "C3".
 */
using System;
using System.Text.RegularExpressions;
using System.IO;


namespace Evvirel.Viewer.Sheets
{
    public static class SheetFilenameParser
    {
        private const string NameLabel = "name";
        private const string DescriptionLabel = "description";
        private const string RevisionLabel = "revision";

        private static Regex RegexInstance => RegexLazy.Value;

        /// <summary>
        /// Anchored at the start, the name runs up to the first whitespace, underscore or bracket,
        /// so a hyphen stays inside it, as in "A-000".
        /// </summary>
        private static string NamePattern { get; } = @"^(?<name>([^\s_\[\]\(\)\{\}]+))";
        private static string DescriptionPattern { get; } = @"(?<description>.*)";
        /// <summary>
        /// The same group name appears in all three bracket styles, so whichever style matches
        /// fills revision.
        /// </summary>
        private static string RevisionPattern { get; } = @"(?:(\((?<revision>.*)\))|(\[(?<revision>.*)\])|(\{(?<revision>.*)\}))";
        /// <summary>
        /// Static initializers run in textual order, so the three part patterns must stay declared
        /// above this one. For "A-000 - Info (C3)", the greedy description first takes "Info (C3)".
        /// It then backs off until the revision brackets match, leaving "Info " and "C3". The
        /// second top-level alternative is optional and can match empty text.
        /// </summary>
        public static string Pattern { get; } = NamePattern + @"(?: *[-_]? *(?:" + DescriptionPattern + RevisionPattern + @"|" + DescriptionPattern + "))|(?: *[-_]? *(?:" + RevisionPattern + @"|" + DescriptionPattern + "))?";

        /// <summary>
        /// SheetName "A-000 - Info (C3)"
        ///  -> Path: "AnyPath/Name - Description (Revision).pdf"
        ///  -> name: "A-000", description: "Info", revision "C3"
        /// (The revision is enclosed in (), [] or {})
        /// </summary>
        /// <param name="filename">With or without extension</param>
        public static void Parse(string filename, out string name, out string description, out string revision)
        {
            // GetFileNameWithoutExtension also drops any directory, so a full path works too.
            name = Path.GetFileNameWithoutExtension(filename); // Just in case (name is enclosed in filename)
            description = null;
            revision = null;

            System.Text.RegularExpressions.MatchCollection matches = RegexInstance.Matches(name);
            // Matches can include empty matches, such as one at the end of the text. The non-empty
            // checks stop those from wiping earlier values; a later non-empty group still
            // overwrites an earlier one.
            foreach (Match match in matches)
            {
                GroupCollection groups = match.Groups;
                if (groups[NameLabel].Success && !string.IsNullOrEmpty(groups[NameLabel].Value))
                    name = groups[NameLabel].Value.Trim();
                if (groups[DescriptionLabel].Success && !string.IsNullOrEmpty(groups[DescriptionLabel].Value))
                    description = groups[DescriptionLabel].Value.Trim();
                if (groups[RevisionLabel].Success && !string.IsNullOrEmpty(groups[RevisionLabel].Value))
                    revision = groups[RevisionLabel].Value.Trim();
            }
        }

        private static Lazy<Regex> RegexLazy { get; } = new Lazy<Regex>(() => new Regex(Pattern));
    }
}
