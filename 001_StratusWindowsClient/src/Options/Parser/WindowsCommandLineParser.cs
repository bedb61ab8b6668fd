/*
 * Parses command-line verbs with the CommandLine library and reshapes its help text. Every Parse
 * overload forwards the verb types to ParseArguments. ParseGeneric sorts the outcome into a
 * WindowsParsedResult, and CreateHelp builds the help string with WindowsSentenceBuilder. The
 * string then passes through text fixes for headings, example indentation and option dashes. The
 * result, parsed value, help and output writer are bundled into a WindowsParser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options.Parser
{
    public static class WindowsCommandLineParser
    {
        /// <summary>
        /// With HelpWriter set to null, the library prints nothing itself. Help is built by
        /// CreateHelp and passed to WindowsParser with the output writer instead.
        /// </summary>
        private static readonly CommandLine.Parser Parser = new(settings => { settings.HelpWriter = null; });
        private const int MaxDisplayWidth = 200;
        private const string ExamplePostSuffix = "";

        public static WindowsParser<object> Parse<T1>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1));
        }

        public static WindowsParser<object> Parse<T1, T2>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2));
        }

        public static WindowsParser<object> Parse<T1, T2, T3>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3));
        }

        /// <summary>
        /// This overload writes to Console.Out and wraps the untyped parser in the typed
        /// WindowsParser&lt;T1, T2, T3&gt;.
        /// </summary>
        public static WindowsParser<T1, T2, T3> Parse<T1, T2, T3>(IEnumerable<string> args)
        {
            return new WindowsParser<T1, T2, T3>(Parse<T1, T2, T3>(args, Console.Out));
        }

        public static WindowsParser<object> Parse<T1, T2, T3, T4>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4));
        }

        public static WindowsParser<object> Parse<T1, T2, T3, T4, T5>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5));
        }

        public static WindowsParser<object> Parse<T1, T2, T3, T4, T5, T6>(IEnumerable<string> args, TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6));
        }

        public static WindowsParser<object> Parse<T1, T2, T3, T4, T5, T6, T7>(IEnumerable<string> args,
            TextWriter output)
        {
            return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6),
                typeof(T7));
        }

        private static WindowsParser<object> ParseArguments(IEnumerable<string> args, TextWriter output,
            params Type[] types)
        {
            // With several verb types, the library returns a ParserResult<object> that holds an
            // instance of the matched verb class.
            var parsed = Parser.ParseArguments(args, types);
            return ParseGeneric(parsed, output);
        }

        private static WindowsParser<T> ParseGeneric<T>(ParserResult<T> parsed, TextWriter output)
        {
            var result = WindowsParsedResult.Success;

            // The callback runs only when parsing failed, so result stays Success otherwise. Only
            // the first error decides the outcome: no verb gives NoVerb, --version gives
            // VersionRequested, and anything else gives Error.
            parsed.WithNotParsed(errors =>
            {
                var first = errors.First();
                switch (first?.Tag)
                {
                    case ErrorType.NoVerbSelectedError:
                        result = WindowsParsedResult.NoVerb;
                        break;
                    case ErrorType.VersionRequestedError:
                        result = WindowsParsedResult.VersionRequested;
                        break;
                    default:
                        result = WindowsParsedResult.Error;
                        break;
                }
            });

            // Help text is built even on success, so the caller always receives a help string.
            var helpString = CreateHelp(parsed, result);
            return new WindowsParser<T>(result, parsed, helpString, output);
        }

        private static string CreateHelp<T>(ParserResult<T> parsed, WindowsParsedResult res)
        {
            // The stock builder is kept only to look up its usage heading, which is then replaced
            // with the custom heading.
            var defaultBuilder = SentenceBuilder.Create();
            var newBuilder = new WindowsSentenceBuilder();

            var helpText = HelpText.AutoBuild(parsed,
                current =>
                {
                    // This replaces the library's HelpText with one that uses the custom sentence
                    // builder. It copies the heading and layout flags and widens the display to
                    // 200 columns.
                    var newHelpText = new HelpText(newBuilder)
                    {
                        Copyright = current.Copyright,
                        Heading = current.Heading,
                        AdditionalNewLineAfterOption = current.AdditionalNewLineAfterOption,
                        AddDashesToOption = current.AddDashesToOption,
                        MaximumDisplayWidth = MaxDisplayWidth,
                        AddEnumValuesToHelpText = current.AddEnumValuesToHelpText
                    };

                    return HelpText.DefaultParsingErrorsHandler(parsed, newHelpText);
                },
                example => new Example(example.HelpText ?? "", example.Sample),
                true, MaxDisplayWidth);

            // For a version request, only the heading line is returned, without usage or options.
            if (res == WindowsParsedResult.VersionRequested)
            {
                return helpText.Heading;
            }

            // Order of fixes: swap the usage heading, then the headings and example indentation,
            // then the option dashes.
            return HelpDashesFix(NewLineFix(helpText.ToString().Replace(defaultBuilder.UsageHeadingText(), newBuilder.UsageHeadingText()),
                newBuilder));
        }

        private static string NewLineFix(string helpString, SentenceBuilder newBuilder)
        {
            helpString = helpString.Replace("ERROR(S):", Environment.NewLine + newBuilder.ErrorsHeadingText());
            helpString = helpString.Replace("USAGE:", Environment.NewLine + newBuilder.UsageHeadingText());
            helpString = helpString.Replace("EXAMPLES:", Environment.NewLine + newBuilder.UsageHeadingText());

            helpString = ExamplesIndentFix(helpString, "EXAMPLES:");
            return helpString;
        }

        private static string ExamplesIndentFix(string helpString,
            string exampleStartString)
        {
            // The examples block runs from the marker to the first blank line. If either the
            // marker or the blank line is missing, the text is returned unchanged.
            var startExamples = helpString.IndexOf(exampleStartString, StringComparison.Ordinal);
            if (startExamples == -1)
            {
                return helpString;
            }

            var startLength = startExamples + exampleStartString.Length;
            var remainingStr = helpString[startLength..];
            var endExamples =
                remainingStr.IndexOf(Environment.NewLine + Environment.NewLine, StringComparison.Ordinal);

            if (endExamples == -1)
            {
                return helpString;
            }

            // Here endExamples is an offset within remainingStr, so it serves as the block's
            // length. Each line ending in ':' gets two extra spaces before the following line.
            var middleStr = helpString.Substring(startLength, endExamples);
            var replaceStr = middleStr.Replace(":" + Environment.NewLine, ":" + Environment.NewLine + "  ");
            // The block is removed and the indented copy is inserted at the same start, leaving
            // the text outside the block as it was.
            helpString = helpString.Remove(startLength, endExamples);
            helpString = helpString.Insert(startLength, replaceStr);

            return helpString;
        }

        private static string HelpDashesFix(string helpString)
        {
            // Option lines such as "\n  l, loglevel" become "\n  -l, --loglevel", and help and
            // version get "--" plus a space. The pattern's \n also matches the LF of a CRLF.
            if (Regex.Match(helpString, @"\n  ([a-z]), ([a-z]*)").Success)
            {
                helpString = Regex.Replace(helpString, @"\n  ([a-z]), ([a-z]*)", "\n  -$1, --$2");
                helpString = Regex.Replace(helpString, @"\n  (help)", "\n  --$1 ");
                helpString = Regex.Replace(helpString, @"\n  (version)", "\n  --$1 ");
            }
            else
            {
                // With no short options, "\n  help  " becomes "\n  --help". Both are eight
                // characters, so the column alignment is kept.
                helpString = Regex.Replace(helpString, @"\n  (help)  ", "\n  --$1");
                helpString = Regex.Replace(helpString, @"\n  (version)  ", "\n  --$1");
            }

            return helpString;
        }
    }
}
