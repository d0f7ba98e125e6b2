/*
 * Checks the IO-driven plasma power supply through a rig that builds declared parts on simulated
 * IO, and the tests reach each IO point by the name of its port. Each command goes through
 * IPlasmaPowerSupply and is judged by its outcome code and by the value left on the IO point. The
 * tests cover registration, required and optional ports, setpoint scaling, enabling, and the
 * readings.
 */
using Plugin.Component.PlasmaPower.Parts;
using Prism.Ioc;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;
using SDM.Plugin.SDK;

namespace Plugin.Component.PlasmaPower.Tests;

public class IoPlasmaPowerSupplyTests
{
    [Fact]
    public void Module_registers_the_part_type_and_the_runtime_participant()
    {
        using var rig = new Rig();

        var type = Assert.Single(rig.Container.Resolve<IPartTypeProvider>().PartTypes);
        Assert.Equal(("PlasmaPower", typeof(IoPlasmaPowerSupply)), (type.TypeKey, type.PartType));
        Assert.NotNull(rig.Container.Resolve<ISdmRuntimeParticipant>());
    }

    [Fact]
    public void Building_needs_the_required_ports_and_reads_unwired_optional_ports_as_defaults()
    {
        var missing = Rig.Supply();
        // Without the required Interlock port the build throws the same exception that
        // PartBase.GetPortKey throws for an unmapped port.
        missing.Ports.Remove("Interlock");
        Assert.Throws<InvalidOperationException>(() => new Rig(missing));

        // Unwired optional ports read as zero, and the status inputs read as ready, not faulted
        // and no arc.
        using var rig = new Rig(Rig.Supply(allPorts: false));
        var part = rig.Part();
        Assert.Equal((0d, 0d, 0d), (part.ReflectedPowerWatts, part.VoltageVolts, part.CurrentAmps));
        Assert.Equal((true, false, false), (part.IsReady, part.IsFaulted, part.IsArc));
    }

    [Fact]
    public async Task Set_power_writes_the_watts_scaled_to_the_analog_output()
    {
        using var rig = new Rig(Rig.Supply());
        IPlasmaPowerSupply supply = rig.Part();

        // 500 W lands on the output as 5.0, so by default one output unit stands for 100 W.
        Assert.True((await supply.SetPowerAsync(new Power(500), CancellationToken.None)).IsSuccess);
        Assert.Equal(5.0, rig.Point("PowerSet").Value);
        Assert.Equal(500, supply.RequestedPower.Watts);
    }

    [Fact]
    public async Task Set_power_over_the_maximum_or_with_a_failing_write_keeps_the_setpoint()
    {
        using var rig = new Rig(Rig.Supply());
        IPlasmaPowerSupply supply = rig.Part();
        await supply.SetPowerAsync(new Power(200), CancellationToken.None);

        // 1001 W is over the maximum, so the command is Rejected and the output keeps 2.0 from the
        // earlier 200 W.
        var rejected = await supply.SetPowerAsync(new Power(1001), CancellationToken.None);
        Assert.Equal((EqpCommandOutcome.Rejected, "PowerOutOfRange"), (rejected.Outcome, rejected.Code));
        Assert.Equal(2.0, rig.Point("PowerSet").Value);

        // A refused write gives Faulted, and RequestedPower stays at 200, so it changes only after
        // a successful write.
        rig.Point("PowerSet").FailWrites = true;
        var faulted = await supply.SetPowerAsync(new Power(300), CancellationToken.None);
        Assert.Equal((EqpCommandOutcome.Faulted, "PowerWriteFailed"), (faulted.Outcome, faulted.Code));
        Assert.Equal(200, supply.RequestedPower.Watts);
    }

    [Fact]
    public async Task Enable_and_disable_drive_the_enable_output()
    {
        using var rig = new Rig(Rig.Supply());
        IPlasmaPowerSupply supply = rig.Part();

        Assert.True((await supply.EnableAsync(CancellationToken.None)).IsSuccess);
        Assert.Equal((1d, PlasmaPowerSupplyState.Enabled), (rig.Point("Enable").Value, supply.State));
        Assert.True((await supply.DisableAsync(CancellationToken.None)).IsSuccess);
        Assert.Equal((0d, PlasmaPowerSupplyState.Off), (rig.Point("Enable").Value, supply.State));
    }

    /// <summary>
    /// Each case makes one input unsafe: the interlock open, the fault set, or a reflected power of
    /// 101, which is above the default limit. Enable is refused before anything is written.
    /// </summary>
    [Theory]
    [InlineData("Interlock", 0)]
    [InlineData("Fault", 1)]
    [InlineData("ReflectedPower", 101)]
    public async Task Enable_is_rejected_while_unsafe(string port, double value)
    {
        using var rig = new Rig(Rig.Supply());
        rig.Point(port).Value = value;

        var result = await ((IPlasmaPowerSupply)rig.Part()).EnableAsync(CancellationToken.None);
        Assert.Equal((EqpCommandOutcome.Rejected, "EnableRejected"), (result.Outcome, result.Code));
        Assert.Equal(0, rig.Point("Enable").Value);
    }

    [Fact]
    public void Readings_apply_scale_and_offset_and_tags_read_live_values()
    {
        // Both supplies share the ForwardPower and Voltage points. Forward power is raw × 2 + 5,
        // so 100 gives 205, while a voltageScale of 0 leaves 40 as 40.
        using var rig = new Rig(
            Rig.Supply("C1.Rf", true, ("forwardPowerScale", "2"), ("forwardPowerOffset", "5"), ("voltageScale", "0")),
            Rig.Supply("C1.Dc", true, ("kind", "Laser"), ("powerSupplyKey", " ")));
        var rf = rig.Part("C1.Rf");
        rig.Point("ForwardPower").Value = 100;
        rig.Point("Voltage").Value = 40;

        Assert.Equal((205d, 40d), (rf.ForwardPowerWatts, rf.VoltageVolts));
        Assert.Equal((PlasmaPowerSupplyKind.Rf, PlasmaPowerSupplyKind.Unknown), (rf.Kind, rig.Part("C1.Dc").Kind));
        // Without powerSupplyKey the key is SourceRf, and a blank one makes reading Key throw
        // rather than give an empty key.
        Assert.Equal("SourceRf", ((IPlasmaPowerSupply)rf).Key.Value);
        Assert.Throws<InvalidOperationException>(() => ((IPlasmaPowerSupply)rig.Part("C1.Dc")).Key);

        // The tag name joins the category, the part key (the last path segment) and the reading.
        // At 50 the same tag reads 50 × 2 + 5 = 105, because it reads live.
        var forward = rf.Variables.Single(v => v.Name == "plasmaPower.Rf.forwardPower");
        rig.Point("ForwardPower").Value = 50;
        Assert.Equal(105d, forward.Value);
    }
}
