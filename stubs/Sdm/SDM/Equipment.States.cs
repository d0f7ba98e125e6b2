// Stand-in for the host SDK's SDM.Equipment.States.
namespace SDM.Equipment.States;

public enum EquipmentState
{
    Idle,
    Running,
    Faulted,
    Emergency
}

public sealed class EquipmentStateMachine
{
    public EquipmentState CurrentState { get; set; }
}
