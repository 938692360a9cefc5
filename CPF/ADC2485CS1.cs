/*
 * Reads a four-byte sample from the ADC at I2C address 0x26 on the shared bus and converts it to a
 * bellows position. It returns NaN when the transfer comes up short or the sample falls outside
 * the accepted range. Every intermediate value lives in a static field, so concurrent calls would
 * share them. The bus configuration is left pointing at this device afterwards.
 */
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Utilities; 
using HWModules;

namespace CPF
{
    class ADC2485
    {

        #region variables
        const double sensorLength = 250.1;
        private static I2CDevice.Configuration config2485 = new I2CDevice.Configuration(0x26, 400);
        private static I2CDevice.I2CTransaction[] xActions2485 = new I2CDevice.I2CTransaction[2];

        static byte[] sampleBytes = new byte[4];
        static byte[] convertBytes = new byte[4];

        static byte[] mode0 = { 0x00 };
        static byte[] mode4 = { 0x04 };

        static int xActionReturn;
        static int value;
        static double voltage;
        static double position;
        static float adcCode;
        #endregion

        #region methods
        public static double readBellowsPosition()
        {
            Program.g400I2C.Config = config2485; //switch to the 2485 ADC.

            xActions2485[0] = I2CDevice.CreateWriteTransaction(mode4);
            xActions2485[1] = I2CDevice.CreateReadTransaction(sampleBytes);            
            // The write/read pair runs twice with a 200 ms pause between; only the second run's
            // count and bytes are used.
            xActionReturn = Program.g400I2C.Execute(xActions2485, 1000);
            Thread.Sleep(200);
            xActionReturn = Program.g400I2C.Execute(xActions2485, 1000);
            
            // A full success counts one written byte plus four read bytes, so 5.
            if (xActionReturn != mode4.Length + sampleBytes.Length)
            {
                EngrLogger.writeToColumns(false, "Error executing 2485 Transaction = " + xActionReturn);
                return double.NaN;
            }
            else
            {
                // Only a first byte from 0x40 through 0xBF is accepted.
                if (sampleBytes[0] >= 0xC0 || sampleBytes[0] < 0x40)
                {
                    EngrLogger.writeToColumns(false, "2485 Sample out of range");
                    return double.NaN;
                }
                else
                {
                    //Reverse for little endian format to the AD2485
                    convertBytes[0] = sampleBytes[3];
                    convertBytes[1] = sampleBytes[2];
                    convertBytes[2] = sampleBytes[1];
                    convertBytes[3] = sampleBytes[0];

                    value = Arrays.ExtractInt32(convertBytes, 0);
                    // Flipping the top bit turns a code with only that bit set into 0.
                    value = (int)(value ^ 0x80000000);
                    adcCode = value; //~2.147 *10^9 == 2^31
                    // A code of 0 gives 2.5 V, and the signed range of ±2^31 spans 2.5 V either
                    // way.
                    voltage = (2.5 + (5.0 * adcCode) / 0x80000000);
                    // 0.1 V to 4.9 V maps linearly to 0 to 250.1; for example, 2.5 V gives 2.4 *
                    // 250.1 / 4.8 = 125.05.
                    position = (voltage - 0.1) * (sensorLength / 4.8);
                    return position;
                }
            }
        }
        #endregion
    }
}
