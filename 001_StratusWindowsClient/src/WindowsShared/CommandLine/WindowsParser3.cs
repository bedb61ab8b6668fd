using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommandLine;

namespace WindowsShared.CommandLine
{
    /// <summary>
    /// A parse over three verb option types that maps each one with its own typed function.
    /// </summary>
    public class WindowsParser<T1, T2, T3> : WindowsParser<object>
    {
        public WindowsParser(WindowsParser<object> parsed)
            : base(parsed.Result, parsed.InnerParsed, parsed.HelpText, parsed.OutputWriter)
        {
        }

        public Task<int> MapResultAsync(Func<T1, Task<int>> parsedFunc1, Func<T2, Task<int>> parsedFunc2,
            Func<T3, Task<int>> parsedFunc3, Func<IEnumerable<Error>, Task<int>> notParsedFunc)
        {
            WriteHelpIfNotParsed();
            return InnerParsed.MapResult(parsedFunc1, parsedFunc2, parsedFunc3, notParsedFunc);
        }
    }
}
