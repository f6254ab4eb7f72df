/*
 * Activation as MainForm runs it, against the licence server stand-in and an unreachable server.
 */
using System.Net;
using System.Net.Sockets;

namespace PhraseLooper.Tests;

public class LicenceTests
{
    [Fact]
    public async Task ARefusedActivationCarriesTheServersAnswerAndStoresNothing()
    {
        // Port 0 makes the system choose a free port; stopping the probe releases it so the stub
        // can listen there.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = $"http://127.0.0.1:{port}/";
        var server = LicenseServerStub.Start(url);
        try
        {
            var state = new AppState { ServerUrl = url };
            var refused = await MainForm.ActivateAsync(state, "ANY-KEY");
            // The stub refuses every key with 403, and ActivateAsync passes on the status and the
            // server's message.
            Assert.Equal((false, 403, "Licence server stand-in: activate refused."), (refused.Success, refused.StatusCode, refused.Message));
            // A refusal writes none of the licence fields.
            Assert.Equal((null, null, null), (state.LicenseKey, state.LicenseToken, state.DeviceFingerprint));
        }
        finally
        {
            server.Stop();
        }

        // With the stub stopped nothing answers on the port, so there is no HTTP status; 0 stands
        // for that, and the message still says what failed.
        var unreachable = await MainForm.ActivateAsync(new AppState { ServerUrl = url }, "ANY-KEY");
        Assert.Equal((false, 0), (unreachable.Success, unreachable.StatusCode));
        Assert.NotEmpty(unreachable.Message);
    }
}
