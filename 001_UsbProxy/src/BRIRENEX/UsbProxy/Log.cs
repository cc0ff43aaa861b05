namespace BRIRENEX.UsbProxy;

/// <summary>
/// Plainest log: one console line per entry with time, level and category.
/// </summary>
public static class Log
{
    public static void Info(string category, string message) => Write("INFO", category, message);

    public static void Warning(string category, string message) => Write("WARNING", category, message);

    public static void Error(string category, string message) => Write("ERROR", category, message);

    private static void Write(string level, string category, string message)
    {
        Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} [{category}] {message}");
    }
}
