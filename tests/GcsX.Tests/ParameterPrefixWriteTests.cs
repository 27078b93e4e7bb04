using GcsX.Services;
using GcsX.ViewModels;
using Xunit;
using static GcsX.Tests.StandInVehicle;

namespace GcsX.Tests;

/// <summary>
/// A parameter whose name is also a group prefix in the parameter tree (RTL_ALT beside RTL_ALT_FINAL) is found by the
/// program's name lookup and written to the stand-in vehicle, as the setup cards' verified writes do.
/// </summary>
public sealed class ParameterPrefixWriteTests
{
    [Fact]
    public async Task A_parameter_named_like_its_group_is_written()
    {
        using var vehicle = StandInVehicle.Start(out int port);
        await HeadlessApp.Session.Dispatch<int>(async () =>
        {
            using var vm = new MainViewModel(new NullSpeechService());
            await Connect(vm, port);
            // The tree is built in the background after the load; the lookup searches it.
            Assert.True(await Until(() => vm.IsConnected && vm.IsParametersReady && vm.ParameterTree.Count > 0), vm.StatusText);

            float? echoed = null;
            vm.MavLinkService.ParameterReceived += (name, value, _, _) => { if (name == "RTL_ALT") echoed = value; };
            var notLanded = await vm.WriteParametersVerifiedAsync([("RTL_ALT", 2500f)]);
            Assert.Empty(notLanded);
            // The verified write resumes as soon as its own handler has seen the echo, which can be
            // before this handler, later in the same event, has run.
            Assert.True(await Until(() => echoed == 2500f), $"vehicle reports RTL_ALT = {echoed}");
            Assert.Equal(2500f, vm.Parameters["RTL_ALT"]);
            return 0;
        }, CancellationToken.None);
    }
}
