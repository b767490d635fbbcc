using Spectre.Console;

namespace talnofen.tools.Publish;

internal static class Extensions
{
    /// <summary>
    /// Awaits the action for each item in turn.
    /// </summary>
    public static async Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> action)
    {
        foreach (var item in source)
        {
            await action(item);
        }
    }

    public static void LogMarkupLine(this ProgressContext context, string markup, params object[] args) =>
        AnsiConsole.MarkupLine(markup, args);
}
