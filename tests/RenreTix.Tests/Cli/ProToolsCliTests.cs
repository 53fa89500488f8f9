using RenreTix.Desktop.Cli;

namespace RenreTix.Tests.Cli;

public sealed class ProToolsCliTests : IDisposable
{
    private readonly CliServices _cli = new();

    public void Dispose() => _cli.Dispose();

    private void Dump(string name)
    {
        var d = Directory.CreateDirectory("/tmp/clidump").FullName;
        foreach (var f in Directory.GetFiles(_cli.Output)) File.WriteAllText(Path.Combine(d, name + "_" + Path.GetFileName(f) + ".txt"), CliServices.Text(f));
    }

    [Fact]
    public void Calendar()
    {
        Assert.True(ProToolsCli.ExportCalendar(_cli.Provider, _cli.Output, "2026", "2"));
        Dump("calendar");
    }

    [Fact]
    public void Takujitsu()
    {
        Assert.True(ProToolsCli.ExportTakujitsu(_cli.Provider, _cli.Output, "2026/10/19", "30", "検証 花子", "Work", null, null));
        Dump("takujitsu");
    }

    [Fact]
    public void Techo()
    {
        Assert.True(ProToolsCli.ExportTecho(_cli.Provider, _cli.Output, "2027", "検証 花子"));
        Dump("techo");
    }

    [Fact]
    public void Diff()
    {
        Assert.True(ProToolsCli.ExportDiff(_cli.Provider, _cli.Output, "2026/04/01 10:00", "検証 花子", null, null, null, "7 8 9 8 7 6"));
        Dump("diff");
    }

    [Fact]
    public void DiffFirst()
    {
        Assert.True(ProToolsCli.ExportDiff(_cli.Provider, _cli.Output, null, "検証 花子", null, null, null, null));
        Dump("difffirst");
    }
}
