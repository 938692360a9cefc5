/*
 * Reads a pressure and temperature sensor (LPS331) and a humidity and temperature sensor (SHT21)
 * over the shared Program.g400I2C bus, and packs the four values into a PTHData. init powers the
 * sensors and writes two setup commands. getPTH then calls GetHumidity, GetSHT21Temperature and
 * ReadLPS331 in that order, and each of these first points g400I2C.Config at its own device
 * because other code uses the same bus. Every failed I2C transaction is reported the same way: a
 * text message is copied into the shared qS record and enqueued on Program.sQueue, and the
 * affected value stays NaN. Readings above maxVacuum or maxHumidity log through an ErrorHandler
 * and set a bit in SV.RecModeStat. All buffers, transactions and the qS record are static and
 * reused by every call, and nothing in this class locks them.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;
using HWModules;


namespace CPF
{
    public static class PTH
    {
        //struct contianing the data from LPS331
        private struct LPS331Data
        {
            /// <summary>
            /// Both fields start as NaN in ReadLPS331 and stay NaN when any byte of the matching
            /// reading could not be read.
            /// </summary>
            public double pressure, temperature;
        
        };

        public struct PTHData
        {
            /// <summary>
            /// getPTH fills SHT21 humidity and SHT21 temperature first, then both LPS331 values;
            /// any of them is NaN after a failed read.
            /// </summary>
            public double LPS331Pressure, LPS331Temperature, SHT21Humidity, SHT21Temperature;
        };

        /// <summary>
        /// Limit in the LPS331 pressure units (raw count divided by 4096). A reading above it
        /// raises the loss of vacuum error, and a NaN pressure never compares greater, so a failed
        /// read does not trigger it.
        /// </summary>
        private const double maxVacuum= 950; 
        /// <summary>
        /// Relative humidity limit in percent; GetHumidity checks it only on a successful read.
        /// </summary>
        private const double maxHumidity = 70;
        
        /// <summary>
        /// Both devices run at 400 kHz, the SHT21 at address 0x40 and the LPS331 at 0x5D; each read
        /// method assigns one of these to Program.g400I2C.Config before its transactions.
        /// </summary>
        private static I2CDevice.Configuration configTH = new I2CDevice.Configuration(0x40, 400);
        private static I2CDevice.Configuration configP = new I2CDevice.Configuration(0x5D, 400);
        private static LPS331Data lps331Data;
        private static PTHData pthData;
        /// <summary>
        /// One record is reused for every error message; its byteArray is cleared before each
        /// message is copied in, so the text is followed by zeros.
        /// </summary>
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private static StringBuilder pthMessage = new StringBuilder(128);
        private static StringBuilder lps331P = new StringBuilder("LPS331 P,");
        private static StringBuilder lps331T = new StringBuilder("LPS331 T,");
        private static StringBuilder sht21H = new StringBuilder("SHT21 H,");
        private static StringBuilder sht21T = new StringBuilder("SHT21 T");

        //get the PTH data
        public static PTHData getPTH()
        {
            //get the SHT21 humidity and temperature
            pthData.SHT21Humidity = GetHumidity();
            pthData.SHT21Temperature = GetSHT21Temperature();
            //get the LPS331 pressure and temperature
            lps331Data = ReadLPS331();
            pthData.LPS331Temperature = lps331Data.temperature;
            pthData.LPS331Pressure = lps331Data.pressure;
            //check for loss of vacuum error
            if (pthData.LPS331Pressure > maxVacuum)
            {
                lossOfVacuumError.logError();
                SV.RecModeStat |= 128;
            }
            return pthData;
        }

        /// <summary>
        /// Shared text buffer for error messages, the SHT21 result lines, and the tock and PTH_TEST
        /// output.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(128);

        //   The method below timestamp's the output, for performance     eveluation     
        private static TimeSpan tic = new TimeSpan();
        private static TimeSpan toc = new TimeSpan();
        private static TimeSpan timeDiff = new TimeSpan();
        /// <summary>
        /// Set by tock and not read anywhere else in this class.
        /// </summary>
        private static int elapsedMilliseconds;

        // Declare the error counting variables.
        private static TimeSpan lossOfVacuumErrorTS = new TimeSpan(1, 0, 0);
        private static StringBuilder lossOfVacuumLabel = new StringBuilder("Loss of Vacuum Error");
        /// <summary>
        /// Both ErrorHandlers are built with 3, a one-hour TimeSpan, a label and the critical type;
        /// the static constructor attaches ErrorHandler.setRecoveryMode to each one's
        /// criticalErrorHandler.
        /// </summary>
        private static ErrorHandler lossOfVacuumError = new ErrorHandler(3, lossOfVacuumErrorTS, lossOfVacuumLabel, ErrorHandler.ErrorType.critical);
        // LPS331 device commands
        private static byte[] ipSetResolution = { 0x10, 0x6A };
        private static byte[] ipSetActive = { 0x20, 0x80 };
        private static byte[] readIPXL = { 0x28 };
        private static byte[] readIPL = { 0x29 };
        private static byte[] readIPH = { 0x2A };
        private static byte[] readTempL = { 0x2B };
        private static byte[] readTempH = { 0x2C };
        private static byte[] readCtrlReg2 = { 0x21 };
        private static byte[] I2CReturnByte1 = new byte[1];
        /// <summary>
        /// ReadLPS331 refills both slots before each register read: a write of the register
        /// address, then a one-byte read into I2CReturnByte1.
        /// </summary>
        private static I2CDevice.I2CTransaction[] xActions2Bytes = new I2CDevice.I2CTransaction[2];

        /// <summary>
        /// Incremented at the end of every ReadLPS331 call, whether or not its reads succeeded.
        /// </summary>
        private static int InternalPressureReadCount = 0;
        //SHT21 relative humidity
        private static byte[] readRH = { 0xE5 };
        /// <summary>
        /// Three bytes are read for each humidity command, but only the first two enter the
        /// conversion.
        /// </summary>
        private static byte[] RHBytes = new Byte[3];
        /// <summary>
        /// Incremented only after a successful humidity transaction.
        /// </summary>
        private static int HumidityReadCount = 0;
        private static I2CDevice.I2CTransaction[] xActionsTH = new I2CDevice.I2CTransaction[2];

        // Declare the error counting variables.
        private static TimeSpan overHumidityErrorTS = new TimeSpan(1, 0, 0);
        private static StringBuilder overHumidityLabel = new StringBuilder("Over Humidity Error");
        private static ErrorHandler overHumidityError = new ErrorHandler(3, overHumidityErrorTS, overHumidityLabel, ErrorHandler.ErrorType.critical);

        //SHT21 temperature
        private static byte[] CommandReadSHT21Temperature = { 0xE3 };
        private static byte[] SHT21TemperatureValueBytes = new Byte[3];
        /// <summary>
        /// Incremented only after a successful SHT21 temperature transaction.
        /// </summary>
        private static int TempReadCount = 0;

        // the PTH sensors' power switch
        static class Pin
        {
            public const Cpu.Pin PTE5 = (Cpu.Pin)133;
        }

        static PTH()
        {
            qS.byteArray = new byte[2048];  // error records can be queued before init
            // Static field initializers run before this body, so both ErrorHandlers already exist
            // when their events are subscribed.
            overHumidityError.criticalErrorHandler += new ErrorHandler.CriticalErrorHandler(ErrorHandler.setRecoveryMode);
            lossOfVacuumError.criticalErrorHandler += new ErrorHandler.CriticalErrorHandler(ErrorHandler.setRecoveryMode);
        }

        /// <summary>
        /// Call this before getPTH; PTH_TEST does so. A failed setup write is queued as an error,
        /// but init carries on and still resets the cached values.
        /// </summary>
        public static void init()
        {
            // Replaces the buffer from the static constructor with a new zeroed one of the same
            // size.
            qS.byteArray = new byte[2048];

            // The port is created high and then written high again, which switches on power to the
            // sensors.
            OutputPort sw = new OutputPort(Pin.PTE5, true);
            sw.Write(true);

            Program.g400I2C.Config = configP;
            sbTemp.Clear();
            byte[] xBytes;
            xBytes = new Byte[] { 0x20, 0x84 };

            // Execute returns the number of bytes transferred, so 0 means the transaction failed.
            if (Program.g400I2C.Execute(new I2CDevice.I2CTransaction[] { I2CDevice.CreateWriteTransaction(ipSetResolution) }, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C set resolution transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
            }
            if (Program.g400I2C.Execute(new I2CDevice.I2CTransaction[] { I2CDevice.CreateWriteTransaction(xBytes) }, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C set active bytes transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
            }
            // Cached values start as NaN, so nothing stale is reported before the first getPTH.
            pthData.LPS331Pressure = Double.NaN;
            pthData.LPS331Temperature = Double.NaN;
            pthData.SHT21Humidity = Double.NaN;
            pthData.SHT21Temperature = Double.NaN;
        }

        // Reads the pressure and temperature from the ST weather board.
        private static LPS331Data ReadLPS331()
        {
            // Pressure is built from three single-byte register reads into ipData, and temperature
            // from two reads into the signed 16-bit tempData.
            int ipData = 0;
            short tempData = 0;
            bool ipLost = false, tempLost = false;  // a byte of the reading was not read, or no conversion was done
            Program.g400I2C.Config = configP;
            LPS331Data data;
            data.pressure = Double.NaN;
            data.temperature = Double.NaN;

            byte[] xBytes = { 0x21, 0x01 }; // set oneshot
            if (Program.g400I2C.Execute(new I2CDevice.I2CTransaction[] { I2CDevice.CreateWriteTransaction(xBytes) }, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C set one shot transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
            }

            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readCtrlReg2);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
            
            int endtimer = 0;


            Program.g400I2C.Execute(xActions2Bytes, 1000);
            // Polls up to 1000 times with a 1 ms sleep between attempts. The loop stops as soon as
            // a read succeeds and bit 0 of the returned byte is 0.
            for (endtimer = 0; endtimer < 1000; endtimer++)
            {
                if (Program.g400I2C.Execute(xActions2Bytes, 1000) != 0 && (I2CReturnByte1[0] & 0x01) == 0) break;
                Thread.Sleep(1);
            }
            // If the loop finished without a break, a timeout is queued and both readings are
            // marked lost. The registers are still read afterwards, but both results come out NaN.
            if (endtimer >= 1000)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure measurement transaction timed out");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
                ipLost = tempLost = true;
            }
           
            // Clearing the pair before refilling means a failed CreateWriteTransaction never
            // leaves an older transaction in place.
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPXL);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure IPXL transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
                ipLost = true;
            }
            else
                ipData = I2CReturnByte1[0];
    

            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPL);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure IPL transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
                ipLost = true;
            }
            else
                ipData += (I2CReturnByte1[0] << 8);
            
            
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPH);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure IPH transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
                // After an IPH failure, data.pressure keeps its NaN starting value.
                ipData = 0;
            }
            else
            {
                // ipData = XL + L*256 + H*65536, a 24-bit count; for example, H 0x3E, L 0x80, XL
                // 0x00 gives 4096000, and 4096000 / 4096 = 1000.0. If the XL or L read or the
                // conversion wait failed, ipLost keeps the pressure NaN.
                ipData += I2CReturnByte1[0] << 16;
                data.pressure = ipLost ? Double.NaN : ((double)ipData) / 4096;
            }
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readTempL);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C tempL transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
                tempLost = true;
            }
            else
                tempData = I2CReturnByte1[0];
          
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readTempH);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C tempH transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
                tempData = 0;
            }
            else
            {
                // The high byte times 256 is cast to short, so a high byte of 0x80 or above gives
                // a negative two's-complement value. For example, H 0xFF and L 0xE0 give -256 +
                // 224 = -32, and 42.5 - 32/480 ≈ 42.43.
                tempData += (short)((I2CReturnByte1[0] & 0x00FF) * 256);
                data.temperature = tempLost ? Double.NaN : 42.5 + ((double)tempData) / 480;
            }
            InternalPressureReadCount++;
            return data;
        }


        //Read the humidity from the SHT21
        private static double GetHumidity()
        {
            // Returns relative humidity in percent, or NaN if the transaction fails. A successful
            // reading above maxHumidity also logs the over humidity error and sets SV.OHUM_BIT.
            double hData = Double.NaN;
            double humidity = Double.NaN;
            //aquire the Humidity Reading
            //Change the configuration to the TH device
            Program.g400I2C.Config = configTH;

            xActionsTH[0] = I2CDevice.CreateWriteTransaction(readRH);
            xActionsTH[1] = I2CDevice.CreateReadTransaction(RHBytes);
            if (Program.g400I2C.Execute(xActionsTH, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C get humidity TH transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
                humidity = Double.NaN;
            }
            else
            {
                hData = ConvertMSBLSBToDouble(RHBytes[0], RHBytes[1]);
                // For example, MSB 0x80 and LSB 0x00 give hData 32768, and 125 * 0.5 - 6 = 56.5.
                humidity = 125 * (hData / 65536) - 6;
                sbTemp.Clear();
                sbTemp.Append("Humidity = ");
                sbTemp.Append(humidity.ToString("f1"));
                sbTemp.Append("%");
                HumidityReadCount++;
                
                // Check it the humidity is over maximum allowed.
                if (humidity > maxHumidity)
                {
                    overHumidityError.logError();
                    SV.RecModeStat |= SV.OHUM_BIT;
                }
            }
            return humidity;
        }
        //Read the temperature from the SHT21
        private static double GetSHT21Temperature()
        {
            // Uses the same transaction pattern as GetHumidity with the temperature command,
            // returning NaN on failure; there is no limit check.
            double tData = Double.NaN;
            double Temperature = Double.NaN;
            //Change the configuration to the TH device
            Program.g400I2C.Config = configTH;


            xActionsTH[0] = I2CDevice.CreateWriteTransaction(CommandReadSHT21Temperature);
            xActionsTH[1] = I2CDevice.CreateReadTransaction(SHT21TemperatureValueBytes);
            if (Program.g400I2C.Execute(xActionsTH, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C SHT21 Temperature TH transaction");
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
                qS.qRecordType = StructQueue.QRecordType.PTH;
                qS.errorCode = -1;
                Program.sQueue.Enqueue(qS);
                Temperature = Double.NaN;
            }
            else
            {
                tData = ConvertMSBLSBToDouble(SHT21TemperatureValueBytes[0], SHT21TemperatureValueBytes[1]); 
                // For example, MSB 0x66 and LSB 0x4B give a raw value of 26184, and 175.72 *
                // 0.39954 - 46.85 ≈ 23.36.
                Temperature = 175.72 * (tData / 65536) - 46.85;
                sbTemp.Clear();
                sbTemp.Append("Temperature = ");
                sbTemp.Append(Temperature.ToString("f1"));
                sbTemp.Append(" C");
                TempReadCount++;
            }
            return Temperature;
        }
        /// <summary>
        /// The result equals MSB * 256 + (LSB &amp; 0xFC); for example, MSB 0x66 (102) and LSB 0x4B
        /// (75) give 26112 + 72 = 26184.
        /// </summary>
        private static double ConvertMSBLSBToDouble(byte MSB, byte LSB)
        {
            double LSB2Dvalue = MSB + ((double)(LSB & 0xFC) / 256);  // the two low bits are status bits
            return LSB2Dvalue * 256;
        }

        //Call this method just before starting the operation that you wish to evaluate
        public static void tick()
        {
            // Stores the machine time for tock to subtract.
            tic = Utility.GetMachineTime();
        }

        //Call this method immediately after the operation that you wish to evaluate.
        //The elapsed time will be stored in elapsedMilliseconds variable above.
        public static void tock()
        {
            toc = Utility.GetMachineTime();
            timeDiff = toc - tic;
            // Sums the TimeSpan components into milliseconds; for example, 1 min, 2 s and 500 ms
            // give 60000 + 2000 + 500 = 62500.
            elapsedMilliseconds = timeDiff.Days * 24 * 3600 * 1000 +
                                            timeDiff.Hours * 3600 * 1000 +
                                            timeDiff.Minutes * 60 * 1000 +
                                            timeDiff.Seconds * 1000 +
                                            timeDiff.Milliseconds;
            sbTemp.Clear();
            sbTemp.Append("Elapsed time (mSec) = ");
            sbTemp.Append(elapsedMilliseconds.ToString());
            Debug.Print(sbTemp.ToString());
        }

        /// <summary>
        /// Runs init, waits 2 s, takes one getPTH reading, and prints and logs the four values with
        /// two decimals, then waits another 2 s.
        /// </summary>
        public static void PTH_TEST() 
        {
            init();

            Thread.Sleep(2000);

            pthData = getPTH();
            // sbTemp is not cleared first, so the output begins with whatever text the last sensor
            // method left there, normally the SHT21 temperature line or an LPS331 error message.
            sbTemp.Append(" Pressure/temp = ");
            sbTemp.Append(pthData.LPS331Pressure.ToString("f2"));
            sbTemp.Append(" ");
            sbTemp.Append(pthData.LPS331Temperature.ToString("f2"));
            sbTemp.Append("   Humidity/temp = ");
            sbTemp.Append(pthData.SHT21Humidity.ToString("f2"));
            sbTemp.Append(" ");
            sbTemp.Append(pthData.SHT21Temperature.ToString("f2"));

            Debug.Print(sbTemp.ToString());
            // The builder itself, not a string, is passed inside the object array.
            EngrLogger.writeToColumns(false, new Object[] { sbTemp});

            Thread.Sleep(2000);     
            
        }
       

    }// end class PTH
} // end namespace CPF
