namespace GarleBex;

/// <summary>Scans and cleans the rules of Rules.All().</summary>
public static class Cleaner
{
    public sealed class Result { public int Deleted, Failed; public long Freed; public List<string> Errors = []; }

    public static void Scan(Rule rule, CancellationToken ct) => throw new NotImplementedException();
    public static Result Clean(Rule rule, CancellationToken ct) => throw new NotImplementedException();
}

public sealed class CleanPage : Page
{
    public override string Title => L.T("Очистка");
}
