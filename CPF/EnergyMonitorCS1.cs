using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Utilities;
using System.Text;
using SWModules;
using HWModules;

namespace CPF
{
    /// <summary>
    /// Reads two LTC2946 monitors on the shared I2C bus. All state is static and shared, so calls
    /// must not overlap.
    /// </summary>
    class EnergyMonitor
    {
        #region variables

        /// <summary>
        /// Battery bus threshold in volts. A reading equal to it does not count as under-voltage.
        /// </summary>
        private const double minVoltage = 27.0;

        private static I2CDevice.Configuration SysE = new I2CDevice.Configuration(0x6f, 400);
        private static I2CDevice.Configuration ElmoE = new I2CDevice.Configuration(0x6e, 400);
        private static I2CDevice.I2CTransaction[] xActions2946 = new I2CDevice.I2CTransaction[2];

        private static int xActionReturn;

        static byte[] LTC2946_VIN_MSB_REG = { 0x1E };
        static byte[] LTC2946_VIN_LSB_REG = { 0x1F };

        static byte[] LTC2946_DELTA_SENSE_MSB_REG = { 0x14 };
        static byte[] LTC2946_DELTA_SENSE_LSB_REG = { 0x15 };

        static byte[] registerBytes2 = new byte[2]; //2 bytes for normal read of 2946

        static double Rsense = 0.040; //ohms
        
        public struct EnergyMonitorData
        {
            public double voltage;
            public double current;
        }

        private static EnergyMonitorData EMData = new EnergyMonitorData();

        //error handling variables
        static TimeSpan underVoltageErrorTS = new TimeSpan(10000, 0, 0);
        static StringBuilder underVoltageLabel = new StringBuilder("Bat Bus Under Voltage Error");
        /// <summary>
        /// Escalates on the third under-voltage reading within the window. The window is 10000
        /// hours, which the handler keeps as 416 days 16 hours. It escalates only once.
        /// </summary>
        static ErrorHandler underVoltageError = new ErrorHandler(3, underVoltageErrorTS, underVoltageLabel,ErrorHandler.ErrorType.critical);

        #endregion

        #region constructors
        static EnergyMonitor()
        {
            // Runs once, on first use of the class. The subscription depends on the state at that
            // moment and is not revisited if the state changes later.
            if(Program.CurrentState != CPFStates.Surface_Ops)
                underVoltageError.criticalErrorHandler += ErrorHandler.setRecoveryMode; //trigger recovery mode, if not in surface ops mode
        }
        #endregion

        public static EnergyMonitorData readEM()
        {
            double iSys = 0;
            // readEMsingle overwrites the shared EMData, so the system current is saved before the
            // second read.
            EMData = readEMsingle(SysE);
            iSys = EMData.current;

            EMData = readEMsingle(ElmoE);
            // The Elmo monitor's current is scaled by 9 and added to the system current. For
            // example, 0.2 A and 0.5 A give 0.2*9+0.5 = 2.3 A. The voltage returned is the Elmo
            // monitor's. A failed read leaves NaN, which carries into the sum.
            EMData.current = EMData.current * 9 + iSys;
            
            return EMData;  
        }


        public static EnergyMonitorData readEMsingle(I2CDevice.Configuration config2946)
        {

            // Leaves the bus configured for this device. Other users of g400I2C must set their own
            // config.
            Program.g400I2C.Config = config2946; //switch to the 2946 ADC.
            // NaN marks a failed read. It stays NaN if the transaction below returns 0.
            EMData.current = double.NaN;
            EMData.voltage = double.NaN;
            //measure the voltage of the battery bus
            xActions2946[0] = I2CDevice.CreateWriteTransaction(LTC2946_VIN_MSB_REG);
            xActions2946[1] = I2CDevice.CreateReadTransaction(registerBytes2);

            xActionReturn = Program.g400I2C.Execute(xActions2946, 500);

            // Execute returns the bytes transferred, so 0 means the transaction failed.
            if (xActionReturn == 0)
            {
                EngrLogger.writeToColumns(false, "Error executing 2946 Transaction = " + xActionReturn);
            }
            else
            {
                //LTC2946 has 12 bit ADC/register.  The registerBytes come back left shifted by 4 bits.
                //VIN = readvalue/4096 * (siggen_VIN - siggen_GND) + siggen_GND
                //VIN = readvalue/4096 * 100 + 0;
                EMData.voltage = 0.0250 * (registerBytes2[0] * 16 + (registerBytes2[1] >> 4)); //this = analog measurement * (25/1000) + 0
                //only dump power for errors in telemetry gathering mode.
                if (Program.CurrentState != CPFStates.SM_Not_Running)
                {
                    // Voltage is the 12-bit code times 25 mV. For example, bytes 0x43, 0x80 give
                    // 67*16+8 = 1080, which is 27.0 V and not below the limit.
                    if (EMData.voltage < minVoltage)
                        underVoltageError.logError();
                }
            }


            //measure the instantaneous current draw out of the battery
            xActions2946[0] = I2CDevice.CreateWriteTransaction(LTC2946_DELTA_SENSE_MSB_REG);

            // Reuses the read transaction in slot 1, so the current code overwrites
            // registerBytes2.
            xActionReturn = Program.g400I2C.Execute(xActions2946, 500);

            if (xActionReturn == 0)
            {
                EngrLogger.writeToColumns(false, "Error executing 2946 Transaction = " + xActionReturn);
            }
            else
            {
                //LTC2946 has 12 bit ADC/register.  The registerBytes come back left shifted by 4 bits. 
                //delta sense = readvalue/4096 * sense voltage
                //sense resistor = 0.04
                //if readvalue = max = 4095 --> 4095/4096 * 0.1 / 0.04 = ~2.5 amps
                EMData.current = 2.5 * .00001 * (registerBytes2[0] * 16 + (registerBytes2[1] >> 4)) / Rsense;
            }

            
            // Current is the 12-bit code times 25 µV, divided by Rsense. Full scale 4095 gives
            // 0.102 V / 0.040 Ω ≈ 2.56 A.
            return EMData;

        }
    }
}
