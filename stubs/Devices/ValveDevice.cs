// Stands in for the buoyancy engine's valve: command pin 101 (low = open), status pin 99 follows it (low = open).
namespace StandIns
{
    [StandInPin(101)]
    public class ValveDevice : PinDevice
    {
        protected internal override void Written(int pin, bool level)
        {
            Devices.SetPin(99, level);
            FloatModel.ValveOpen = !level;
        }
    }
}
