/*
 * Parses NMEA 0183 GPS sentences one byte at a time. Bytes are split into terms at commas and
 * asterisks. The first term picks a handler for GPRMC, GPGGA or any other sentence, and each later
 * term is passed to that handler by its field number, where the value is staged into the shared
 * GPS fields. When the checksum term matches the XOR of the sentence, the handler commits the
 * staged values and calls the GGA or RMC callback with the raw sentence text. Counters track
 * characters, fixes and checksum results.
 */
using Microsoft.SPOT;
using GHI.Premium.Hardware;

namespace CPF
{
    public class NMEA_Parser
    {
        public delegate void EndOfMessageDelegate(ByteString s);
        private EndOfMessageDelegate _endOf_GGA_Message;
        private EndOfMessageDelegate _endOf_RMC_Message;

        ByteString _GPRMC;
        ByteString _GPGGA;

        /// <summary>
        /// Points at the handler for the sentence now being parsed; it is reset to the unknown
        /// handler at every dollar sign.
        /// </summary>
        private delegate void _nmeaArgument(uint argumentNumber);
        private _nmeaArgument _processArgument;

        const uint _MAX_FIELD_SIZE = 15;
        const byte _PERIOD = 0x2e;
        const byte _COMMA = 0x2c;
        const byte _CR = 0x0d;
        const byte _LF = 0x0a;
        const byte _ASTERISK = 0x2A;
        const byte _DOLLAR = 0x24;
        const byte _UPPER_CASE_A = 0x41;
        const byte _UPPER_CASE_F = 0x46;
        const byte _LOWER_CASE_A = 0x61;
        const byte _LOWER_CASE_F = 0x66;
        const byte _ZERO = 0x30;
        const byte _NINE = 0x39;
        const byte _MINUS = 0x2d;
        const byte _NORTH = 0x4e;
        const byte _SOUTH = 0x53;
        const byte _EAST = 0x45;
        const byte _WEST = 0x57;
        /// <summary>
        /// Field number passed to a handler to mean the sentence ended with a good checksum; 100
        /// lies above any real field number used here.
        /// </summary>
        const uint _END_OF_LINE = 100;
        
        uint _parity = 0;
        bool _isChecksumTerm = false;
        ByteString _term = null;
        ByteString _msg;
        uint _curTermNumber = 0;
        bool _sentenceHasFix = false;

        uint _encodedCharCount = 0;
        uint _sentencesWithFixCount = 0;
        uint _failedChecksumCount = 0;
        uint _passedChecksumCount = 0;

        public NMEA_Parser(EndOfMessageDelegate process_GGA, EndOfMessageDelegate process_RMC)
        {
            _term = new ByteString();
            _GPGGA = new ByteString("GPGGA");
            _GPRMC = new ByteString("GPRMC");
            _msg = new ByteString();
            _endOf_GGA_Message = process_GGA;
            _endOf_RMC_Message = process_RMC;
            GPS.Initialize();
        }
        /// <summary>
        /// Fields 1 to 9 of GGA are staged as they arrive. Time, satellite count and HDOP are
        /// committed at the end of every good sentence, but position and altitude only when the
        /// fix-quality field is above '0'.
        /// </summary>
        void Process_GGA(uint argumentNumber)
        {
            switch (argumentNumber)
            {
                case 1: GPS.Time.Set( _term ); break;
                case 2: GPS.Location.SetLatitude( _term ); break;
                case 3: GPS.Location._rawNewLatData._negative = _term[0] == 'S'; break;
                case 4: GPS.Location.SetLongitude( _term ); break;
                case 5: GPS.Location._rawNewLngData._negative = _term[0] == 'W'; break;
                case 6: _sentenceHasFix = _term[0] > '0'; break;
                case 7: GPS.Satellites.Set( _term ); break;
                case 8: GPS.Hdop.Set( _term ); break;
                case 9: GPS.Altitude.Set( _term ); break;
                case _END_OF_LINE:
                    GPS.Time.Commit();
                    if (_sentenceHasFix)
                    {
                        GPS.Location.Commit();
                        GPS.Altitude.Commit();
                    }
                    GPS.Satellites.Commit();
                    GPS.Hdop.Commit();
                    _endOf_GGA_Message( _msg );
                    break;
            }
        }
        /// <summary>
        /// For RMC, field 2 equal to 'A' marks a valid fix. Date and time are always committed,
        /// while position, speed and course are committed only with a fix.
        /// </summary>
        void Process_RMC(uint argumentNumber)
        {
            switch (argumentNumber)
            {
                case 1: GPS.Time.Set(_term); break;
                case 2: _sentenceHasFix = ( _term[0] == 'A' ); break;
                case 3: GPS.Location.SetLatitude(_term); break;
                case 4: GPS.Location._rawNewLatData._negative = _term[0] == 'S'; break;
                case 5: GPS.Location.SetLongitude(_term); break;
                case 6: GPS.Location._rawNewLngData._negative = _term[0] == 'W'; break;
                case 7: GPS.Speed.Set(_term); break;
                case 8: GPS.Course.Set(_term); break;
                case 9: GPS.Date.Set(_term); break;
                case _END_OF_LINE:
                    GPS.Date.Commit();
                    GPS.Time.Commit();
                    if (_sentenceHasFix)
                    {
                        GPS.Location.Commit();
                        GPS.Speed.Commit();
                        GPS.Course.Commit();
                    }
                    _endOf_RMC_Message( _msg );
                    break;
            }
        }
        void Unknown_NMEA_Message(uint argumentNumber)
        {
        }
        /// <summary>
        /// Returns true only for the byte that completes a sentence whose checksum passed. Commas,
        /// the asterisk and line ends close the current term. CR and LF are left out of the saved
        /// sentence text.
        /// </summary>
        public bool Parse(byte ch)
        {
            bool retVal = false;

            _encodedCharCount++;

            switch (ch)
            {
                case _CR: //Carriage Return
                case _LF: //Line Feed
                case _COMMA:
                case _ASTERISK:
                    if ((ch != _CR) && (ch != _LF)) _msg.Append(ch);
                    // Parity is the XOR of every byte between the dollar sign and the asterisk,
                    // commas included. The dollar sign, the asterisk and the checksum digits are
                    // excluded, so the parity matches the NMEA checksum.
                    if (ch == _COMMA) _parity ^= ch;
                    if (_term.Available > 0) retVal = EndOfMessage();
                    _curTermNumber++;
                    _term.Clear();
                    _isChecksumTerm = (ch == _ASTERISK);
                    break;
                // A dollar sign starts a new sentence and resets term count, parity, buffers,
                // handler and fix flag, so a sentence cut off partway is simply abandoned.
                case _DOLLAR:
                    _curTermNumber = 0;
                    _parity = 0;
                    _term.Clear();
                    _msg.Clear();
                    _msg.Append(ch);
                    _processArgument = Unknown_NMEA_Message;
                    _isChecksumTerm = false;
                    _sentenceHasFix = false;
                    break;
                default: // regular data ASCII character
                    if (_term.Available > 0)
                    {
                        _term.Append(ch);
                        _msg.Append(ch);
                    }
                    if (!_isChecksumTerm) _parity ^= ch;
                    break;
            }

            return retVal;
        }
        /// <summary>
        /// Handles the term just closed. A checksum term is compared with the running parity: for
        /// "*47", the value is 16*4+7 = 71. A first term selects the handler. Any other non-empty
        /// term goes to the handler with its field number.
        /// </summary>
        bool EndOfMessage()
        {
            bool retVal = false;   
         
            if (_isChecksumTerm)
            {
                byte checksum = (byte)(16 * Conversions.HexCharacterToInteger(_term[0]) + Conversions.HexCharacterToInteger(_term[1]));
                if (checksum == _parity)
                {
                    _passedChecksumCount++;
                    if (_sentenceHasFix) _sentencesWithFixCount++;
                    _processArgument( _END_OF_LINE );
                    retVal = true;
                }
                else _failedChecksumCount++;
            }
            else if (_curTermNumber == 0)
            {
                if (_term == _GPRMC) _processArgument = Process_RMC;
                else if (_term == _GPGGA) _processArgument = Process_GGA;
                else _processArgument = Unknown_NMEA_Message;
            }

            else if (_term.Length > 0) _processArgument( _curTermNumber );

            return retVal;
        }

        public uint CharsProcessed()
        {
            return _encodedCharCount;
        }

        public uint SentencesWithFix()
        {
            return _sentencesWithFixCount;
        }

        public uint FailedChecksum()
        {
            return _failedChecksumCount;
        }

        public uint PassedChecksum()
        {
            return _passedChecksumCount;
        }
    }
}
