// Stands in for the float in the water: the Elmo pump motor moves the inner bellows while the valve is open,
// and the pressure the CTD reads rises or falls with the bellows against a neutral position, between the
// surface (0) and the sea floor (CPF_SEAFLOOR_DBAR). Computed from the time elapsed at each read.
using System;
using System.Diagnostics;
using System.Globalization;

namespace StandIns
{
    public static class FloatModel
    {
        static readonly object sync = new object();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastSeconds;
        static double pressureDbar = double.Parse(Settings.Get("CPF_PRESSURE_DBAR", "0"), CultureInfo.InvariantCulture);
        static double bellowsPercent = 50.0;
        static int jogVelocity;
        static bool valveOpen;

        // A jog of 15000 counts/s (the Elmo's top speed as the driver clamps it) moves the bellows across in 150 s,
        // slow enough for the states' 3 s cycle to stop it inside a 3 % window; positive jog velocity raises
        // buoyancy: it empties the inner bellows.
        public const double PercentPerCount = 100.0 / (15000.0 * 150.0);
        // sink rate (dbar/s) for each % the inner bellows is fuller than neutral
        public const double DbarPerSecondPerPercent = 0.01;

        public static double SeaFloorDbar = double.Parse(Settings.Get("CPF_SEAFLOOR_DBAR", "50"), CultureInfo.InvariantCulture);
        public static double NeutralPercent = 50.0;

        // battery bus and loads the energy monitors report
        public static double BusVolts = 30.0;
        public static double HotelAmps = 0.12;
        public static double PumpAmpsAtTopSpeed = 1.5;

        // inside the pressure can
        public static double CanPressureMbar = 700.0;
        public static double CanTemperatureC = 20.0;
        public static double CanHumidity = 30.0;

        public static double PressureDbar
        {
            get { lock (sync) { Advance(); return pressureDbar; } }
            set { lock (sync) { Advance(); pressureDbar = value; } }
        }

        // inner bellows % full
        public static double BellowsPercent
        {
            get { lock (sync) { Advance(); return bellowsPercent; } }
            set { lock (sync) { Advance(); bellowsPercent = value; } }
        }

        // counts/s the pump motor runs at; 0 when stopped
        public static int JogVelocity
        {
            get { lock (sync) return jogVelocity; }
            set { lock (sync) { Advance(); jogVelocity = value; } }
        }

        public static bool ValveOpen
        {
            get { lock (sync) return valveOpen; }
            set { lock (sync) { Advance(); valveOpen = value; } }
        }

        public static double PumpAmps
        {
            get { return PumpAmpsAtTopSpeed * Math.Min(1.0, Math.Abs(JogVelocity) / 15000.0); }
        }

        static void Advance()
        {
            double now = clock.Elapsed.TotalSeconds;
            double dt = now - lastSeconds;
            lastSeconds = now;
            double startPercent = bellowsPercent;
            if (valveOpen && jogVelocity != 0)
                bellowsPercent = Math.Clamp(bellowsPercent - jogVelocity * PercentPerCount * dt, 0.0, 100.0);
            double meanPercent = (startPercent + bellowsPercent) / 2.0;
            pressureDbar = Math.Clamp(pressureDbar + (meanPercent - NeutralPercent) * DbarPerSecondPerPercent * dt, 0.0, SeaFloorDbar);
        }
    }
}
