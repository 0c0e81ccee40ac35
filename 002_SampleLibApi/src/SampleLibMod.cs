using Kiln;
using SampleLib.Api;

namespace SampleLib;

/// <summary>
/// The sample-lib mod: registers a greeter and answers each <c>echo</c> message with the request it got.
/// </summary>
public sealed class SampleLibMod : Mod
{
    public override void OnLoad()
    {
        Greeters.Register(new HelloGreeter());
        Context.Messages.On("echo", m => Mods.Send(m.Sender, "echo-reply", m.PayloadAs<EchoRequest>()));
    }

    private sealed class HelloGreeter : IGreeter
    {
        public string Greet(string who) => $"hello {who}";
    }
}
