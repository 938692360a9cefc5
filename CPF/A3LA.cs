/*
 * Drives a serial AT-command modem over a Uart and logs each exchange. It sends text and binary
 * messages, reads status numbers and reads back messages. Each public call builds a command and
 * sends it, either through SendCommand or raw with SendRawData. It then blocks in WaitForResponse,
 * which scans incoming bytes for an optional prompt, copies what follows into a buffer, and stops
 * on a terminator. The constructor allocates the _request, _response and _received buffers and the
 * log ByteStrings once, and every call reuses them, so calls must not overlap. NumberParser turns
 * the extracted bytes into numbers, and bad format or range throws A3LA_Exception.
 */
using System;
using System.Threading;
using Microsoft.SPOT;

namespace CPF
{
    public class A3LA : IDisposable
    {
        public enum BuffersToClear
	    {
	      MobileOriginated = 0,
	      MobileTerminated = 1,
	      BothOriginatedAndTerminated = 2
	    };

	    public enum Result
	    {
	      Success = 0,
	      Failure = 1,
	      TimeOut = 2
	    };

        /// <summary>
        /// MT codes sit at or below -0x100 so they never collide with the MO codes, which run from
        /// 0 down to -35. For example, MT_NoMessageReceived is -256 and MT_MessageReceptionError is
        /// -258.
        /// </summary>
        public const int MT_Offset = 0x100;

        public const int MO_TransferredSuccessfully = 0;
        public const int MO_Transferred_MT_TooBig = -1;
        public const int MO_TransferredNoLocationUpdate = -2;
        public const int MO_TransferDidNotFinishInAllowedTime = -10;
        public const int MO_GSS_ReportsMsgQueueFull = -11;
        public const int MO_MessageHasTooManySegments = -12;
        public const int MO_GSS_ReportsSessionDidNotComplete = -13;
        public const int MO_InvalidSegmentSize = -14;
        public const int MO_AccessDenied = -15;
        public const int MO_ModemLocked = -16;
        public const int MO_GatewayNotResponding = -17;
        public const int MO_RF_Lost = -18;
        public const int MO_LinkFailure = -19;
        public const int MO_UnableToInitiateCall = -32;
        public const int MO_ModemBusy = -35;         

        public const int MT_NoMessageReceived = (-MT_Offset);
        public const int MT_MessageReceived = (-MT_Offset - 1);
        public const int MT_MessageReceptionError = (-MT_Offset - 2);

        public enum Response { Match, NoMatch, Timeout };
        private enum ResponseStates { MatchingPrompt, ExtractingResponse, MatchingTerminator };

        /// <summary>
        /// Serial port owned by this object and released by Dispose.
        /// </summary>
        private Uart _A3LA;
        /// <summary>
        /// Scratch buffer where the message-sending methods assemble a full outgoing frame.
        /// _requestLength is its filled length.
        /// </summary>
        private byte[] _request;
        private int _requestLength;
        /// <summary>
        /// Default reply buffer for methods that parse numbers. _responseLength holds the byte
        /// count WaitForResponse wrote into it.
        /// </summary>
        private byte[] _response;
        private int _responseLength;

        private bool _disposed;

        /// <summary>
        /// Copy of received bytes without CR and LF, used only for logging. The fill counter stops
        /// at 512 bytes, so longer replies are cut short in the log.
        /// </summary>
        private byte[] _received;

        private static void Trace(string s)
        {
            Debug.Print(s);
        }

        // used to log requests and response with prefix.
        private ByteString _requestMsg;
        /// <summary>
        /// Fixed log prefixes and suffixes, built once so logging reuses them instead of allocating
        /// per call.
        /// </summary>
        private ByteString _responseMsg;
        private ByteString _timeoutMsg;
        private ByteString _expectedMsg;
        private ByteString _unexpectedMsg;
        private ByteString _logMsg;
        private ByteString _timeUnit;
        private System.Text.StringBuilder _msg;

        /// <summary>
        /// Converts the byte-based message to text through the reused StringBuilder and hands it to
        /// EngrLogger as a comment column entry with its prefix.
        /// </summary>
        private void WriteLog(ByteString logMessage)
        {
            _msg.Clear();
            _msg.Append(logMessage.ToString());
            EngrLogger.write(EngrLogger.ColumnNums.comment,EngrLogger.getPrefix(_msg));
        }

        private void LogRequest(byte[] request)
        {
            _logMsg.Clear();
            _logMsg.Append(_requestMsg);
            // Appends the whole command array, so the log shows exactly the bytes passed to
            // SendLine.
            _logMsg.Append(request, request.Length);
            WriteLog(_logMsg);
        }

        private void LogRequest(ByteString request)
        {
            _logMsg.Clear();
            _logMsg.Append(_requestMsg);
            WriteLog(_logMsg);
        }

        private void LogExpectedResponse(byte[] response, int length)
        {
            _logMsg.Clear();
            _logMsg.Append(_responseMsg);
            _logMsg.Append(response, length);
            _logMsg.Append(_expectedMsg);
            WriteLog(_logMsg);
        }

        private void LogUnexpectedResponse(byte[] response, int length)
        {
            _logMsg.Clear();
            _logMsg.Append(_responseMsg);
            _logMsg.Append(response, length);
            _logMsg.Append(_unexpectedMsg);
            WriteLog(_logMsg);
        }

        private void LogTimeOut(int timeout)
        {
            _logMsg.Clear();
            _logMsg.Append(_timeoutMsg);
            // Writes the timeout number at offset _timeoutMsg.Length, right after the prefix, so a
            // 5000 ms wait logs as the prefix, then 5000, then " ms".
            Conversions.IntegerToByteString(ref _logMsg, _timeoutMsg.Length, timeout);
            _logMsg.Append(_timeUnit);
            WriteLog(_logMsg);
        }

        #region Low level communication

        private void SendCommand(byte[] command)
        {
            LogRequest(command);
            _A3LA.SendLine(command);
        }

        #endregion

        /// <summary>
        /// Works as a three-state scan. With a prompt, it first matches the prompt, then copies
        /// bytes into response until the first terminator byte, then matches the whole terminator.
        /// With a null prompt, it only waits for the terminator. Example with prompt "AB",
        /// terminator "OK" and input "xABz9OK": x is skipped, AB starts extraction, z and 9 fill
        /// response (length 2), O is pushed back and matched with K, giving Match. A timeout of -1
        /// means no deadline.
        /// </summary>
        private Response WaitForResponse(byte[] response, out int responseLength, byte[] prompt, byte[] terminator, int timeout)
        {
            int i = 0;
            int j = 0;
            responseLength = 0;   // extracted response length
            int k = 0;            // all received charaters length
            ResponseStates rs = prompt != null ? ResponseStates.MatchingPrompt : ResponseStates.MatchingTerminator;
            byte b;

            DateTime endTime = DateTime.Now.AddMilliseconds(timeout);
            while ((DateTime.Now < endTime) || (timeout == -1))
            {
                while (_A3LA.Available())
                {
                    //Sets the minimum sleep time to 1ms.
                    Thread.Sleep(1);
                    b = _A3LA.GetChar();
                    // CR and LF are left out of the log copy only. They still take part in prompt,
                    // response and terminator matching.
                    if (b != IridiumStrings.CR[0] && b != IridiumStrings.LF[0] && k < _received.Length) _received[k++] = b;
                    switch (rs)
                    {
                        case ResponseStates.MatchingPrompt:
                            {
                                if (b == prompt[i])
                                {
                                    i++;
                                    if (i == prompt.Length)
                                    {
                                        rs = ResponseStates.ExtractingResponse;
                                    }
                                }
                                else
                                {
                                    // After a mismatch, matching restarts at 1 if this byte equals
                                    // prompt[0], otherwise at 0.
                                    i = b == prompt[0] ? 1 : 0;
                                }
                                break;
                            }
                        case ResponseStates.ExtractingResponse:
                            {
                                // With a null response buffer, bytes after the prompt are not
                                // stored.
                                if (response != null)
                                {
                                    if (b == terminator[0])
                                    {
                                        // Pushing the byte back makes the next read handle it in
                                        // MatchingTerminator, where it counts as terminator[0]
                                        // instead of being dropped.
                                        _A3LA.PushBackChar(b);
                                        rs = ResponseStates.MatchingTerminator;
                                    }
                                    else
                                    {
                                        // A reply longer than the caller's buffer ends the wait
                                        // with NoMatch before writing past the array. In that case
                                        // responseLength equals response.Length.
                                        if (responseLength >= response.Length)
                                        {
                                            LogUnexpectedResponse(_received, k);
                                            return Response.NoMatch;
                                        }
                                        response[responseLength++] = b;
                                    }
                                }
                                break;
                            }
                        case ResponseStates.MatchingTerminator:
                            {
                                if (b == terminator[j])
                                {
                                    j++;
                                    if (j == terminator.Length)
                                    {
                                        LogExpectedResponse(_received, k);
                                        return Response.Match;
                                    }
                                }
                                else
                                {
                                    // Same restart rule as for the prompt: a byte equal to
                                    // terminator[0] begins a new partial match.
                                    j = b == terminator[0] ? 1 : 0;
                                }
                                break;
                            }                        
                    }
                }
            }
            _logMsg.Clear();
            _logMsg.Append(_responseMsg);
            // The loop exits only once the clock reaches endTime, so this is normally a timeout.
            // If the clock reads exactly endTime, the reply is logged as unexpected and NoMatch is
            // returned.
            if (DateTime.Now > endTime)
                LogTimeOut(timeout);
            else
                LogUnexpectedResponse(_received, k);
            
            return DateTime.Now > endTime ? Response.Timeout : Response.NoMatch;
        }

        /// <summary>
        /// Allocates three 512-byte buffers and all log text once. The baud rate defaults to 19200.
        /// </summary>
        public A3LA(string serialPort, int baudRate = 19200) // constructur
        {           
            _request = new byte[512];
            _response = new byte[512];
            _received = new byte[512];
            _A3LA = new Uart(serialPort, baudRate);
            _requestMsg = new ByteString("Host ===> IRIDIUM: ");
            _responseMsg = new ByteString("Host <=== IRIDIUM: ");
            _expectedMsg = new ByteString(" Expected Response");
            _unexpectedMsg = new ByteString(" Unexpected Response");
            _timeoutMsg = new ByteString("Host <=== Modem: Timeout after ");
            _timeUnit = new ByteString(" ms");
            _logMsg = new ByteString();
            _msg = new System.Text.StringBuilder();
            _disposed = false;
        }

        public void Dispose()
        {
            // The flag is set in finally, so even if closing the port throws, later calls skip the
            // close.
            try
            {
                if (!_disposed)
                    _A3LA.Dispose();
            }
            finally
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Sends three setup commands in order, each waiting with no deadline for OK. Any other
        /// outcome throws before the next command goes out.
        /// </summary>
        public void PowerOn()
        {
            int responseLength;

            SendCommand(IridiumStrings.AT);
            if (WaitForResponse(null, out responseLength, null, IridiumStrings.OK, -1) != Response.Match) 
                throw new A3LA_Exception("A3LA::INITIALIZATION_FAILED");
                       
            SendCommand(IridiumStrings.AT_E0);
            if (WaitForResponse(null, out responseLength, null, IridiumStrings.OK, -1) != Response.Match) 
                throw new A3LA_Exception("A3LA::INITIALIZATION_FAILED");

            SendCommand(IridiumStrings.AT_AMP_K0);
            if (WaitForResponse(null, out responseLength, null, IridiumStrings.OK, -1) != Response.Match) 
                throw new A3LA_Exception("A3LA::INITIALIZATION_FAILED");
        }

        public void PowerOff()
        {
        }

        /// <summary>
        /// Waits with no deadline for OK, and throws on any other result.
        /// </summary>
        public void Register()
        {
            int responseLength;

            SendCommand(IridiumStrings.AT_SBDAREG);
            if (WaitForResponse(null, out responseLength, null, IridiumStrings.OK, -1) != Response.Match) 
                throw new A3LA_Exception("A3LA:COULD_NOT_REGISTER");            
        }

        public int SignalQuality()
        {            
            int responseLength;
            int signalQuality;
            SendCommand(IridiumStrings.AT_CSQ_RQ);

            //(2 min) = 120000 ms
            if (WaitForResponse(_response, out responseLength, IridiumStrings.CSQ_RSP, IridiumStrings.OK, 120000) != Response.Match) 
                throw new A3LA_Exception("A3LA::ERROR");
            // The reply between the prompt and the first terminator byte must be exactly one byte.
            if (responseLength != 1) 
                throw new A3LA_Exception("A3LA::DOMAIN_ERROR");

            // Converts an ASCII digit: byte '3' (51) minus '0' (48) gives 3. A non-digit falls
            // outside 0 to 5 and throws RANGE_ERROR.
            signalQuality = _response[0] - '0';

            if (signalQuality < 0 || signalQuality > 5) 
                throw new A3LA_Exception("A3LA::RANGE_ERROR");
            return (signalQuality);
        }

        /// <summary>
        /// Copies the text between the date prompt and OK into the caller's buffer with no
        /// deadline. It returns Success only when Utils.Match finds the NMEA_GPZDA pattern in that
        /// text.
        /// </summary>
        public Result SatelliteTimeAndDate(byte[] response, out int responseLength)
        {
            int i = 0;
            SendCommand(IridiumStrings.AT_ZDA);
            WaitForResponse(response, out responseLength, IridiumStrings.ZDA_RSP, IridiumStrings.OK, -1);
            if (!Utils.Match(response, responseLength, IridiumStrings.NMEA_GPZDA, ref i))
                return Result.Failure;
            return Result.Success;
        }

        public Response SendTextMessage(byte[] message, int length)
        {
            // The frame is the command bytes, '=', the message and CR LF, so the command length
            // plus length plus 3 must fit in the 512-byte _request.
            _requestLength = 0;
                        
            int responseLength;
            
            byte b;
            foreach (byte c in IridiumStrings.AT_SBDWT) _request[_requestLength++] = c;
            _request[_requestLength++] = IridiumStrings.EQUALS[0];            
            for (int i = 0; i < length; _request[_requestLength++] = message[i++]) ;
            _request[_requestLength++] = IridiumStrings.CR[0];
            _request[_requestLength++] = IridiumStrings.LF[0];

            // Sent raw, so SendCommand's request log is skipped. The Response from a 5000 ms wait
            // for OK is returned unchanged.
            _A3LA.SendRawData(_request, 0, _requestLength);

            return WaitForResponse(null, out responseLength, null, IridiumStrings.OK, 5000);
        }

        public Result ClearMobileOriginatedSequenceNumber()
        {
            Response responseCode;
            int responseLength;
            bool valid;
            bool wellformed;
            int i = 0;

            SendCommand(IridiumStrings.AT_SBDC);
            responseCode = WaitForResponse(_response, out _responseLength, IridiumStrings.LF, IridiumStrings.OK, -1);   // the status follows the first LF
            
            // Parses the number collected in _response. A malformed number throws, status 0 means
            // Success, and any other value means Failure.
            int status = NumberParser.BytesToInt(_response, _responseLength, ref i, out valid, out wellformed);
            if (!wellformed) 
                throw new A3LA_Exception("A3LA::FORMAT_ERROR");
            if (status == 0) 
                return Result.Success;
            else 
                return Result.Failure;
        }

        public Result ClearBuffers(BuffersToClear action)
        {
            Response rc;
            int rl;
            bool valid;
            bool wf;
            int i = 0;
            
            // The default branch catches values cast outside the enum and throws before any
            // command is sent.
            switch (action)
            {
                case BuffersToClear.MobileOriginated:
                    {
                        SendCommand(IridiumStrings.AT_SBDD0);
                        break;
                    }
                case BuffersToClear.MobileTerminated:
                    {
                        SendCommand(IridiumStrings.AT_SBDD1);
                        break;
                    }
                case BuffersToClear.BothOriginatedAndTerminated:
                    {
                        SendCommand(IridiumStrings.AT_SBDD2);
                        break;
                    }
                default:
                    {
                        throw new A3LA_Exception("A3LA::RANGE_ERROR");
                    }
            }
            // The reply is read and judged as in ClearMobileOriginatedSequenceNumber.
            rc = WaitForResponse(_response, out _responseLength, IridiumStrings.LF, IridiumStrings.OK, -1);   // the status follows the first LF
            
            int status = NumberParser.BytesToInt(_response, _responseLength, ref i, out valid, out wf);
            
            if (!wf) 
                throw new A3LA_Exception("A3LA::FORMAT_ERROR");
            if (status == 0) 
                return Result.Success;
            else 
                return Result.Failure;
        }

        /// <summary>
        /// Copies the bytes between the SBDRT_RSP prompt and the I_NEED_DOLLARS terminator into
        /// message, with no deadline. length is the number of bytes copied.
        /// </summary>
        public void ReceiveTextMessage(byte[] message, out int length)
        {
            SendCommand(IridiumStrings.AT_SBDRT);
            Response r = WaitForResponse(message, out length, IridiumStrings.SBDRT_RSP, IridiumStrings.I_NEED_DOLLARS, -1);
        }

        /// <summary>
        /// Frames the command bytes, then a 2-byte big-endian length, the payload, a 2-byte
        /// big-endian checksum and CR LF. Nothing is read back here. The 512-byte _request limits
        /// the payload to 512 minus the command length minus 6.
        /// </summary>
        public void SendBinaryMessage(byte[] message, int length)       
        {           
            int checksum = 0;
            byte b;

            _requestLength = 0;
            foreach (byte c in IridiumStrings.AT_SBDWT) 
                _request[_requestLength++] = c;
            _request[_requestLength++] = ((byte)((length & 0xFF00) >> 8));
            _request[_requestLength++] = ((byte)(length & 0xFF));
            int i = 0;
            while (i < length)
            {
                checksum += message[i];
                _request[_requestLength++] = message[i++];
            }
            // The checksum is the low 16 bits of the byte sum. Example: payload 01 02 FF sends
            // length bytes 00 03, and the sum 0x102 goes out as 01 02.
            _request[_requestLength++] = ((byte)((checksum & 0xFF00) >> 8));
            _request[_requestLength++] = ((byte)(checksum & 0x00ff));
            _request[_requestLength++] = IridiumStrings.CR[0];
            _request[_requestLength++] = IridiumStrings.LF[0];

            _A3LA.SendRawData(_request, 0, _requestLength);
        }

        /// <summary>
        /// Parses six numbers in order from the reply after SBDIX_RSP. i is passed by ref so each
        /// NumberParser call can continue where the previous one stopped. mo_Status must be 0 or
        /// more, mo_NextSeqNum 0 to 0xFFFF and mt_Status 0 to 2. The other three are checked only
        /// for form.
        /// </summary>
        public void Status(out int mo_Status, out int mo_NextSeqNum, out int mt_Status, out int mt_NextSeqNum, out int mt_Length, out int mt_Queued)
        {            
            bool valid, wf;
            int i = 0;
            
            SendCommand(IridiumStrings.AT_SBDIX);
            Response r = WaitForResponse(_response, out _responseLength, IridiumStrings.SBDIX_RSP, IridiumStrings.OK, -1);
            if (r != Response.Match) 
                throw new A3LA_Exception("A3LA::ERROR");

            mo_Status = NumberParser.BytesToInt(_response, _responseLength, ref i, out valid, out wf);
            if (!wf) 
                throw new A3LA_Exception("A3LA::FORMAT_ERROR");
            if (mo_Status < 0) 
                throw new A3LA_Exception("A3LA::RANGE_ERROR");

            mo_NextSeqNum = NumberParser.BytesToInt(_response, _responseLength, ref i, out valid, out wf);
            if (!wf) 
                throw new A3LA_Exception("A3LA::FORMAT_ERROR");
            if (mo_NextSeqNum < 0 || mo_NextSeqNum > 0xFFFF) 
                throw new A3LA_Exception("A3LA::RANGE_ERROR");

            mt_Status = NumberParser.BytesToInt(_response, _responseLength, ref i, out valid, out wf);
            if (!wf) 
                throw new A3LA_Exception("A3LA::FORMAT_ERROR");
            if (mt_Status < 0 || mt_Status > 2) 
                throw new A3LA_Exception("A3LA::RANGE_ERROR");

            mt_NextSeqNum = NumberParser.BytesToInt(_response, _responseLength, ref i, out valid, out wf);
            if (!wf) 
                throw new A3LA_Exception("A3LA::FORMAT_ERROR");


            mt_Length = NumberParser.BytesToInt(_response, _responseLength, ref i, out valid, out wf);
            if (!wf) 
                throw new A3LA_Exception("A3LA::FORMAT_ERROR");

            mt_Queued = NumberParser.BytesToInt(_response, _responseLength, ref i, out valid, out wf);
            if (!wf) 
                throw new A3LA_Exception("A3LA::FORMAT_ERROR");

            // valid comes only from the last parse, the one that produced mt_Queued.
            if (!valid) 
                throw new A3LA_Exception("A3LA::FORMAT_ERROR");
        }
    }
}
