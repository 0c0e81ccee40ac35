// A stand-in for the mod host's test support, not the real runtime: the test attribute, the context a
// test awaits on, the asserts, and the runner that the host starts once every mod is loaded.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Kiln.Testing;

[AttributeUsage(AttributeTargets.Method)]
public sealed class KilnTestAttribute : Attribute
{
    public int Order { get; set; }

    /// <summary>Why the test is skipped; null runs it.</summary>
    public string Skip { get; set; }
}

public sealed class TestContext
{
    /// <summary>Resumes <paramref name="n"/> ticks later.</summary>
    public async Task Ticks(int n)
    {
        // On the tick thread a yield is posted to the tick queue, which runs it on the next tick.
        for (var i = 0; i < n; i++)
            await Task.Yield();
    }

    public Task Delay(TimeSpan time) => Task.Delay(time);

    /// <summary>Polls <paramref name="done"/> each tick; fails past the timeout.</summary>
    public async Task Until(Func<bool> done, TimeSpan timeout, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > timeout)
                Assert.Fail($"expected {what} within {timeout}, got none");
            await Task.Yield();
        }
    }
}

public static class Assert
{
    public static void Fail(string message) => throw new Exception(message);

    public static void True(bool condition, string message = null)
    {
        if (!condition)
            Fail($"{message ?? "condition"}: expected true, got false");
    }

    public static void False(bool condition, string message = null)
    {
        if (condition)
            Fail($"{message ?? "condition"}: expected false, got true");
    }

    public static void Equal<T>(T expected, T actual)
    {
        if (!EqualityComparer<T>.Default.Equals(expected, actual))
            Fail($"expected {expected}, got {actual}");
    }

    public static T NotNull<T>(T value) where T : class
    {
        if (value is null)
            Fail("expected a value, got null");
        return value;
    }

    public static void Contains(string expected, string actual)
    {
        if (actual?.Contains(expected) != true)
            Fail($"expected text containing \"{expected}\", got \"{actual}\"");
    }

    public static void InRange(double actual, double low, double high)
    {
        if (actual < low || actual > high)
            Fail($"expected {low} to {high}, got {actual}");
    }
}

internal static class TestRunner
{
    /// <summary>Runs each mod's tests, in load order; returns the exit code, 1 when a test failed.</summary>
    internal static async Task<int> Run(IEnumerable<ModEntry> mods)
    {
        int passed = 0, failed = 0, skipped = 0;
        foreach (var mod in mods)
        {
            // Flows into every test of this mod, across its awaits.
            Mods.Running.Value = mod;
            var tests = mod.Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(), (type, method) => (type, method, test: method.GetCustomAttribute<KilnTestAttribute>()))
                .Where(t => t.test is not null)
                .OrderBy(t => t.test.Order);
            foreach (var (type, method, test) in tests)
            {
                var name = $"{type.Name}.{method.Name}";
                if (test.Skip is not null)
                {
                    Console.WriteLine($"SKIP {name}: {test.Skip}");
                    skipped++;
                    continue;
                }
                try
                {
                    var target = type == mod.Instance.GetType() ? mod.Instance : Activator.CreateInstance(type);
                    var args = method.GetParameters().Select(_ => (object)new TestContext()).ToArray();
                    if (method.Invoke(target, args) is Task task)
                        await task;
                    Console.WriteLine($"PASS {name}");
                    passed++;
                }
                catch (Exception e)
                {
                    Console.WriteLine($"FAIL {name}: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
                    failed++;
                }
            }
        }
        Console.WriteLine($"{passed} passed, {failed} failed, {skipped} skipped");
        return failed > 0 ? 1 : 0;
    }
}
