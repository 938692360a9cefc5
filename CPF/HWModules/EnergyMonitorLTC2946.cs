// The LTC2946 energy monitors of the hotel (0x6F) and pump (0x6E) buses, read through EnergyMonitor
// (EnergyMonitorCS1.cs); charge, energy and time are summed here from each reading since ResetAccumulators.
using System;
using Microsoft.SPOT.Hardware;
using CPF;

namespace HWModules
{
    /// <summary>
    /// Each instance keeps its own charge, energy and time totals for the LTC2946 at the address
    /// its subclass passes in.
    /// </summary>
    public class EnergyMonitorLTC2946
    {
        #region structs
        public struct EM_VandI
        {
            public double volts, milliAmps;
        }

        public struct EM_VICE
        {
            public double volts, milliAmps, uCoulombs, milliJoules;
        }

        public struct emIVWTCE
        {
            public double milliAmps, volts, uWatts, milliSeconds, uCoulombs, milliJoules;
        }

        public struct SystemVICE
        {
            public double hotelVolts, hotelMilliamps, hotelCoulombs, hotelJoules, pumpVolts, pumpMilliamps, pumpCoulombs, pumpJoules;
        }
        #endregion

        #region variables
        /// <summary>
        /// 400 is the I2C clock rate in kHz.
        /// </summary>
        readonly I2CDevice.Configuration config2946;
        /// <summary>
        /// accumulatorStart marks where the totals begin, lastSampleTime the end of the previous
        /// reading's interval.
        /// </summary>
        TimeSpan accumulatorStart;
        TimeSpan lastSampleTime;
        double uCoulombs;
        double milliJoules;
        #endregion

        /// <summary>
        /// Protected, so only the two bus subclasses construct it; the totals start counting from
        /// construction.
        /// </summary>
        protected EnergyMonitorLTC2946(ushort address)
        {
            config2946 = new I2CDevice.Configuration(address, 400);
            ResetAccumulators();
        }

        public void ResetAccumulators()
        {
            // Both times are set to the same instant, so the first reading after a reset
            // integrates over the whole time since the reset.
            accumulatorStart = lastSampleTime = Utility.GetMachineTime();
            uCoulombs = 0;
            milliJoules = 0;
        }

        /// <summary>
        /// Integrates with rectangles: each reading's current is multiplied by the whole time since
        /// the previous call, so accuracy depends on how evenly calls are spaced. Example: 0.05 A
        /// for 2 s adds 0.05 × 2 × 1e6 = 100000 µC, and at 12 V adds 12 × 0.05 × 2 × 1e3 = 1200 mJ.
        /// </summary>
        public emIVWTCE getIVWTCE()
        {
            emIVWTCE ivwtce;
            EnergyMonitor.EnergyMonitorData emData = EnergyMonitor.readEMsingle(config2946);
            TimeSpan now = Utility.GetMachineTime();
            // lastSampleTime moves on even when the reading is NaN, so that interval is dropped
            // from the totals instead of being carried into the next reading.
            double seconds = (now - lastSampleTime).Ticks / (double)TimeSpan.TicksPerSecond;
            lastSampleTime = now;
            if (!double.IsNaN(emData.current) && !double.IsNaN(emData.voltage))
            {
                uCoulombs += emData.current * seconds * 1e6;
                milliJoules += emData.voltage * emData.current * seconds * 1e3;
            }
            // The reading's current is in amps, hence the ×1000 for milliamps and ×1e6 for
            // microwatts; a NaN reading still yields NaN in these instant fields while the totals
            // stay unchanged.
            ivwtce.milliAmps = emData.current * 1000.0;
            ivwtce.volts = emData.voltage;
            ivwtce.uWatts = emData.voltage * emData.current * 1e6;
            // Time since the last ResetAccumulators, not since the previous reading.
            ivwtce.milliSeconds = (now - accumulatorStart).Ticks / (double)TimeSpan.TicksPerMillisecond;
            ivwtce.uCoulombs = uCoulombs;
            ivwtce.milliJoules = milliJoules;
            return ivwtce;
        }

        /// <summary>
        /// Calls getIVWTCE, so it advances the same totals; mixing getVICE and getIVWTCE calls does
        /// not count an interval twice, since each call adds only the time since the previous one.
        /// </summary>
        public EM_VICE getVICE()
        {
            EM_VICE vice;
            emIVWTCE ivwtce = getIVWTCE();
            vice.volts = ivwtce.volts;
            vice.milliAmps = ivwtce.milliAmps;
            vice.uCoulombs = ivwtce.uCoulombs;
            vice.milliJoules = ivwtce.milliJoules;
            return vice;
        }
    }

    public class EnergyMonitorHotel : EnergyMonitorLTC2946
    {
        static EnergyMonitorHotel instance;
        /// <summary>
        /// Lazily created singleton fixed to the hotel bus monitor address.
        /// </summary>
        public static EnergyMonitorHotel Instance
        {
            get
            {
                if (instance == null)
                    instance = new EnergyMonitorHotel();
                return instance;
            }
        }

        EnergyMonitorHotel() : base(0x6F) { }
    }

    public class EnergyMonitorPump : EnergyMonitorLTC2946
    {
        static EnergyMonitorPump instance;
        /// <summary>
        /// Lazily created singleton fixed to the pump bus monitor address.
        /// </summary>
        public static EnergyMonitorPump Instance
        {
            get
            {
                if (instance == null)
                    instance = new EnergyMonitorPump();
                return instance;
            }
        }

        EnergyMonitorPump() : base(0x6E) { }
    }
}
