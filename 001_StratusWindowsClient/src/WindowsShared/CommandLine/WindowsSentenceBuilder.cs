/*
 * Supplies the CommandLineParser's help and error wording: every member forwards to the library's
 * default builder, except the usage heading, which always reads "EXAMPLES:".
 */
using System;
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace WindowsShared.CommandLine
{
    /// <summary>
    /// The library's sentences, with the usage section headed "EXAMPLES:" as the help fixes of
    /// WindowsCommandLineParser expect.
    /// </summary>
    public class WindowsSentenceBuilder : SentenceBuilder
    {
        /// <summary>
        /// Each instance creates its own default builder once, and the overriding members return
        /// that builder's functions unchanged.
        /// </summary>
        private readonly SentenceBuilder _default = Create();

        public override Func<string> RequiredWord => _default.RequiredWord;

        public override Func<string> OptionGroupWord => _default.OptionGroupWord;

        public override Func<string> ErrorsHeadingText => _default.ErrorsHeadingText;

        public override Func<string> UsageHeadingText => () => "EXAMPLES:";

        public override Func<bool, string> HelpCommandText => _default.HelpCommandText;

        public override Func<bool, string> VersionCommandText => _default.VersionCommandText;

        public override Func<Error, string> FormatError => _default.FormatError;

        /// <summary>
        /// SentenceBuilder's abstract members each need an override, so every one is forwarded even
        /// when its wording is unchanged.
        /// </summary>
        public override Func<IEnumerable<MutuallyExclusiveSetError>, string> FormatMutuallyExclusiveSetErrors =>
            _default.FormatMutuallyExclusiveSetErrors;
    }
}
