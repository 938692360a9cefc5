// The motherboard: the switched 12 V and 5 V supplies, the power channels and the one shared I2C bus.
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    public class MotherBoard
    {
        /// <summary>
        /// Names for EnableChannelPower; each value is the channel number.
        /// </summary>
        public enum ChannelNames { MainPower = 1, Channel3 = 3 }

        static MotherBoard instance;
        public static MotherBoard Instance
        {
            get
            {
                if (instance == null)
                    instance = new MotherBoard();
                return instance;
            }
        }

        // the I2C bus every driver shares; each sets Config to its device before a transaction
        public readonly I2CDevice I2CBus = new I2CDevice(new I2CDevice.Configuration(0, 400));

        OutputPort power12V = new OutputPort((Cpu.Pin)108, false);
        OutputPort power5V = new OutputPort((Cpu.Pin)109, false);
        OutputPort[] channelPower = new OutputPort[17];     // channel n switches pin 110 + n

        public void Enable12V()
        {
            power12V.Write(true);
        }

        public void Enable5V()
        {
            power5V.Write(true);
        }

        public void EnableChannelPower(int channel)
        {
            channelPort(channel).Write(true);
        }

        public void EnableChannelPower(ChannelNames channel)
        {
            EnableChannelPower((int)channel);
        }

        public void DisableChannelPower(int channel)
        {
            channelPort(channel).Write(false);
        }

        OutputPort channelPort(int channel)
        {
            // A channel's port is created on first use and starts off, so no channel is driven
            // before it is asked for. Channels 0 to 16 fit the array; channel 5 is pin 115.
            if (channelPower[channel] == null)
                channelPower[channel] = new OutputPort((Cpu.Pin)(110 + channel), false);
            return channelPower[channel];
        }
    }
}
