using System.IO;
using Xunit;

public class RollbackCheckerTests {
    const string Checker = "DorreTixRecovery/DorreTixRecovery.exe";
    static readonly string Data = Path.Combine(Programs.Bin, "..", "tests", "data");
    readonly string home = Programs.NewHome();

    [Fact]
    public void SelfTestAcceptsTheSignedReleaseInstallerAndPrevious() {
        var result = Programs.Run(home, Checker, "--self-test \"" + Path.Combine(Data, "release.json") + "\" \"" + Path.Combine(Data, "installer.exe") + "\" \"" + Path.Combine(Data, "previous.json") + "\"");
        Assert.Equal(0, result.Exit);
        Assert.Equal("{\"passed\":true,\"checks\":11,\"systemSettingsChanged\":false,\"installerExecuted\":false}", result.Output.Trim());
    }

    [Fact]
    public void SelfTestRejectsATamperedRecord() {
        string release = File.ReadAllText(Path.Combine(Data, "release.json"));
        int at = release.IndexOf("\"signature\":\"") + 13;
        string tampered = Path.Combine(home, "release.json");
        File.WriteAllText(tampered, release.Substring(0, at) + (release[at] == 'A' ? 'B' : 'A') + release.Substring(at + 1));
        Assert.Equal(3, Programs.Run(home, Checker, "--self-test \"" + tampered + "\"").Exit);
    }
}
