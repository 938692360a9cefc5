using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using HWModules;
using SensorModules;
using StandIns;
using SWModules;
using Xunit;
using static CPF.StructQueue;

namespace CPF.Tests
{
    // The buoyancy engine (Elmo motor and valve, PV PID, bellows string pot), the energy monitors and the can's PTH sensor,
    // each through the program's drivers talking to the device stand-ins.
    public class BuoyancyTests
    {
        static BuoyancyEngine engine { get { return BuoyancyEngine.Instance; } }

        // powers the Elmo, opens COM4, stops the motor and closes the valve, as Program does at start
        static void engineReady()
        {
            SV.BellowsAtLowerLimit = false;
            SV.BellowsAtUpperLimit = false;
            engine.init();
        }

        // a CTD pressure line as the SBE41 sends it after "fp", queued as SBE41's port handler queues it
        static void ctdLine(double pressure)
        {
            qStruct qS = new qStruct();
            qS.byteArray = new byte[256];
            byte[] line = Encoding.UTF8.GetBytes(pressure.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(8) + "\r\n");
            Array.Copy(line, qS.byteArray, line.Length);
            qS.qRecordType = QRecordType.SBE41;
            qS.errorCode = 1;
            qS.timeStamp = DateTime.Now;
            qS.state = SV.CurrentState;
            MessageQueue.Instance.Enqueue(qS);
            MessageQueue.Instance.processQ();
        }

        // PID and LPF start over at startDbar, then the CTD reports a pressure every sample changing by stepDbar
        static BuoyancyControl.PIDLogValues runPVPID(double setPoint, double startDbar, double stepDbar)
        {
            engine.calcPIDConstants(MissionConfig.SBE41CommandModeSamplePeriod);
            CTD1.Instance.LPFPressure(startDbar, Microsoft.SPOT.Hardware.Utility.GetMachineTime().TotalSeconds,
                MissionConfig.SBE41CommandModeSamplePeriod, true);
            SV.PVSetPoint = setPoint;
            SV.RunPVPID = true;
            double p = startDbar;
            for (int i = 0; i < 15; i++)
            {
                p += stepDbar;
                ctdLine(p);
            }
            Assert.Equal(p, SV.Pressure, 6);
            return BuoyancyEngine.pidLogValues;
        }

        [Fact]
        public void ctdPressuresWithRunPVPIDDriveTheElmoTowardTheSetPointClampedToThePIDLimits()
        {
            engineReady();
            SV.CurrentState = CPFStates.Descend;
            SV.InCPMode = false;
            SciLogger.samplingInstruments = false;
            try
            {
                // sinking 1 dbar/s with an ascent set point: full jog toward more buoyancy
                BuoyancyControl.PIDLogValues pid = runPVPID(0.1, 20.0, 3.0);
                Assert.True(CTD1.Instance.lpfResults.LPFVelocity < -0.5);
                Assert.Equal(CTD1.Instance.lpfResults.LPFVelocity, pid.PV);
                Assert.Equal(0.1, pid.setPoint);
                Assert.True(pid.v > BuoyancyControl.PlatVel.uHigh);
                Assert.Equal(BuoyancyControl.PlatVel.uHigh, pid.u);
                Assert.Equal((int)(BuoyancyControl.PlatVel.uHigh * 2000), (int)pid.uCPS);
                Assert.True(Elmo.extending);
                Assert.True(engine.isValveOpen());
                Assert.Equal(15000, Elmo.jogVelocity);          // the Elmo driver's own limit
                Assert.Equal(15000, FloatModel.JogVelocity);    // what the controller stand-in runs after JV and BG

                // rising 1 dbar/s with a descent set point: full jog toward less buoyancy
                engine.stopMotor();
                pid = runPVPID(-0.1, 80.0, -3.0);
                Assert.True(CTD1.Instance.lpfResults.LPFVelocity > 0.5);
                Assert.True(pid.v < BuoyancyControl.PlatVel.uLow);
                Assert.Equal(BuoyancyControl.PlatVel.uLow, pid.u);
                Assert.True(Elmo.retracting);
                Assert.Equal(-15000, Elmo.jogVelocity);
                Assert.Equal(-15000, FloatModel.JogVelocity);

                // without RunPVPID a pressure only updates the LPF: the motor stays stopped
                engine.stopMotor();
                SV.RunPVPID = false;
                ctdLine(50.0);
                Assert.Equal(50.0, SV.Pressure, 6);
                Assert.Equal(0, Elmo.jogVelocity);
                Assert.Equal(0, FloatModel.JogVelocity);
            }
            finally
            {
                SV.RunPVPID = false;
                engine.stopMotor();
            }
        }

        // the valve's state is read from its status pin, not taken from the last command
        sealed class StuckValve : PinDevice
        {
            protected override void Written(int pin, bool level) { }
        }

        [Fact]
        public void isValveOpenReportsTheValveStatusPinAfterOpenAndClose()
        {
            engineReady();
            engine.openMV();
            Assert.True(engine.isValveOpen());
            Assert.True(FloatModel.ValveOpen);
            engine.closeMV();
            Assert.False(engine.isValveOpen());
            Assert.False(FloatModel.ValveOpen);

            Devices.Attach(101, new StuckValve());
            try
            {
                engine.openMV();
                Assert.False(engine.isValveOpen());
            }
            finally
            {
                Devices.Attach(101, new ValveDevice());
                engine.closeMV();
            }
        }

        // the Elmo port's receive handler takes in a burst longer than its 128-byte buffer, leaving nothing behind
        [Fact]
        public void elmoPortHandlerReadsABurstLongerThanItsBuffer()
        {
            engineReady();
            var port = (System.IO.Ports.SerialPort)typeof(Elmo).GetField("ElmoPort",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            TestTerminal elmo = new TestTerminal();
            Devices.Attach("COM4", elmo);
            try
            {
                elmo.Type(new string('x', 200));
                Assert.True(TestFloat.waitFor(() => port.BytesToRead == 0, 2));
            }
            finally
            {
                Devices.Attach("COM4", new ElmoDevice());
            }
        }

        // moves the bellows with moveBellowsInsideLimits as the states do each cycle, until it reports inside
        static void moveInside()
        {
            Stopwatch sw = Stopwatch.StartNew();
            int inside = 0;
            while (inside == 0 && sw.Elapsed.TotalSeconds < 10)
                inside = engine.moveBellowsInsideLimits();
            Assert.Equal(1, inside);
            Assert.True(engine.motorStopped);
            Assert.Equal(0, FloatModel.JogVelocity);
            Assert.False(engine.isValveOpen());
            Assert.InRange(SV.BellowsPosition, MissionConfig.IBFillLowerLimit, MissionConfig.IBFillUpperLimit);
            Assert.Equal(FloatModel.BellowsPercent, SV.BellowsPosition, 0.1);
        }

        [Fact]
        public void moveBellowsInsideLimitsMovesAnOutOfLimitBellowsBackAndStopsInside()
        {
            engineReady();
            try
            {
                // too full: empties it
                FloatModel.BellowsPercent = MissionConfig.IBFillUpperLimit + 0.4;
                Assert.Equal(0, engine.moveBellowsInsideLimits());
                Assert.Equal(MissionConfig.IBFillUpperLimit + 0.4, SV.BellowsPosition, 0.05);
                Assert.True(engine.increasingBuoyancy);
                Assert.True(FloatModel.JogVelocity > 0);
                moveInside();

                // too empty: fills it
                FloatModel.BellowsPercent = MissionConfig.IBFillLowerLimit - 0.4;
                Assert.Equal(0, engine.moveBellowsInsideLimits());
                Assert.True(engine.decreasingBuoyancy);
                Assert.True(FloatModel.JogVelocity < 0);
                moveInside();
            }
            finally
            {
                engine.stopMotor();
                FloatModel.BellowsPercent = FloatModel.NeutralPercent;
            }
        }

        [Fact]
        public void energyMonitorsConvertTheirRegisters()
        {
            SV.CurrentState = CPFStates.Descend;
            FloatModel.BusVolts = 30.0;
            FloatModel.HotelAmps = 0.12;
            int jog = FloatModel.JogVelocity;
            FloatModel.JogVelocity = 7500;      // pump at half speed: 0.75 A
            try
            {
                EnergyMonitorHotel.Instance.ResetAccumulators();
                Thread.Sleep(200);
                EnergyMonitorLTC2946.emIVWTCE hotel = EnergyMonitorHotel.Instance.getIVWTCE();
                Assert.Equal(30.0, hotel.volts, 6);
                Assert.Equal(120.0, hotel.milliAmps, 6);
                Assert.Equal(3.6e6, hotel.uWatts, 1);
                Assert.True(hotel.milliSeconds >= 200);
                Assert.Equal(hotel.milliAmps * hotel.milliSeconds, hotel.uCoulombs, 3);    // mA x ms = uC
                Assert.Equal(hotel.volts * hotel.uCoulombs / 1000.0, hotel.milliJoules, 3);

                EnergyMonitorPump.Instance.ResetAccumulators();
                EnergyMonitorLTC2946.EM_VICE pump = EnergyMonitorPump.Instance.getVICE();
                Assert.Equal(30.0, pump.volts, 6);
                Assert.Equal(750.0, pump.milliAmps, 6);
            }
            finally
            {
                FloatModel.JogVelocity = jog;
            }
        }

        [Fact]
        public void canPTHFlagsLossOfVacuumAndOverHumidityForRecovery()
        {
            PTHSensor.Instance.Initialize();
            try
            {
                SV.RecModeStat = 0;
                FloatModel.CanPressureMbar = 700.0;
                FloatModel.CanHumidity = 30.0;
                PTHSensor.Instance.getPTH(false);
                Assert.Equal(0, SV.RecModeStat);

                FloatModel.CanPressureMbar = 960.0;
                PTHSensor.Instance.getPTH(false);
                Assert.Equal(128, SV.RecModeStat);

                SV.RecModeStat = 0;
                FloatModel.CanPressureMbar = 700.0;
                FloatModel.CanHumidity = 80.0;
                PTHSensor.Instance.getPTH(false);
                Assert.Equal(SV.OHUM_BIT, SV.RecModeStat);
            }
            finally
            {
                FloatModel.CanPressureMbar = 700.0;
                FloatModel.CanHumidity = 30.0;
                SV.RecModeStat = 0;
            }
        }

        // an LPS331 whose one-shot conversion is done only at the third poll of CTRL_REG2
        sealed class SlowLPS331 : LPS331Device
        {
            public byte[] resConf;
            int busyPolls;
            bool atCtrlReg2;

            public override void Write(byte[] data)
            {
                if (data[0] == 0x10) resConf = data;
                atCtrlReg2 = data.Length == 1 && data[0] == 0x21;
                if (data.Length > 1 && data[0] == 0x21 && (data[1] & 1) != 0) busyPolls = 3;
                else base.Write(data);
            }

            public override void Read(byte[] buffer)
            {
                if (atCtrlReg2 && busyPolls > 0)
                {
                    buffer[0] = 1;
                    if (--busyPolls == 0) base.Write(new byte[] { 0x21, 0x01 });
                }
                else base.Read(buffer);
            }
        }

        // an SHT21 that sets the humidity status bit (bit 1 of the low byte), as the sensor does
        sealed class SHT21WithStatus : SHT21Device
        {
            bool humidity;
            public override void Write(byte[] data) { base.Write(data); humidity = data[0] == 0xE5; }
            public override void Read(byte[] buffer) { base.Read(buffer); if (humidity) buffer[1] |= 0x02; }
        }

        [Fact]
        public void canPTHSetsTheResolutionWaitsForTheConversionAndMasksTheStatusBits()
        {
            SlowLPS331 lps331 = new SlowLPS331();
            Devices.Attach(0x5D, lps331);
            Devices.Attach(0x40, new SHT21WithStatus());
            try
            {
                PTHSensor.Instance.Initialize();
                Assert.Equal(new byte[] { 0x10, 0x6A }, lps331.resConf);

                FloatModel.CanPressureMbar = 700.0;
                FloatModel.CanHumidity = 25.25;     // reading 0x4000
                PTHData pth = PTHSensor.Instance.getPTH(false);
                Assert.Equal(700.0, pth.canPressure, 6);
                Assert.Equal(25.25, pth.canHumidity, 6);
            }
            finally
            {
                Devices.Attach(0x5D, new LPS331Device());
                Devices.Attach(0x40, new SHT21Device());
                PTHSensor.Instance.Initialize();
                FloatModel.CanHumidity = 30.0;
                SV.RecModeStat = 0;
            }
        }

        // with no bridge answering on the bus, the FIFO count read fails and FifoRead returns no characters
        [Fact]
        public void sedTrapBridgeFifoReadGetsNothingWhenTheBridgeDoesNotAnswer()
        {
            Devices.Attach((ushort)0x31, (I2CSlave)null);
            try
            {
                Program.g400I2C.Config = new Microsoft.SPOT.Hardware.I2CDevice.Configuration(0x31, 400);
                Assert.Equal(0, I2CUartBridge.FifoRead(Program.g400I2C, new byte[256]));
            }
            finally
            {
                Devices.Attach((ushort)0x31, new SedTrapBridgeDevice());
            }
        }
    }
}
