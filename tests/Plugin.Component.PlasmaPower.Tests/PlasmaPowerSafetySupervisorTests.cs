/*
 * Checks how plasma supplies are forced off once the runtime participant has started. An unsafe
 * input or an emergency state trips an enabled supply with a Critical alarm. A critical host
 * alarm, a rebuilt part tree or stopping the participant each write the enable output to 0.
 * Conditions found by polling are awaited with Rig.WaitUntil, while alarm and rebuild events act
 * before their call returns.
 */
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Models;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;
using SDM.Equipment.States;

namespace Plugin.Component.PlasmaPower.Tests;

public class PlasmaPowerSafetySupervisorTests
{
    /// <summary>
    /// The supply C1.Rf is enabled after the first poll has forced every supply off.
    /// </summary>
    private static async Task<Rig> StartedWithC1RfEnabledAsync(params PartDeclaration[] others)
    {
        var rig = new Rig([Rig.Supply(), .. others]);
        await rig.StartAsync();
        Assert.True((await rig.Part().EnableAsync(CancellationToken.None)).IsSuccess);
        return rig;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task After_the_first_poll_forces_all_off_an_unsafe_enabled_supply_is_tripped(bool emergency)
    {
        using var rig = await StartedWithC1RfEnabledAsync(Rig.Supply("C1.Dc", allPorts: false));

        if (emergency)
            rig.Tree.Current.StateMachine.CurrentState = EquipmentState.Emergency;
        else
            rig.Point("Interlock").Value = 0;

        // The trip shows as a Critical alarm whose id is PlasmaPower plus the part path; it comes
        // from a poll, so the test waits for it.
        Rig.WaitUntil(() => rig.Alarms.Any(a => a.AlarmId == "PlasmaPower.C1.Rf" && a.Level == AlarmLevel.Critical));
        Assert.Equal(0, rig.Point("Enable").Value);
    }

    [Fact]
    public async Task A_critical_host_alarm_cuts_an_enabled_supply_off_and_a_warning_does_not()
    {
        using var rig = await StartedWithC1RfEnabledAsync();
        var alarms = rig.Container.Resolve<IAlarmSystem>();

        // Raise publishes on the caller's thread, so the output can be checked right after: a
        // Warning leaves it at 1, and a Critical alarm writes 0.
        alarms.Raise(new AlarmRaiseRequest { AlarmId = "Host.Cooling", Level = AlarmLevel.Warning });
        Assert.Equal(1, rig.Point("Enable").Value);
        alarms.Raise(new AlarmRaiseRequest { AlarmId = "Host.Vacuum", Level = AlarmLevel.Critical });
        Assert.Equal(0, rig.Point("Enable").Value);
    }

    [Fact]
    public async Task Rebuilding_the_part_tree_forces_all_supplies_off()
    {
        using var rig = await StartedWithC1RfEnabledAsync();

        // Build publishes EqpTopologyRebuiltEvent before it returns, so the output is already 0
        // when the call comes back.
        rig.Build(Rig.Supply());
        Assert.Equal(0, rig.Point("Enable").Value);
    }

    [Fact]
    public async Task Stopping_the_participant_forces_all_supplies_off()
    {
        using var rig = await StartedWithC1RfEnabledAsync();

        await rig.StopAsync();
        Assert.Equal(0, rig.Point("Enable").Value);
    }

    [Fact]
    public async Task A_failed_force_off_blocks_commands_until_a_later_poll_completes_it()
    {
        using var rig = await StartedWithC1RfEnabledAsync();
        IPlasmaPowerSupply supply = rig.Part();
        // With writes refused the Enable point keeps 1, so the supply shows Faulted and refuses
        // commands with ShutdownPending. Once writes pass again, a later poll writes 0 and the
        // state becomes InterlockOpen.
        rig.Point("Enable").FailWrites = true;
        rig.Point("Interlock").Value = 0;

        Rig.WaitUntil(() => supply.State == PlasmaPowerSupplyState.Faulted);
        Assert.Equal("ShutdownPending", (await supply.SetPowerAsync(new Power(100), CancellationToken.None)).Code);
        Assert.Equal("ShutdownPending", (await supply.EnableAsync(CancellationToken.None)).Code);

        rig.Point("Enable").FailWrites = false;
        Rig.WaitUntil(() => supply.State == PlasmaPowerSupplyState.InterlockOpen);
        Assert.Equal(0, rig.Point("Enable").Value);
    }
}
