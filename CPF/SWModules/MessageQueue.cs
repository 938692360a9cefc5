using System;
using System.Text;
using Microsoft.SPOT.Hardware;
using CPF;
using HWModules;
using SensorModules;
using static CPF.StructQueue;

namespace SWModules
{
    /// <summary>
    /// The program's event queue. Drivers enqueue the lines they receive (CPF.StructQueue records);
    /// the state machine calls processQ/processQMaxLimit, which hand each record to its handler.
    /// </summary>
    public class MessageQueue
    {
        #region variables
        private static MessageQueue instance;
        private static readonly object instanceLock = new object();

        // most records processQMaxLimit handles in one call
        public const int maxRecordsPerCall = 200;

        private readonly StructQueue structQueue = new StructQueue();
        private static StringBuilder sbTemp = new StringBuilder(2048);
        #endregion

        public static MessageQueue Instance
        {
            get
            {
                // The lock keeps two threads asking first from making two queues.
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new MessageQueue();
                    return instance;
                }
            }
        }

        private MessageQueue()
        {
        }

        public int Count
        {
            get { return structQueue.Count; }
        }

        public void Enqueue(qStruct qS)
        {
            structQueue.Enqueue(qS);
        }

        /// <summary>
        /// Handles the records that are in the queue now
        /// </summary>
        public void processQ()
        {
            // Count is taken once, so records enqueued by handlers during this call wait for the
            // next one.
            processRecords(structQueue.Count);
        }

        /// <summary>
        /// Handles records until the queue is empty, also those that arrive meanwhile,
        /// but no more than maxRecordsPerCall
        /// </summary>
        public void processQMaxLimit()
        {
            int handled = 0;
            // Count is read again for each record, so arrivals are handled too; the cap of 200
            // bounds one call.
            while (structQueue.Count > 0 && handled < maxRecordsPerCall)
            {
                processRecords(1);
                handled++;
            }
        }

        private void processRecords(int numRecords)
        {
            // The Count test guards against fewer records than asked for.
            for (int i = 0; i < numRecords && structQueue.Count > 0; i++)
            {
                handleRecord(structQueue.Dequeue());
            }
        }

        private void handleRecord(qStruct qS)
        {
            switch (qS.qRecordType)
            {
                case QRecordType.SBE41:
                    handleCTDRecord(qS);
                    break;

                case QRecordType.FLBB:
                    // A negative errorCode marks a failed read; only its text is logged, and the
                    // handler never sees it.
                    if (qS.errorCode < 0) { logRecord(qS); break; }
                    WetlabsFLBB2K.checkResponse(qS.byteArray);
                    SciLogger.logSciSample(qS.qRecordType, qS.byteArray);
                    break;

                case QRecordType.Optode:
                    if (qS.errorCode < 0) { logRecord(qS); break; }
                    Aandera4330Optode.checkResponse(qS.byteArray);
                    SciLogger.logSciSample(qS.qRecordType, qS.byteArray);
                    break;

                case QRecordType.IModem:
                    if (qS.errorCode < 0) { logRecord(qS); break; }
                    IridiumModem1.Instance.checkResponse(qS.byteArray);
                    break;

                // These labels are constants from the driver classes and must differ from every
                // QRecordType case here.
                case MSC.mscRecordType:
                    MSC.checkResponse(qS.byteArray);
                    break;

                case SatlanticOCR504.ocrRecordType:
                    SatlanticOCR504.logSample(qS.byteArray);
                    break;

                case QRecordType.BTConsole:
                    BTConsole.Instance.processConsoleMessage(qS.byteArray);
                    break;

                default:
                    // errors and all other records go to the engineering log
                    logRecord(qS);
                    break;
            }
        }

        /// <summary>
        /// A CTD line: the response check, the science log while sampling or dumping CP data, and for a
        /// pressure reply SV.Pressure, SV.PressureTimeStamp, the LPF and, while SV.RunPVPID, the PV PID
        /// </summary>
        private void handleCTDRecord(qStruct qS)
        {
            if (qS.errorCode < 0)
            {
                logRecord(qS);
                return;
            }

            SBE41CTD.checkResponse(qS.byteArray);

            // During a CP data dump the lines are stored as they are, and SV.Pressure is not
            // updated.
            if (SV.CurrentState == CPFStates.Dump_CP_Data)
            {
                SciLogger.logSciCPData(qS.byteArray);
                return;
            }

            if (SciLogger.samplingInstruments)
                SciLogger.logSciSample(qS.qRecordType, qS.byteArray);

            double pressure = SBE41CTD.parse(qS.byteArray);
            // NaN means the line was not a pressure reply; the last SV.Pressure stays.
            if (double.IsNaN(pressure))
            {
                logRecord(qS);
                return;
            }

            SV.Pressure = pressure;
            SV.PressureTimeStamp = Utility.GetMachineTime();
            // Ticks to seconds: 25,000,000 ticks give 2.5 s. The period is 1000 in CP mode, else
            // 3000.
            CTD1.Instance.LPFPressure(pressure, SV.PressureTimeStamp.Ticks / (double)TimeSpan.TicksPerSecond,
                SV.InCPMode ? MissionConfig.SBE41CPSamplePeriod : MissionConfig.SBE41CommandModeSamplePeriod, false);

            if (SV.RunPVPID)
                BuoyancyEngine.PIDPlatformVelocity(SV.PVSetPoint, CTD1.Instance.lpfResults.LPFVelocity);
        }

        /// <summary>
        /// Writes the record's text to the engineering log
        /// </summary>
        private void logRecord(qStruct qS)
        {
            // The text ends at the first zero byte, or the whole array if none; a null array logs
            // only the type name.
            int length = (qS.byteArray == null) ? 0 : Array.IndexOf(qS.byteArray, (byte)0);
            if (length < 0) length = qS.byteArray.Length;

            sbTemp.Clear();
            if (qS.errorCode < 0 || qS.qRecordType == QRecordType.Error)
                sbTemp.Append("[ERROR] ");
            sbTemp.Append(qS.qRecordType.ToString());
            sbTemp.Append(": ");
            if (length > 0)
                sbTemp.Append(Encoding.UTF8.GetString(qS.byteArray, 0, length));
            EngrLogger.writeToColumns(sbTemp);
        }
    }
}
