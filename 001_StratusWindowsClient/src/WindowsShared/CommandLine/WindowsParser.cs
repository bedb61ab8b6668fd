/*
 * Wraps a CommandLineParser result together with the program's help text and an output writer, so
 * that mapping verbs to handlers first prints the help when the parse was not a success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CommandLine;

namespace WindowsShared.CommandLine
{
    /// <summary>
    /// A parse result with its help text; mapping a result that did not parse writes the help to
    /// the output before the not-parsed function runs.
    /// </summary>
    public class WindowsParser<T>
    {
        private readonly string _help;
        private readonly TextWriter _output;

        public WindowsParser(WindowsParsedResult result, ParserResult<T> parsed, string help, TextWriter output)
        {
            Result = result;
            InnerParsed = parsed;
            _help = help;
            _output = output;
        }

        public WindowsParsedResult Result { get; }

        public ParserResult<T> InnerParsed { get; }

        public Task<int> MapResultAsync<T1, T2, T3, T4, T5, T6, T7>(Func<T1, Task<int>> parsedFunc1,
            Func<T2, Task<int>> parsedFunc2, Func<T3, Task<int>> parsedFunc3, Func<T4, Task<int>> parsedFunc4,
            Func<T5, Task<int>> parsedFunc5, Func<T6, Task<int>> parsedFunc6, Func<T7, Task<int>> parsedFunc7,
            Func<IEnumerable<Error>, Task<int>> notParsedFunc)
        {
            WriteHelpIfNotParsed();
            // The result is viewed as ParserResult<object> to reach the library's MapResult
            // overload for seven verb types; each parsedFunc runs for its own options type, and
            // notParsedFunc receives the errors.
            return ((ParserResult<object>)(object)InnerParsed).MapResult(parsedFunc1, parsedFunc2, parsedFunc3,
                parsedFunc4, parsedFunc5, parsedFunc6, parsedFunc7, notParsedFunc);
        }

        internal string HelpText => _help;

        internal TextWriter OutputWriter => _output;

        protected void WriteHelpIfNotParsed()
        {
            // Any Result other than Success prints the help, once per call.
            if (Result != WindowsParsedResult.Success)
            {
                _output.WriteLine(_help);
            }
        }
    }
}
