using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using static CPF.StructQueue;
using SWModules;
using HWModules;

namespace CPF
{
	/// <summary>
	/// Monitors errors and takes corrective action
	/// </summary>
	class ErrorHandler
	{
		//--------------------------------
		// Constructor for ErrorHandler
		//--------------------------------
		public ErrorHandler(int maxErrors, TimeSpan timeLimit, StringBuilder label, ErrorType errorType)
		{
			this.maxErrors = maxErrors;
			// Rebuilt from days through seconds, so any sub-second part of the limit is dropped.
			this.timeLimit = new TimeSpan(timeLimit.Days, timeLimit.Hours, timeLimit.Minutes, timeLimit.Seconds);
			this.label.Clear();
			// Copies the text, so later changes to the caller's builder do not reach this handler.
			this.label.Append(label);
		    this.errorType = errorType;
		    // qS is static and shared by every handler. Each construction replaces its buffer.
		    qS.byteArray = new byte[byteArrayWidth];
		}

		// also subscribes the critical error handler
		public ErrorHandler(int maxErrors, TimeSpan timeLimit, StringBuilder label, ErrorType errorType, CriticalErrorHandler criticalHandler)
			: this(maxErrors, timeLimit, label, errorType)
		{
			criticalErrorHandler += criticalHandler;
		}

		//--------------------------------
		// Write the error and decide what
		// to do about it
		//--------------------------------
		public void logError()
		{
			// Once critical, further errors are ignored. Nothing in this class clears
			// goneCritical.
			if (!goneCritical)
			{
			    Debug.Print(label + ": Processing error");
                
                if (errorCount == 0)     // Error Count at 0
				{
					startTime = DateTime.Now;
					errorCount = 1;
				}
				else
				{
					// The window runs from the first error of the current count, not from the
					// latest one. With a limit of 3 and 10 minutes, errors at 0, 9 and 11 minutes
					// restart the count at 1 on the third.
					if ((DateTime.Now - startTime) >= (timeLimit))
					{
						// time limit has been exceeded. Reset and go on as normal
						errorCount = 1;
						startTime = DateTime.Now;
						Debug.Print(label + " Cleared error counter due to time limit expired");
					}
					else
					errorCount = errorCount + 1;
				}
                
				Debug.Print(label + ": Error count = " + errorCount.ToString());
			    qS.timeStamp = DateTime.Now;
			    sbTemp.Clear();
			    sbTemp.Append("ERROR: ");
			    sbTemp.Append(label);
			    sbTemp.Append(" count = ");
			    sbTemp.Append(errorCount.ToString());
			    sbTemp.Append(" of ");
			    sbTemp.Append(maxErrors.ToString());

			    // Cleared first so a shorter message does not keep the tail of an earlier one. The
			    // encoded message must fit in byteArray or CopyTo throws.
			    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
			    Encoding.UTF8.GetBytes(sbTemp.ToString()).CopyTo(qS.byteArray, 0);
			    qS.qRecordType = StructQueue.QRecordType.Error;
			    qS.errorCode = 0;
			    Program.sQueue.Enqueue(qS);

				// The handler runs before goneCritical is set. Every error from maxErrors onward
				// within the window would escalate, but the flag stops that after the first.
				if (errorCount >= maxErrors)     // Escalate once the error limit is reached
				{
					criticalErrorHandler(this, errorType);
					goneCritical = true;
				}
			}
		}

		/// <summary>
		/// Matches the CriticalErrorHandler signature so it can be subscribed. It ignores both
		/// arguments.
		/// </summary>
		public static void setRecoveryMode(object o, ErrorType e)
		{
			SV.ForceRecoveryState = true;
		}

		/// <summary>
		/// The window is measured between consecutive errors, so errors every 9 minutes keep
		/// counting. A gap of 10 minutes or more restarts the count at 1. Past the limit of 10 the
		/// only effect is a debug print.
		/// </summary>
		public static void incrParsePOnlyErrors()
		{
		    parsePOnlyTimeNow = Utility.GetMachineTime();
		
		    if (parsePOnlyErrors == 0)
		    {
				lastParsePOnlyErrorTime = parsePOnlyTimeNow;
				parsePOnlyErrors = 1;
		    }
			else if((parsePOnlyTimeNow - lastParsePOnlyErrorTime) < parsePOnlyErrorTimeout)
			{
				parsePOnlyErrors = parsePOnlyErrors + 1;
				if (parsePOnlyErrors > parsePOnlyErrorsLimit)
					Debug.Print("parsePOnly Errors exceeds limit");
			}
			else
			{
				parsePOnlyErrors = 1;
			}
		    // Updated on every call, which is what makes the window measure the gap since the
		    // previous error.
		    lastParsePOnlyErrorTime = parsePOnlyTimeNow;
		}

        //#################################################################

        public static void incrOptodeEHErrors()
        {
            // Same counting scheme as incrParsePOnlyErrors.
            optodeEHTimeNow = Utility.GetMachineTime();

            if (optodeEHErrors == 0)
            {
                lastOptodeEHErrorTime = optodeEHTimeNow;
                optodeEHErrors = 1;
            }
            else if ((optodeEHTimeNow - lastOptodeEHErrorTime) < optodeEHErrorTimeout)
            {
                optodeEHErrors = optodeEHErrors + 1;
                if (optodeEHErrors > optodeEHErrorsLimit)
                    Debug.Print("optodeEH Errors exceeds limit");
            }
            else
            {
                optodeEHErrors = 1;
            }
            lastOptodeEHErrorTime = optodeEHTimeNow;
        }

        //#################################################################

        public static void incrEnqueueErrors()
		{
			// Same counting scheme as incrParsePOnlyErrors.
			enqueueTimeNow = Utility.GetMachineTime();
		
			if (enqueueErrors == 0)
			{
				lastEnqueueErrorTime = enqueueTimeNow;
				enqueueErrors = 1;
			}
			else if((enqueueTimeNow - lastEnqueueErrorTime) < enqueueErrorTimeout)
			{
				enqueueErrors = enqueueErrors+1;
				if (enqueueErrors > enqueueErrorsLimit)
						Debug.Print("enqueueError Errors exceeds limit");
			}
			else
			{
				enqueueErrors = 1;
			}
			lastEnqueueErrorTime = enqueueTimeNow;  
		}
    
		/// <summary>
        /// The reason for Pressure is 'stuck': In CTDGH parameter file the SBE41 is
        /// setup to provide coefficients for pressure. However, it seems to revert sometimes
        /// and to get around this, we reset the SBE41 any time we notice we're looking
        /// at pressure coefficients. 
        /// </summary>
        /// <param name="inPressure"></param>
        /// <returns>true if reset, false if not</returns>
        public static bool isPressureStuck(double inPressure)
        {
          // NaN never equals itself, so without this mapping a NaN reading would always break the
          // run.
          if (double.IsNaN(inPressure))
            inPressure = 0;
 
		  stuckPressureTimeNow = Utility.GetMachineTime();
            // -1 means no run is in progress. The first reading records the value and time and
            // starts the count at 0.
            if(stuckPressureErrors == -1)
            {
                lastPressure = inPressure;
			    stuckPressureErrors = stuckPressureErrors + 1;
			    stuckPressureStartTime = stuckPressureTimeNow;
            }
            else
            {
                // lastPressure is set only at the start of a run, so every reading is compared
                // with that first value.
                if (inPressure == lastPressure)
                {
				    stuckPressureErrors = stuckPressureErrors + 1;
			    }
			    else
                    stuckPressureErrors = -1;
            }
            
			// A reset needs both more than 2 minutes since the run started and more than 20 equal
			// readings.
			if((stuckPressureTimeNow - stuckPressureStartTime) > stuckPressureErrorPeriod)
			{
				if (stuckPressureErrors > stuckPressureErrorsLimit)
				{
					EngrLogger.writeToColumns(false, "Resetting SBE41 with qsr");
					SBE41CTD.resetSBE41();
                    // The next reading starts a fresh run.
                    stuckPressureErrors = -1;
                    return true;
				}
                else
                    return false;
			}
            else
                return false;
        }

        //-------------------- Variables and Setup

        // Message and IO
        public static StringBuilder sbTemp = new StringBuilder(128);
        private static qStruct qS = new qStruct();

        private int errorCount = 0;

        // Used to count errors encountered by parseP() method
        private static int parsePOnlyErrors = 0;  // Count of errors
        private static int parsePOnlyErrorsLimit = 10;  // Count of errors  allowed in window
        private static TimeSpan parsePOnlyErrorTimeout = new TimeSpan(0, 10, 0);  // Window for
        private static TimeSpan lastParsePOnlyErrorTime = new TimeSpan();  // Used to determine if we're
        private static TimeSpan parsePOnlyTimeNow = new TimeSpan();  // Used to determine if we're

        // Used to count optode EH errors
        private static int optodeEHErrors = 0;  // Count of errors
        private static int optodeEHErrorsLimit = 10;  // Count of errors  allowed in window
        private static TimeSpan optodeEHErrorTimeout = new TimeSpan(0, 10, 0);  // Window for
        private static TimeSpan lastOptodeEHErrorTime = new TimeSpan();  // Used to determine if we're in error
        private static TimeSpan optodeEHTimeNow = new TimeSpan();  // Used to determine if we're in error

        // Used to count errors encountered by Enqueue() method
        private static int enqueueErrors = 0;  // Count of errors
        private static int enqueueErrorsLimit = 10;  // Count of errors  allowed in window
        private static TimeSpan enqueueErrorTimeout = new TimeSpan(0, 10, 0);  // Window for
        private static TimeSpan lastEnqueueErrorTime = new TimeSpan();  // Used to determine if we're in error
        private static TimeSpan enqueueTimeNow = new TimeSpan();  // Used to determine if we're in error

        // Used to detect a pressure reading that does not change
        private static int stuckPressureErrors = -1;
        private static int stuckPressureErrorsLimit = 20;
        private static double lastPressure = double.NaN;
        private static TimeSpan stuckPressureErrorPeriod = new TimeSpan(0, 2, 0);
        private static TimeSpan stuckPressureStartTime = new TimeSpan();
        private static TimeSpan stuckPressureTimeNow = new TimeSpan();

        public delegate void CriticalErrorHandler(Object sender, ErrorType e);
        public event CriticalErrorHandler criticalErrorHandler;   // Very serious errors
        
        
        private DateTime startTime;       // time the current error count started
        public ErrorType errorType;

		/// <summary>
		/// CRITICAL is an alias with the same value as critical.
		/// </summary>
		public enum ErrorType { warning, nonCritical, critical, CRITICAL = critical  }

		/// <summary>
		/// These defaults are always replaced by the constructor.
		/// </summary>
		private int maxErrors = 1;
        private TimeSpan timeLimit = new TimeSpan(0, 0, 0);
		public bool goneCritical = false;
		private StringBuilder label = new StringBuilder(64);
    }
}
