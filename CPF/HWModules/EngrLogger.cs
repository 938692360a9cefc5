/*
 * Writes tab-separated engineering log lines to a ".eng" file on the SD card whose name comes from
 * the current time, and echoes each line to Debug output and to the subscribed console-line
 * handlers. init builds the header row from per-column names, mounts the card if its root is
 * missing, and opens the files through openFiles, which also has SciLogger open a science file
 * with the same base name. It then logs startup and PID settings. Every public write path ends in
 * writeToColumns(bool, ...), which formats either a single comment after date, time and state, or
 * paired column/value arguments in ColumnNums order. The buffers, loop indices and FileStream are
 * static and shared, so writeToColumns, openFiles and closeFile are synchronized on the type.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using GHI.IO.Storage;
using CPF;
using SWModules;

namespace HWModules
{
    public static class EngrLogger
    {
        /// <summary>
        /// Column order of the log file: a value's field position in the header and in every data
        /// row is its enum ordinal. lastColumn is only a count used to size arrays and bound loops.
        /// The dateTime column spans two fields, date and time.
        /// </summary>
        public enum ColumnNums
        {
            dateTime,
            state,
            comment,
            pressure,
            bellowsPosition,
            batteryBusVolts,
            batteryBusAmps,
            CTDTemp,
            CTDSalinity,
            SBE41Pressure,
            SBE41LPFPressure,
            SBE41LPFVelocity,
            SBE41DiffVelocity,
            SBE41Diff2Velocity,
            SBE41Slope,
            CTDSamplePeriod,
            LPS331Pressure,
            LPS331Temperature,
            SHT21Humidity,
            SHT21Temperature,
            PID_SP,
            PID_PV,
            PID_y1,
            PID_y2,
            PID_I,
            PID_v,
            PID_u,
            PID_uCPS,
            PID_h,
            FLBB,
            TOpt,
            TPhase,
            RPhase,
            NO3,
            pH,
            GPS,
            IModem,
            SedTrap,
            pumpMilliAmps,
            pumpVolts,
            pumpMicroWatts,
            pumpMilliSeconds,
            pumpMicroCoulombs,
            pumpMilliJoules,
            totalPumpMilliAmps,
            totalPumpVolts,
            totalPumpMicroWatts,
            totalPumpMilliSeconds,
            totalPumpMicroCoulombs,
            totalPumpMilliJoules,
            lastColumn
        }

        /// <summary>
        /// Size of sbFileNames and the most files getDirectory will list.
        /// </summary>
        const int numFilesToGet = 20;

        private static StringBuilder columnNames = new StringBuilder();
        /// <summary>
        /// sbTemp, sbWrite and sbPrefix are scratch buffers reused by every call, so their contents
        /// last only until the next logging call.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(4096);
        private static StringBuilder sbWrite = new StringBuilder(4096);
        private static StringBuilder sbPrefix = new StringBuilder(4096);
        /// <summary>
        /// Only the header write in openFiles takes this lock; the other methods rely on type-level
        /// synchronization.
        /// </summary>
        static private Object loggerLock = new Object();
        /// <summary>
        /// Replaced by a freshly encoded array on every write, so its length always equals the line
        /// just written.
        /// </summary>
        static private byte[] writeArray = new byte[4096];
        static private char token = '\t';
        private static bool SDMounted = false;
        private static bool USBMounted = false;
        private static SDCard sdCard;
        public static VolumeInfo sdVol;
        /// <summary>
        /// One name builder per column, filled in init. SedTrap is never given a name, so its
        /// header field is empty between two tabs.
        /// </summary>
        private static StringBuilder[] columnName = new StringBuilder[(int)ColumnNums.lastColumn];
        /// <summary>
        /// Read once in init and logged as a raw value.
        /// </summary>
        private static GHI.Processor.Register resetControllerStatus = new GHI.Processor.Register(0xFFFFFE04);
        private static FileStream engrLogFile;
        /// <summary>
        /// These loop indices are static fields and therefore shared state; writeToColumns is
        /// synchronized, so two writers cannot interleave them.
        /// </summary>
        private static int lastValueIndex = 0;
        private static int columnNum = 0;
        private static int valueNum = 0;
        private static StringBuilder sbTemp2 = new StringBuilder(2048);
        private static DateTime timeNow;

        public static int numFilesOnDisk = 0;
        public static StringBuilder[] sbFileNames = new StringBuilder[numFilesToGet];
        /// <summary>
        /// Holds the full path without extension; ".eng" is added only when the stream is opened,
        /// and SciLogger receives this same builder.
        /// </summary>
        public static StringBuilder fileName = new StringBuilder(128);

        public static bool filesOpen { get; private set; }

        /// <summary>
        /// Starts as the no-op debugLine, so invoking it is valid before any console listener
        /// subscribes.
        /// </summary>
        private static SendLineDelegate sendLineHandlers = debugLine;
        public static StateBase[] states;

        /// <summary>
        /// The add and remove accessors are synchronized so concurrent subscribes and unsubscribes
        /// do not lose a delegate.
        /// </summary>
        public static event SendLineDelegate SendConsoleLine
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { sendLineHandlers += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { sendLineHandlers -= value; }
        }

        private static void debugLine(StringBuilder sb) { ; }

        #region Program interface
        // name of the current state, written in the state column
        public static StringBuilder CurrentState { get; set; }

        public static bool engFileOpen { get { return filesOpen; } }

        // Initializes the logger, opens the engineering (and science) file and logs the message
        public static bool init(StringBuilder initMessage)
        {
            // Passing a null state array runs the full setup. The message is then logged as a
            // comment, and the return value tells whether any storage was mounted.
            bool mounted = init((StateBase[])null);
            writeToColumns(false, initMessage);
            return mounted;
        }

        public static void Comment(string comment)
        {
            // A one-element array makes writeToColumns take its single-comment branch.
            writeToColumns(false, new object[] { comment });
        }

        /// <summary>
        /// With one argument the text is logged as a comment. With more arguments they must
        /// alternate column key and value. A call whose first argument is a bool binds to the bool
        /// overload instead.
        /// </summary>
        public static void writeToColumns(params object[] values)
        {
            writeToColumns(false, values);
        }

        // level: the line is written when level <= MissionConfig.verbosityLevel
        public static void writeToColumns(int level, params object[] values)
        {
            // Lines above the configured verbosity are dropped silently; for example, level 2 with
            // verbosityLevel 1 writes nothing.
            if (level <= MissionConfig.verbosityLevel)
                writeToColumns(false, values);
        }

        public static void closeEngrLogFile()
        {
            closeFile();
        }

        public static void openNewEngFile()
        {
            openFiles();
        }
        #endregion

        public static bool init(StateBase[] instates)
        {
            states = instates;
            // Each call adds the no-op handler again; invoking it more than once has no effect.
            SendConsoleLine += debugLine;

            for (var i = 0; i < (int)ColumnNums.lastColumn; i++)
                columnName[i] = new StringBuilder(32);

            // The leading "$" and the two names match data rows, which start with "$", date and
            // time.
            columnName[(int)ColumnNums.dateTime].Append("$\tDate\tTime");
            columnName[(int)ColumnNums.state].Append("State");
            columnName[(int)ColumnNums.comment].Append("Comment");
            columnName[(int)ColumnNums.pressure].Append("Pressure");
            columnName[(int)ColumnNums.bellowsPosition].Append("Bel Pos");
            columnName[(int)ColumnNums.batteryBusVolts].Append("Batt Volt");
            columnName[(int)ColumnNums.GPS].Append("GPS");
            columnName[(int)ColumnNums.IModem].Append("Irid Modem");

            columnName[(int)ColumnNums.LPS331Pressure].Append("LPS331 Press");
            columnName[(int)ColumnNums.LPS331Temperature].Append("LPS311 Temp");
            columnName[(int)ColumnNums.SHT21Humidity].Append("SHT21 Humid");
            columnName[(int)ColumnNums.SHT21Temperature].Append("SHT21 Temp");
            columnName[(int)ColumnNums.CTDTemp].Append("CTD Temp");
            columnName[(int)ColumnNums.CTDSalinity].Append("CTD Sal");
            columnName[(int)ColumnNums.FLBB].Append("FLBB");
            columnName[(int)ColumnNums.TOpt].Append("Topt");
            columnName[(int)ColumnNums.TPhase].Append("Tphase");
            columnName[(int)ColumnNums.RPhase].Append("Rphase");
            columnName[(int)ColumnNums.NO3].Append("NO3");
            columnName[(int)ColumnNums.pH].Append("pH");

            columnName[(int)ColumnNums.SBE41Pressure].Append("Raw Press");
            columnName[(int)ColumnNums.SBE41LPFPressure].Append("LPF Press");
            columnName[(int)ColumnNums.SBE41LPFVelocity].Append("LPF Vel");
            columnName[(int)ColumnNums.SBE41DiffVelocity].Append("Diff Vel");
            columnName[(int)ColumnNums.SBE41Diff2Velocity].Append("Diff 2 Vel");
            columnName[(int)ColumnNums.SBE41Slope].Append("Slope of LPF Press.");
            columnName[(int)ColumnNums.CTDSamplePeriod].Append("CTD Sample Period");
            columnName[(int)ColumnNums.PID_SP].Append("PID SP");
            columnName[(int)ColumnNums.PID_PV].Append("PID PV");
            columnName[(int)ColumnNums.PID_y1].Append("PID Y1");
            columnName[(int)ColumnNums.PID_y2].Append("PID Y2");
            columnName[(int)ColumnNums.PID_I].Append("PID I");
            columnName[(int)ColumnNums.PID_v].Append("PID v");
            columnName[(int)ColumnNums.PID_u].Append("PID u");
            columnName[(int)ColumnNums.PID_uCPS].Append("PID uCPS");
            columnName[(int)ColumnNums.PID_h].Append("PID h");
            columnName[(int)ColumnNums.batteryBusAmps].Append("Batt Amps");
            columnName[(int)ColumnNums.pumpMilliAmps].Append("Pump mA");
            columnName[(int)ColumnNums.pumpVolts].Append("Pump V");
            columnName[(int)ColumnNums.pumpMicroWatts].Append("Pump uW");
            columnName[(int)ColumnNums.pumpMilliSeconds].Append("Pump ms");
            columnName[(int)ColumnNums.pumpMicroCoulombs].Append("Pump uC");
            columnName[(int)ColumnNums.pumpMilliJoules].Append("Pump mJ");
            columnName[(int)ColumnNums.totalPumpMilliAmps].Append("Total Pump mA");
            columnName[(int)ColumnNums.totalPumpVolts].Append("Total Pump V");
            columnName[(int)ColumnNums.totalPumpMicroWatts].Append("Total Pump uW");
            columnName[(int)ColumnNums.totalPumpMilliSeconds].Append("Total Pump ms");
            columnName[(int)ColumnNums.totalPumpMicroCoulombs].Append("Total Pump uC");
            columnName[(int)ColumnNums.totalPumpMilliJoules].Append("Total Pump mJ");

            // The header is every name followed by a tab, ending with CRLF, so it carries a
            // trailing tab just as data rows do.
            columnNames.Clear();

            for (var i = 0; i < (int)ColumnNums.lastColumn; i++)
            {
                columnNames.Append(columnName[i]);
                columnNames.Append("\t");
            }
            columnNames.Append("\r\n");

            // Preallocated so getDirectory can Clear and Append without allocating builders.
            for (var i = 0; i < sbFileNames.Length; i++) sbFileNames[i] = new StringBuilder(128);

            try
            {
                // The card is mounted only when its root directory is absent. If it is already
                // mounted, sdCard stays null and unMount later does nothing.
                if (!Directory.Exists(new VolumeInfo("SD").RootDirectory))
                {
                    sdCard = new SDCard();
                    sdCard.Mount();
                }

                //Mount the file
                sdVol = new VolumeInfo("SD");

                // Set true whether this code mounted the card or found it already mounted.
                SDMounted = true;
            }
            catch
            {
                // With no medium, no file is opened and later lines are sent to handlers with a
                // "No SD: " prefix.
                SDMounted = false;
                sbTemp.Clear();
                sbTemp.Append("\r\n***Exception mounting SD card\r\n");
                Debug.Print(sbTemp.ToString());
                sendLineHandlers(sbTemp);
            }

            // Files are opened and volume details logged only when storage is mounted. The PID
            // settings below are logged either way.
            if (SDMounted | USBMounted)
            {
                openFiles();

                sbTemp.Clear();
                sbTemp.Append("Reset Controller Status Register Value = ");
                sbTemp.Append(resetControllerStatus.Value.ToString());
                writeToColumns(false, sbTemp);
                sbTemp.Clear();
                sbTemp.Append("File Name = ");
                sbTemp.Append(fileName.ToString());
                writeToColumns(false, sbTemp);
                sbTemp.Clear();
                sbTemp.Append("Volume Total Size:     ");
                sbTemp.Append(sdVol.TotalSize.ToString());
                writeToColumns(false, sbTemp);
                sbTemp.Clear();
                sbTemp.Append("Volume Free Space:     ");
                sbTemp.Append(sdVol.TotalFreeSpace.ToString());
                writeToColumns(false, sbTemp);
            }

            // PID tuning values are logged at every init so each log records the controller
            // settings it ran with.
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID K = ");
            sbTemp.Append(MissionConfig.KPlatVel.ToString());
            writeToColumns(false, sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID Ti = ");
            sbTemp.Append(MissionConfig.TiPlatVel.ToString());
            writeToColumns(false, sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID Td = ");
            sbTemp.Append(MissionConfig.TdPlatVel.ToString());
            writeToColumns(false, sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID Tf = ");
            sbTemp.Append(MissionConfig.TfPlatVel.ToString());
            writeToColumns(false, sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID Tt = ");
            sbTemp.Append(MissionConfig.TtPlatVel.ToString());
            writeToColumns(false, sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID B = ");
            sbTemp.Append(MissionConfig.BPlatVel.ToString());
            writeToColumns(false, sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID uLow = ");
            // The limits are computed here rather than read from MissionConfig: -25.0/0.6 is about
            // -41.67 and the upper limit is the same magnitude, positive.
            sbTemp.Append((-25.0/0.6).ToString());
            writeToColumns(false, sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID uHigh = ");
            sbTemp.Append((25.0 / 0.6).ToString());
            writeToColumns(false, sbTemp);
            sbTemp.Clear();
            sbTemp.Append("PlatVel PID h = ");
            sbTemp.Append(MissionConfig.hPlatVel.ToString());
            writeToColumns(false, sbTemp);

            // Returns true only when a medium is mounted.
            if (SDMounted | USBMounted) return true;
            else return false;
        }


        //
        // DESCRIPTION:                 
        //		Static method to write values into the correct columns of the engineering log file. NOTE: This was hand optimized to use a
        //      StringBuilber filled based on the "known" items. State name and data time have been taken out of the list of values. 
        //      This method writes to the SD card so it should not be called by a time critical module.
        //
        // PARAMETERS:                  
        //				
        //              values - Either a single comment, or an array of paired values: the column Enum followed by its value. 
        //                       The pairing is used to make sure each value stays in its specific column.
        // RETURN:			
        //
        // INTERRUPTS:                  None.
        //
        // HARDWARE DEPENDENCIES:       None.
        //
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void writeToColumns(bool scienceData, params object[] values)
        {    
            // The outer try keeps any formatting or I/O failure from reaching the caller; errors
            // are reported as lines instead.
            try
            {
                // Taken once per call and used by the comment row and the error fallback, unless a
                // dateTime pair replaces it.
                timeNow = DateTime.Now;

                sbWrite.Clear();

                // Every row starts with "$" and a tab to line up with the header's first field.
                sbWrite.Append("$");
                sbWrite.Append(token);

                // Single-value rows are date, time, current state and the value, with no other
                // columns, so they carry no trailing empty fields.
                if (values.Length == 1)
                {
                    sbWrite.Append(timeNow.ToString("dd-MMM-yyyy"));
                    sbWrite.Append(token);
                    sbWrite.Append(timeNow.ToString("HH:mm:ss.fff"));
                    sbWrite.Append(token);
                    sbWrite.Append(CurrentState);
                    sbWrite.Append(token);
                    sbWrite.Append(values[0]);
                }
                else
                {
                    // The pair loop stops below this index, so only even positions with a
                    // following value are keys. For Length 5, keys are read at 0 and 2 and element
                    // 4 is ignored; for Length 4, keys are read at 0 and 2.
                    lastValueIndex = values.Length - 1;

                    try
                    {
                        // Each column scans all the pairs for a key equal to it. The first match
                        // wins, so a duplicate key's later value is ignored, and a column with no
                        // pair becomes an empty field.
                        for (columnNum = 0; columnNum < (int)ColumnNums.lastColumn; columnNum++)
                        {
                            for (valueNum = 0; valueNum < lastValueIndex; valueNum += 2)
                            {
                                // A key that cannot be unboxed to int throws here and lands in the
                                // catch below.
                                if ((int)values[valueNum] == columnNum)
                                {
                                    switch (columnNum)
                                    {
                                        case ((int)ColumnNums.dateTime):
                                            // A supplied DateTime replaces the current time for
                                            // this row and fills both the date and the time
                                            // fields.
                                            timeNow = (DateTime)values[valueNum +1];
                                            sbWrite.Append(timeNow.ToString("dd-MMM-yyyy"));
                                            sbWrite.Append(token);
                                            sbWrite.Append(timeNow.ToString("HH:mm:ss.fff"));
                                            break;
                                        case ((int)ColumnNums.state):
                                            // The state column ignores its paired value and always
                                            // writes CurrentState.
                                            sbWrite.Append(CurrentState);
                                            break;
                                        case ((int)ColumnNums.comment):
                                            sbWrite.Append(values[valueNum + 1]);
                                            break;
                                        default:
                                            // These columns carry byte arrays decoded as UTF-8
                                            // text. Every other data column must be a boxed
                                            // double, or the cast throws.
                                            if (columnNum == (int)ColumnNums.CTDSalinity | columnNum == (int)ColumnNums.TOpt |
                                                columnNum == (int)ColumnNums.GPS | columnNum == (int)ColumnNums.FLBB |
                                                columnNum == (int)ColumnNums.IModem | columnNum == (int)ColumnNums.SedTrap)
                                            {
                                                sbWrite.Append(Encoding.UTF8.GetChars((byte[])values[valueNum + 1]));
                                            }
                                            else
                                            {
                                                // Formatted with six decimals, so 12.5 becomes
                                                // "12.500000".
                                                sbWrite.Append(((double)values[valueNum + 1]).ToString("f6"));
                                            }
                                            break;
                                    }
                                    break;
                                }
                            }
                            // A tab follows every column, matched or not, so each row keeps the
                            // header's field positions.
                            sbWrite.Append(token);
                        }
                    }
                    catch
                    {
                        // Fields already built stay in sbWrite, and the fallback date, time, state
                        // and error text are appended after them on the same line.
                        sbWrite.Append(timeNow.ToString("dd-MMM-yyyy"));
                        sbWrite.Append(token);
                        sbWrite.Append(timeNow.ToString("HH:mm:ss.fff"));
                        sbWrite.Append(token);
                        sbWrite.Append(CurrentState);
                        sbWrite.Append(token);
                        sbWrite.Append("Error putting values in columns in EngrLogger.writeToColumns");
                    }
                }       
                // CR and LF inside values become spaces so each record stays on one line. This
                // must happen before the terminator is added below.
                sbWrite.Replace('\r', ' ');
                sbWrite.Replace('\n', ' ');
                Debug.Print(sbWrite.ToString());
                sbWrite.Append("\r\n");

                if (SDMounted | USBMounted)
                {
                    // The line is encoded fresh each time, so the byte count written equals the
                    // UTF-8 length of the line.
                    Array.Clear(writeArray, 0, writeArray.Length);
                    writeArray = UTF8Encoding.UTF8.GetBytes(sbWrite.ToString());
                    try
                    {
                        engrLogFile.Write(writeArray, 0, writeArray.Length);
                        // Flushing after every line gets each record onto the card before the next
                        // one.
                        engrLogFile.Flush();
                        // Handlers receive the raw line only after a successful write; on failure
                        // they get the error-prefixed copy instead.
                        sendLineHandlers(sbWrite);
                    }
                    catch
                    {
                        sbTemp.Clear();
                        sbTemp.Append("Error writing to Engineering log file: ");
                        sbTemp.Append(sbWrite);
                        sendLineHandlers(sbTemp);
                        Debug.Print(sbTemp.ToString());
                    }
                }
                else
                {
                    // With no storage, the line still reaches Debug output and handlers, prefixed
                    // "No SD: ".
                    sbTemp.Clear();
                    sbTemp.Append("No SD: ");
                    sbTemp.Append(sbWrite);
                    sendLineHandlers(sbTemp);
                    Debug.Print(sbTemp.ToString());
                }
            }
            catch
            {
                // The error text plus the partial line is copied back into sbWrite, so sbWrite
                // holds what was reported.
                sbTemp.Clear();
                sbTemp.Append("Error in EngrLogger.WriteToColumns ");
                sbTemp.Append(sbWrite);
                sbWrite.Clear();
                sbWrite.Append(sbTemp);
                sendLineHandlers(sbTemp);
                Debug.Print(sbTemp.ToString());
            }
        }

        //
        // Description:                 Used to finish up the log file line by throwing away the extra TABs at the end and adding  
        //                              a CR LF.
        //
        // Parameters:                  None.
        //				
        // Return:			
        //
        // Interrupts:                  
        //
        // Hardware Dependencies:       
        //
        private static void terminateSBWrite()
        {
            // Walks back from the end and removes tabs until it meets another character. The loop
            // never reaches index 0, so the first character stays; for example, "$\ta\t\t" becomes
            // "$\ta" before CRLF.
            for (var it = sbWrite.Length - 1; it > 0; it--)
            {
                if (sbWrite[it] == '\t') sbWrite.Remove(it, 1);
                else break;
            }
            sbWrite.Append("\r\n");
        }


        //
        // DESCRIPTION:                 Debug call to see how big the disk is and how much is open.
        //
        // PARAMETERS:                  None.
        //				
        // RETURN:			None.
        //
        // INTERRUPTS:                  None
        //
        // HARDWARE DEPENDENCIES:       None
        //
        private static void printVolInfo()
        {
            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());
            // Passing the comment key with the text as a pair puts the text in the comment column.
            // The date, time and state fields stay empty because they have no pairs.
            writeToColumns(false, EngrLogger.ColumnNums.comment, sbTemp);
            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            writeToColumns(false, EngrLogger.ColumnNums.comment, sbTemp);
        }


        //
        // DESCRIPTION:                 Lists the newest files on the SD card to the console listeners and keeps their 
        //                              names in sbFileNames. Index 0 is the newest file.
        //
        // PARAMETERS:                  None.
        //				
        // RETURN:			None.
        //
        // INTERRUPTS:                  None
        //
        // HARDWARE DEPENDENCIES:       None
        //
        public static void getDirectory()
        {
            // The listing is read once into f and once more for the count; entries are taken from
            // the end of f.
            var f = Directory.GetFiles(sdVol.RootDirectory);
            sbTemp.Clear();
            sbTemp.Append("Processing GETDIR Console message");
            writeToColumns(false, sbTemp);
            numFilesOnDisk = Directory.GetFiles(sdVol.RootDirectory).Length;

            // Recomputed at the start of each loop pass, so this starting value is never used for
            // indexing.
            var fileIndex = 19;     //Index of the file in sbFileNames.

            // Get the "numFilesToGet" newest files.
            var sti = numFilesOnDisk - numFilesToGet;  //Start file index.
            // Fewer files than numFilesToGet starts the scan at the first file.
            if (sti < 0) sti = 0;

            if (numFilesOnDisk > 0)
            {
                for (var i = sti; i < numFilesOnDisk; i++)
                {
                    try
                    {
                        // Maps the last listed file to slot 0. With 25 files, i runs 5 to 24, so
                        // i=24 gives slot 0 and i=5 gives slot 19. With 3 files only slots 0 to 2
                        // are rewritten and higher slots keep earlier names.
                        fileIndex = numFilesOnDisk - (i + 1);
                        var fif = new FileInfo(f[i]);
                        sbFileNames[fileIndex].Clear();
                        sbFileNames[fileIndex].Append(f[i]);
                        sbTemp.Clear();
                        sbTemp.Append("File ID = " + fileIndex + " File Name = " + fif.Name + "  Creation Date = " + fif.CreationTime + "  Length = " + fif.Length + "  FileNum = " + i);
                        Debug.Print(sbTemp.ToString());
                        sbTemp.AppendLine();
                        sendLineHandlers(sbTemp);
                        fileIndex--;
                    }
                    catch { writeToColumns(false, "Error in getDir get FileInfo"); }
                }
            }
            else
            {
                sbTemp.Clear();
                sbTemp.Append("No files on disk!");
                Debug.Print(sbTemp.ToString());
                sbTemp.AppendLine();
                sendLineHandlers(sbTemp);
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void closeFile()
        {
            // The stream is closed only when marked open, so calling this twice or before any open
            // is harmless.
            if (filesOpen)
            {
                engrLogFile.Close();
            }
            filesOpen = false;
        }


        //
        // DESCRIPTION:                 Used to open the engineering log file on the SD card.
        //
        // CALLED BY:                   main program when starting.
        //				
        // RETURN:					None
        //
        // INTERRUPTS:                  None
        //
        // HARDWARE DEPENDENCIES:       None
        //
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void openFiles()
        {
            // Closes any current file first so the new stream replaces it.
            if (filesOpen) closeFile();

            timeNow = DateTime.Now;

            fileName.Clear();
            // Requires sdVol, which init sets after a successful mount.
            fileName.Append(sdVol.RootDirectory);
            fileName.Append(Path.DirectorySeparatorChar);

            // Components are written without zero padding; for example, hour 9, minute 5 and
            // second 7 give "T9-5-7". Two opens within the same second produce the same name.
            fileName.Append(timeNow.Year.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Month.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Day.ToString());
            fileName.Append("T");
            fileName.Append(timeNow.Hour.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Minute.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Second.ToString());

            // OpenOrCreate with write access: an existing file of that name is written from its
            // start.
            engrLogFile = new FileStream(fileName.ToString() + ".eng", FileMode.OpenOrCreate, System.IO.FileAccess.Write); 

            // The science file takes the same base name, so both files of a session can be paired.
            SciLogger.openSciFile(fileName);

            filesOpen = true;

            // The pause also means a following openFiles call reads the clock at least one second
            // later and gets a different name.
            Thread.Sleep(1000);

            lock (loggerLock)
            {
                // The byte count uses the builder length, which equals the encoded length only
                // while the header is plain ASCII.
                engrLogFile.Write(UTF8Encoding.UTF8.GetBytes(columnNames.ToString()), 0, columnNames.Length);

            }
            sendLineHandlers(columnNames);
            Debug.Print(columnNames.ToString());
        }

        public static void unMount()
        {
            // The card is unmounted only if this class created and mounted it in init.
            if (SDMounted && sdCard != null) sdCard.Unmount();
        }

        /// <summary>
        /// Returns the shared sbPrefix, so the result is overwritten by the next call. It uses the
        /// "MMM dd, yyyy" date format and SV.CurrentStateName, not the row format and CurrentState,
        /// and it is not synchronized.
        /// </summary>
        public static StringBuilder getPrefix(StringBuilder comment)
        {           
            timeNow = DateTime.Now;
            sbPrefix.Clear();
            sbPrefix.Append(timeNow.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeNow.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            sbPrefix.Append(SV.CurrentStateName);
            sbPrefix.Append(token);
            sbPrefix.Append(comment);
            return sbPrefix;
        }

        #region Media Event Handlers

        //
        // DESCRIPTION:                 This event is run when the USB cable is unmounted.
        //
        // PARAMETERS:                  Standard not used for this app.
        //				
        // RETURN:                      None
        //
        // INTERRUPTS:                  None.
        //
        // HARDWARE DEPENDENCIES:       None.
        //
        private static void usbRemovableMedia_Eject(object sender, MediaEventArgs e)
        {
            // Only reports the eject event on Debug output; mount flags and open files are left as
            // they are.
            Debug.Print("USB unmounted, eject event fired");
        }

        //
        // DESCRIPTION:                 This event is run when the USB cable is mounted.
        //
        // PARAMETERS:                  Standard not used for this app.
        //				
        // RETURN:			None.
        //
        // INTERRUPTS:                  None.
        //
        // HARDWARE DEPENDENCIES:       None.
        //
        private static void usbRemovableMedia_Insert(object sender, MediaEventArgs e)
        {
            // Only reports the insert event; nothing is mounted or opened here.
            Debug.Print("Insert event fired; USB Storage mount is finished.");
        }

        #endregion
    }
}
