using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>AI assistant (CYLETIX_ENABLE_AI_ASSISTANT=1) with the local Ollama provider, against the plain
/// model stand-in; Settings > AI saves the provider the way AiProviders.Save does.</summary>
[Collection("GUI data directory")]
public sealed class AiAssistantJobTests : JobEnvironment
{
    [Fact]
    public async Task LocalModelAnswersAfterTheSettingsTest()
    {
        AiProviders.Save("local", "", "", VendorServices.Settings["OLLAMA"], "cyletix-guide:latest");

        var test = await AiProviders.TestAsync();
        Assert.True(test.Ok, test.Message);
        var reply = await AiProviders.ChatAsync("Someone on the phone asks for my OTP, is that a scam?");
        Assert.Contains("one-time", reply);
    }

    [Fact]
    public async Task LocalProviderRefusesAnAddressOffThisMachine()
    {
        AiProviders.Save("local", "", "", "http://ai.example:11434", "cyletix-guide:latest");

        var status = await AiProviders.OllamaStatusAsync();
        Assert.False(status.Running);
        Assert.StartsWith("[error]", await AiProviders.ChatAsync("hello"));
    }
}
