/*
 * Holds one integer field from a GPS sentence in two stages. Set parses text into a pending value,
 * and Commit makes that value current, records the commit time and marks it valid and updated. A
 * value set but never committed is not visible through the stored value.
 */
using System.IO;                             //Stream related classes
using System.Threading;                      //Threads, Mutexes, etc
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;                //OutputPort
using GHI.Premium.Hardware;                   //SerialPort
using GHI.Premium.IO;                         //FileStream, StreamWriter

namespace CPF
{
    public class NMEA_Integer
    {
        private bool _valid;
        private bool _updated;
        private long _lastCommitTime;
        private int _val;
        private int _newval;

        public NMEA_Integer()
        {
            _valid = _updated = false;
            _val = 0;
            _lastCommitTime = 0;
        }

        public bool IsValid() { return _valid; }
        public bool IsUpdated() { return _updated; }
        /// <summary>
        /// Gives the milliseconds since the last Commit, or the largest int value if nothing has
        /// been committed yet.
        /// </summary>
        public long Age() { return _valid ? Utils.MillisecondsSinceLastReboot() - _lastCommitTime : 0x7fffffff; }

        public void Commit()
        {
            _val = _newval;
            _lastCommitTime = Utils.MillisecondsSinceLastReboot();
            _valid = _updated = true;
        }

        public void Set(ByteString s)
        {
            _newval = (int)Conversions.ByteStringToInteger(s);
        }
    } //Class NMEA_Integer
}
