/*
 * Drives an Iridium short-burst-data modem. It sends a GPS position and battery-voltage report on
 * request and collects any mobile-terminated messages that arrive. PowerOn creates the modem, the
 * buffers and a background thread. ReportPosition wakes that thread through an AutoResetEvent. The
 * thread retries a signal-quality check, registers, sends the report and enqueues the results into
 * Program.sQueue. A busy flag guarded by _iridiumLock keeps requests from overlapping. PowerOff
 * stops the thread and releases the modem, and a later PowerOn can then rebuild everything.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;

namespace CPF
{
    public static class Iridium
    {
        private static A3LA _modem = null;
        private static byte[] _message;
        private static byte[] _response;
        private static int _responseLength;
        private static int _originatedStatus ;
        private static int _originatedSeqnum ;
        private static int _terminatedStatus ;
        private static int _terminatedSeqnum ;
        private static int _lengthOfMobileTerminatedMessage ;
        private static int _numberOfQueuedMessagesAwaitingReception;
        /// <summary>
        /// One reusable queue record; its byte array is cleared and refilled for each report or
        /// received message before it is enqueued.
        /// </summary>
        private static StructQueue.qStruct _qe;
        static Object _iridiumLock;

        private static ByteString _bs;
        
        // SBD timing and signal quality
        private static Thread _pollingThread;
        private static AutoResetEvent _checkSignalQuality;
        private static int _timeBetweenRetriesInMs;
        private static int _maximumRetries;
        private static Int32 _minimumSignalQuality;
        private static StringBuilder _signalQualityMessage;
        private static StringBuilder _retriesMessage;
        private static StringBuilder _failedMessage;
        private static StringBuilder _msg;
        private static double _voltage;
        /// <summary>
        /// True from the moment ReportPosition accepts a request until the polling thread finishes
        /// it, so requests arriving meanwhile are dropped rather than queued.
        /// </summary>
        private static bool _busyCheckingSQ;
        public enum Status { Idle = 0, Checking = 1 };

        /// <summary>
        /// Power on the modem and start the signal quality polling thread.
        /// </summary>
        /// <param name="comPort">the serial port the modem is connected to</param>
        /// <param name="baudRate">the standard baud rate the modem uses</param>
        public static void PowerOn(string comPort, int baudRate = 19200)
        {
            // Repeated calls while powered on do nothing, so buffers, thread and settings are
            // created only once per power cycle.
            if (_modem == null)
            {
                _modem = new A3LA(comPort, baudRate);
                _iridiumLock = new Object();
                _response = new byte[2048];
                _message = new byte[2048];
                _bs = new ByteString();
                _qe.byteArray = new byte[512];

                _modem.PowerOn();
                // The originated sequence number and both message buffers are reset so that the
                // first send starts from an empty modem state.
                _modem.ClearMobileOriginatedSequenceNumber();                                               // initialize for SendReceiveSBD()
                _modem.ClearBuffers(A3LA.BuffersToClear.BothOriginatedAndTerminated);                 // initialize for SendReceiveSBD()

                // Set up for Signal Quality check and OTA upload of GPS position.
                _pollingThread = new Thread(AwaitSufficientSignalQuality);
                _checkSignalQuality = new AutoResetEvent(false);
                _timeBetweenRetriesInMs = 10000;
                _maximumRetries = 3;
                // A signal quality of at least 1 is accepted; 0 counts as no usable signal.
                _minimumSignalQuality = 1;
                _signalQualityMessage = new StringBuilder("Signal Quality = ");
                _retriesMessage = new StringBuilder("       Retries = ");
                _failedMessage = new StringBuilder("Retries exhausted, insufficient signal quality");
                _msg = new StringBuilder(256);
                _voltage = double.NaN;
                _busyCheckingSQ = false;
                _pollingThread.Start();
            }
        }

        /// <summary>
        /// Loop waiting for iridium position report request.
        /// </summary>

        private static void AwaitSufficientSignalQuality()
        {

            // Runs for the life of the thread and blocks until ReportPosition signals. With
            // _maximumRetries of 3, it checks up to three times and sleeps between checks but not
            // after the last one. On success it breaks with retries still above zero. If every
            // check fails, retries ends at 0 and only the failure is logged.
            while (true)
            {
                _checkSignalQuality.WaitOne();
                int retries = _maximumRetries;

                int signalQuality;
                for (;retries>0;retries--)
                {
                    signalQuality = _modem.SignalQuality();
                    _msg.Clear();
                    // Logs each reading with the number of tries left, for example quality 0 with
                    // 3 retries left on the first pass.
                    _msg.Append(_signalQualityMessage + signalQuality.ToString() + _retriesMessage + retries.ToString());
                    EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(_msg));
                    if (signalQuality >= _minimumSignalQuality) break;
                    if (retries > 1) Thread.Sleep(_timeBetweenRetriesInMs);
                }
                if (retries > 0)
                {
                    _modem.Register();
                    UpdatePosition(_voltage);
                }
                else EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(_failedMessage));

                // Clear flag showing transmit position thread is busy.
                lock (_iridiumLock)
                {
                    _busyCheckingSQ = false;
                }
            }
        }
        /// <summary>
        /// Accepts a request only when no report is in progress. The retry count, delay and voltage
        /// are stored under the lock before the event is set, so the thread never sees a
        /// half-updated request. A call made while busy is ignored without notice.
        /// </summary>
        public static void ReportPosition(int retries, int timeBetweenRetries, double batteryVoltage)
        {
            lock (_iridiumLock)
            {
                if (!_busyCheckingSQ)
                { 
                    _maximumRetries = retries;
                    _timeBetweenRetriesInMs = timeBetweenRetries;
                    _voltage = batteryVoltage;
                    _busyCheckingSQ = true;
                    _checkSignalQuality.Set();
                }
            }
        }
        /// <summary>
        /// Builds the text as the last GGA sentence from the GPS receiver, the battery-voltage tag,
        /// the voltage to two decimals and a trailing constant, then sends it. The errorCode of the
        /// record carries the modem send result. If that send succeeds, it carries the originated
        /// status from the modem. If that status is also good, it carries the count of waiting
        /// messages plus one, for example 2 waiting gives 3.
        /// </summary>
        private static void UpdatePosition(double batteryVoltage)
        {
            _bs.Clear();
            _bs.Append(uBlox.Last_GGA_MessageReceived());
            _bs.Append(IridiumStrings.BVMSG, IridiumStrings.BVMSG.Length);
            _bs.Append(batteryVoltage.ToString("F2"));
            _bs.Append(IridiumStrings.SILLYSUM, IridiumStrings.SILLYSUM.Length);

            // The record buffer is zeroed first so that bytes from a longer earlier message do not
            // trail the new one.
            Array.Clear(_qe.byteArray, 0, _qe.byteArray.Length);
            Array.Copy(_bs.GetByteArray(), 0, _qe.byteArray, 0, _bs.Length);

            _qe.errorCode = (int)_modem.SendTextMessage(_qe.byteArray, _bs.Length);
            
            if ( _qe.errorCode == (int)A3LA.ErrorLookup._NO_ERROR ) 
            {
                _modem.Status(out _originatedStatus, out _originatedSeqnum, out _terminatedStatus, out _terminatedSeqnum, out _lengthOfMobileTerminatedMessage, out _numberOfQueuedMessagesAwaitingReception);
                _qe.errorCode = _originatedStatus;
                // The originated buffer is cleared after the status is read, so the next send
                // starts empty.
                _modem.ClearBuffers(A3LA.BuffersToClear.MobileOriginated);
                if (_qe.errorCode == (int)A3LA.ErrorLookup._NO_ERROR)
                {
                    _qe.errorCode = _numberOfQueuedMessagesAwaitingReception + 1;
                    QueueMessage(StructQueue.QRecordType.PositionReport);

                    // If message arrived, put it in the queue as well.
                    if ((_terminatedStatus == 1) && (_lengthOfMobileTerminatedMessage > 0)) // new message
                    {
                        Array.Clear(_qe.byteArray, 0, _qe.byteArray.Length);
                        _modem.ReceiveTextMessage(_qe.byteArray, out _responseLength);
                        QueueMessage(StructQueue.QRecordType.MT_MessageArrived);

                        // After the first received message, the status is polled again and each
                        // further waiting message is read and queued until the modem reports none
                        // awaiting reception.
                        do
                        {
                            _modem.Status(out _originatedStatus, out _originatedSeqnum, out _terminatedStatus, out _terminatedSeqnum, out _lengthOfMobileTerminatedMessage, out _numberOfQueuedMessagesAwaitingReception);
                            if ((_terminatedStatus == 1) && (_lengthOfMobileTerminatedMessage > 0)) // new message
                            {
                                Array.Clear(_qe.byteArray, 0, _qe.byteArray.Length);
                                _modem.ReceiveTextMessage(_qe.byteArray, out _responseLength);
                                QueueMessage(StructQueue.QRecordType.MT_MessageArrived);
                            }

                        } while (_numberOfQueuedMessagesAwaitingReception > 0);
                    }
                }
            }
        }
        /// <summary>
        /// Stamps the shared record with the current time and state and enqueues it under
        /// _iridiumLock. A received message gets errorCode set to its terminated status plus 256,
        /// for example 1 becomes 257, which keeps it apart from position-report codes.
        /// </summary>
        private static void QueueMessage(StructQueue.QRecordType eventType)
        {
            _qe.timeStamp = DateTime.Now;
            _qe.state = Program.CPFState;
            _qe.qRecordType = eventType;
            if (eventType == StructQueue.QRecordType.MT_MessageArrived) _qe.errorCode = _terminatedStatus + 256;   // a position report keeps its status
            lock (_iridiumLock)
            {
                Program.sQueue.Enqueue(_qe);
            }
        }

        /// <summary>
        /// clean up
        /// </summary>

        public static void PowerOff()
        {
            // Shut down AwaitSufficientSignalQuality loop
            _pollingThread.Abort();
            // PowerOff requires an earlier PowerOn, because _pollingThread and _modem are only
            // created there.
            _modem.PowerOff();
            _modem.Dispose();      // releases the serial port
            _modem = null;         // a later PowerOn starts again
        }

    }
}
