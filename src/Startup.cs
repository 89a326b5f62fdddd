namespace GarleBex;

public sealed class StartItem
{
    public string Name = "", Location = "", KindText = "", Command = "", Publisher = "", Extra = "";
    public StartKind Kind;
    public bool Enabled = true, Microsoft;
}

public static class Startup
{
    public static List<StartItem> Autoruns() => throw new NotImplementedException();
    public static List<StartItem> Tasks(bool ms) => throw new NotImplementedException();
    public static List<StartItem> Services(bool ms) => throw new NotImplementedException();
    public static void SetEnabled(StartItem item, bool on) => throw new NotImplementedException();
    public static void SetServiceMode(StartItem item, string? mode) => throw new NotImplementedException();
    public static void Delete(StartItem item) => throw new NotImplementedException();
    public static string ExePath(string command) => throw new NotImplementedException();
}
