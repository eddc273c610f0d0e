using Xunit;

namespace OpenAT.Tests.View;

public sealed class StartTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("openat-data-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public void StartsWithTheMadeUpInstall()
    {
        var (exit, output) = Repo.Play(_data, "-openat-install", Repo.Install, "-openat-auto", "wait 30; shot " + Path.Combine(_data, "a.png") + "; quit");
        Assert.Equal(0, exit);
        Assert.Contains("using the install", output);
        Assert.True(File.Exists(Path.Combine(_data, "a.png")), output);
    }
}
