/*
 * Holds the time of day from a GPS sentence as a single number in hhmmsscc form. Set stages a
 * parsed value, and Commit makes it current and records when. The component accessors split it by
 * division, and each read clears the updated flag.
 */
using System.IO;                   //Stream related classes
using System.Threading;            //Threads, Mutexes, etc
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;     //OutputPort
using GHI.Premium.Hardware;        //SerialPort
using GHI.Premium.IO;              //FileStream, StreamWriter

namespace CPF
{
    public class NMEA_Time
    {
        private bool _valid;
        private bool _updated;
        private uint _time;
        private uint _newTime;
        private long _lastCommitTime;

        public void Set(ByteString s)
        {
            _newTime = (uint)Conversions.ParseDecimal(s);
        }

        public void Commit()
        {
            _time = _newTime;
            _lastCommitTime = Utils.MillisecondsSinceLastReboot();
            _valid = _updated = true;
        }

        public bool IsValid() { return _valid; }
        public bool IsUpdated() { return _updated; }
        /// <summary>
        /// Gives the milliseconds since the last Commit, or the largest int value if the time has
        /// never been committed.
        /// </summary>
        public long Age() { return _valid ? Utils.MillisecondsSinceLastReboot() - _lastCommitTime : 0x7fffffff; }

        public uint Value()
        {
            _updated = false;
            return _time;
        }

        /// <summary>
        /// For a stored 12351950, Hour gives 12, Minute 35, Second 19 and Centisecond 50.
        /// </summary>
        public uint Hour()
        {
            _updated = false;
            return _time / 1000000;
        }

        public uint Minute()
        {
            _updated = false;
            return (_time / 10000) % 100;
        }

        public uint Second()
        {
            _updated = false;
            return (_time / 100) % 100;
        }

        public uint Centisecond()
        {
            _updated = false;
            return _time % 100;
        }
        public NMEA_Time()
        {
            _valid = _updated = false;
            _time = 0;
            _lastCommitTime = 0;
        }
    }  //Class NMEA_Time
}
