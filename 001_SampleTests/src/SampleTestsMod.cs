using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Kiln;
using Kiln.Testing;
using SampleLib.Api;

namespace SampleTests;

/// <summary>
/// The fixture. Each method marked with <see cref="KilnTestAttribute"/> is a test; async tests receive a
/// <see cref="TestContext"/>.
/// </summary>
public sealed class SampleTestsMod : Mod
{
    private readonly List<ImcMessage> _replies = new();

    /// <summary>
    /// The listener lives for the whole mod lifetime, so the round-trip test only clears and reads
    /// the list.
    /// </summary>
    public override void OnLoad()
    {
        // A long-lived listener registered once.
        Context.Messages.On("echo-reply", m => _replies.Add(m));
    }

    // -- What a mod sees about itself, its dependencies, and its exports ----------------------

    [KilnTest(Order = -1)]
    public void Manifest_metadata_is_exposed()
    {
        Assert.Equal("sample-tests", Context.Info.Id);

        Assert.True(Context.Info.Dependencies.Any(d => d.Id == "sample-lib" && d.VersionRange == "^1.2" && !d.Optional));
        Assert.True(Context.Info.Dependencies.Any(d => d.Id == "sample-consumer" && d.Optional));
        Assert.Equal(ModSide.Both, Context.Info.Side);
    }

    // -- Timing: an await comes back on the tick thread ---------------------------------------

    [KilnTest]
    public async Task Await_comes_back_on_the_tick_thread(TestContext t)
    {
        Assert.True(Game.IsTickThread, "starts on the tick thread");

        await t.Ticks(3);
        Assert.True(Game.IsTickThread, "after 3 ticks");

        // Task.Delay resumes off the thread pool, so this checks that the framework posts the
        // continuation back to the tick thread.
        await Task.Delay(50);
        Assert.True(Game.IsTickThread, "after Task.Delay");
    }

    // -- Load order ---------------------------------------------------------------------------

    [KilnTest]
    public void Load_order_follows_dependencies()
    {
        var lib = Assert.NotNull(Mods.Get("sample-lib"));
        var self = Assert.NotNull(Mods.Current);
        Assert.Equal(ModState.Loaded, lib.State);
        // LoadIndex below zero would mean sample-lib never got a slot, so the lower bound is
        // checked as well as the ordering.
        Assert.True(lib.LoadIndex >= 0 && lib.LoadIndex < self.LoadIndex, $"sample-lib #{lib.LoadIndex} before sample-tests #{self.LoadIndex}");

        // An optional edge to a mod that is present still orders it first.
        var consumer = Mods.Get("sample-consumer");
        // The edge is optional, so an absent or unloaded consumer is not a failure and only a
        // loaded one is checked.
        if (consumer is not null && consumer.IsLoaded)
            Assert.True(consumer.LoadIndex < self.LoadIndex, "optional dependency present: loads first");
    }

    // -- Cross-mod types ----------------------------------------------------------------------

    [KilnTest]
    public void Exported_types_are_shared_with_the_provider()
    {
        // The interface the consumer implements came straight off another mod's assembly. This only
        // compiles if that mod really exports it, and only works if the loader shares it.
        Assert.True(Greeters.All.Count > 0, "sample-lib registered a greeter");
        // A shared type resolves to the provider's load context; a private copy in this mod's
        // context would fail this name check.
        Assert.Equal("kiln-mod:sample-lib", AssemblyLoadContext.GetLoadContext(typeof(IGreeter).Assembly)?.Name);
        Assert.Contains("hello tests", Greeters.All[0].Greet("tests"));
    }

    // -- IMC ----------------------------------------------------------------------------------

    [KilnTest]
    public async Task Imc_round_trip(TestContext t)
    {
        // Replies from earlier runs would satisfy the wait and the index 0 checks below, so the
        // list starts empty for this test.
        _replies.Clear();
        Assert.True(Mods.Send("sample-lib", "echo", new EchoRequest("ping", 7)), "sample-lib is loaded");
        // Send reports whether the target is loaded: an unknown id returns false rather than
        // throwing, even with a null payload.
        Assert.False(Mods.Send("sample-nowhere", "echo", null), "no such mod");

        // The reply arrives through the OnLoad listener, not as a return value, so the test polls
        // for up to five seconds.
        await t.Until(() => _replies.Count > 0, TimeSpan.FromSeconds(5), "the echo reply");
        Assert.Equal("sample-lib", _replies[0].Sender);
        Assert.Equal(new EchoRequest("ping", 7), _replies[0].PayloadAs<EchoRequest>());
    }

    // -- Lifecycle ----------------------------------------------------------------------------

    [KilnTest]
    public void Lifecycle_reports_a_running_server()
    {
        Assert.True(Lifecycle.ModsLoaded);
        Assert.Equal(ServerPhase.Running, Lifecycle.Phase);
        // A step of zero means the start step was never recorded.
        Assert.True(Lifecycle.StartedAtStep != 0);
    }

    // -- Diagnostics: a mod that could not load (or be loaded) is still in the list with why --

    [KilnTest]
    public void Resolver_rejections_are_visible()
    {
        // The fixture ships mods that are meant not to load: a dependency cycle, and a side mismatch.
        foreach (var mod in Mods.All.Where(e => !e.IsLoaded))
            Context.Log.Info($"  not loaded: {mod.Id} [{mod.State}] {mod.Error}");

        // These fixture mods may be absent, so each check runs only when the mod is found.
        var cycle = Mods.Get("sample-cycle-a");
        if (cycle is not null)
            Assert.Contains("dependency cycle", cycle.Error);

        var clientOnly = Mods.Get("sample-client-only");
        // A server-side runtime meets a client-only mod: found, visible, and deliberately not loaded.
        if (clientOnly is not null)
            Assert.Equal(ModState.Rejected, clientOnly.State);
    }

    [KilnTest(Skip = "shows how a skipped test is reported")]
    public void Skipped_example() => Assert.Fail("never runs");
}

public sealed class TimingTests
{
    [KilnTest]
    public async Task Delay_waits_wall_time(TestContext t)
    {
        // The stopwatch starts before the await so that the measured span covers the whole delay.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        await t.Delay(TimeSpan.FromMilliseconds(200));
        // The upper bound is generous: a loaded CI worker can overshoot.
        Assert.InRange(sw.Elapsed.TotalMilliseconds, 190, 5000);
    }

    [KilnTest]
    public void Mod_stats_are_counted()
    {
        var lib = Mods.Get("sample-lib");
        var stats = lib.Stats;
        Assert.True(stats.Steps > 0, "sample-lib ran some steps");
        // Steps above zero with zero faults means sample-lib ran and nothing it did threw.
        Assert.Equal(0, stats.Faults);
    }
}
