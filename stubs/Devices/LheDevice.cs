// Stands in for the LHE board at I2C 0x30 as LheBoard uses it: register 0x01 pump power (written),
// 0x02 pump power not faulted (1 while the bus is at least 24 V), 0x03 battery health (a bit per string at 27 V or more).
namespace StandIns
{
    [StandIn(0x30)]
    public class LheDevice : I2CSlave
    {
        byte register;

        public override void Write(byte[] data)
        {
            if (data.Length > 0) register = data[0];
        }

        public override void Read(byte[] buffer)
        {
            if (register == 0x02)
                buffer[0] = (byte)(FloatModel.BusVolts >= 24.0 ? 1 : 0);
            else if (register == 0x03 && buffer.Length > 1)
            {
                buffer[0] = 0;
                buffer[1] = (byte)(FloatModel.BusVolts >= 27.0 ? 0x0F : 0x00);
            }
        }
    }
}
