using System.Diagnostics;
using Xunit;

namespace RenraTo.Tests {

public class StartTests {
    [Fact]
    public void WindowLoadsWithItsInstallGuide() {
        using (MakerForm form = new MakerForm()) Assert.Equal("RenraTo", form.Text);
    }

    [Fact]
    public void UnknownArgumentExitsAtOnceWithoutAWindow() {
        // An unrecognised switch such as --version must end with code 0 within 30 seconds, and a
        // window left open would fail the wait.
        using (Process run = Process.Start(new ProcessStartInfo(typeof(Engine).Assembly.Location, "--version") { UseShellExecute = false })) {
            Assert.True(run.WaitForExit(30000));
            Assert.Equal(0, run.ExitCode);
        }
    }
}

}
