using System.Diagnostics;
using System.Text.Json;

namespace VelveVio.Tests;

public class JobTests
{
    [Fact]
    public void FirstStartInstallsTheFiveComponentsAndASecondStartReusesThem()
    {
        var root = Harness.Install();
        using (var launcher = Harness.Launch(root))
        {
            Harness.WaitEvent(root, "launcher_background");
            Harness.WaitWindow(launcher, "Teltedor è pronto.");
            foreach (var target in new[] { "Versions/2.7.0/Engine", "Versions/2.7.0/Runtime", "Components/FFmpeg/8.1", "Components/Llama/b11040", "Components/Models/1" })
                Assert.True(File.Exists(Path.Combine(root, target, ".teltedor-component.json")), target);
            var safety = Harness.Json(Path.Combine(root, "Updates/Application/safety.json"));
            Assert.Equal("healthy", safety.GetProperty("UpdateState").GetString());
            Assert.True(File.Exists(Path.Combine(root, "Updates/Application/Snapshots", safety.GetProperty("CurrentKey").GetString()!, "inventory.json")));
            Harness.Shutdown(root, launcher);
        }
        using (var again = Harness.Launch(root))
        {
            Harness.WaitEvent(root, "launcher_background", 2);
            var run = Harness.Json(Path.Combine(root, "Updates/last-run.json"));
            Assert.Equal((5, 0), (run.GetProperty("reused").GetInt32(), run.GetProperty("installed").GetInt32()));
            Harness.Shutdown(root, again);
        }
    }
}
