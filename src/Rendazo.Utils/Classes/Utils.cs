using System;
using System.Diagnostics;
using System.Linq;

namespace Rendazo.Utils.Classes
{
public static class Utils
{
    /// <summary>
    /// The current call stack as text: at most maxFrames lines after skipping skipFrames, only lines the filter accepts.
    /// </summary>
    public static string GetStackAsString(int maxFrames, int skipFrames = 0, Func<string, bool>? filter = null)
    {
        var lines = new StackTrace(skipFrames + 1, false).GetFrames()
                                                         .Where(f => f.GetMethod() != null)
                                                         .Select(f => "at " + f.GetMethod().DeclaringType?.FullName + "." + f.GetMethod().Name)
                                                         .Where(l => filter == null || filter(l))
                                                         .Take(maxFrames);
        return string.Join(Environment.NewLine, lines);
    }
}
}
