// The can's pressure, temperature and humidity sensors (LPS331 and SHT21), read through PTH (PTH.cs),
// and the program's PTH slot.
using System.Text;
using CPF;

namespace HWModules
{
    public class BoschPTH
    {
        /// <summary>
        /// Static, so every instance shares it; it is cleared before each log line is built, so
        /// each logging call replaces the previous text.
        /// </summary>
        static StringBuilder sbTemp = new StringBuilder(128);

        public void Initialize()
        {
            PTH.init();
        }

        /// <summary>
        /// Copies one PTH.getPTH reading field by field into the program's PTHData. With logData
        /// true, it also writes the four values with two decimals each as one engineering log line,
        /// for example "Can P/T = 1013.25 21.40   Humidity/T = 35.10 21.62".
        /// </summary>
        public SensorModules.PTHData getPTH(bool logData)
        {
            // All four fields are assigned before the struct is returned, which C# requires for an
            // uninitialised struct local.
            SensorModules.PTHData data;
            PTH.PTHData pth = PTH.getPTH();
            data.canPressure = pth.LPS331Pressure;
            data.canP_Temperature = pth.LPS331Temperature;
            data.canHumidity = pth.SHT21Humidity;
            data.canH_Temperature = pth.SHT21Temperature;
            if (logData)
            {
                sbTemp.Clear();
                sbTemp.Append("Can P/T = ");
                sbTemp.Append(data.canPressure.ToString("f2"));
                sbTemp.Append(" ");
                sbTemp.Append(data.canP_Temperature.ToString("f2"));
                sbTemp.Append("   Humidity/T = ");
                sbTemp.Append(data.canHumidity.ToString("f2"));
                sbTemp.Append(" ");
                sbTemp.Append(data.canH_Temperature.ToString("f2"));
                EngrLogger.writeToColumns(sbTemp);
            }
            return data;
        }
    }
}

namespace SensorModules
{
    // can pressure (mBar) and its temperature, can humidity (%RH) and its temperature
    public struct PTHData
    {
        public double canPressure, canP_Temperature, canHumidity, canH_Temperature;
    }

    public class PTHSensor : HWModules.BoschPTH
    {
        static PTHSensor instance;
        /// <summary>
        /// Creates the single PTHSensor on first access; creating it does not call Initialize.
        /// </summary>
        public static PTHSensor Instance
        {
            get
            {
                if (instance == null)
                    instance = new PTHSensor();
                return instance;
            }
        }
    }
}
