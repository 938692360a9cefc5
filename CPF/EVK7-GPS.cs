using System;
using System.Threading;
using System.Text;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Pins;
using HWModules;

namespace CPF
{
	/// <summary>
	/// All state is static, so every instance, GPS1.Instance included, shares the same buffers,
	/// queue record and parsed position.
	/// </summary>
	public class EVK7GPS
	{
		static private StructQueue.qStruct qS = new StructQueue.qStruct();
		private static System.Text.StringBuilder sbTemp = new System.Text.StringBuilder(128);
		// u-blox Constants
		private const byte dPoint = (byte)'.';
		private const byte comma = (byte)',';
		private const string evk7PUBX00Cmd = "$PUBX,00*33\r\n";  //Request current lat/lon/time
		private const string evk7PUBX04Cmd = "$PUBX,04*37\r\n";  //Request time: hh,mm,ss (UTC) dd,mm,yyyy (gp040608 242611 030608 2012)
		private const byte nullByte = 0;
		private const byte north = (byte)'N';
		private const byte south = (byte)'S';
		private const byte east = (byte)'E';
		private const byte west = (byte)'W';

		static private I2CDevice.Configuration evk7I2CConfig = new I2CDevice.Configuration(0x42, 100);  // Attach pullups to the I2C SDA/SCL pins even though the device
		// does not actually need them

		public static OutputPort GPS_PWR = new OutputPort((Cpu.Pin)26, false);  //Activate GPS_Power

		static byte[] txBytes = new byte[64];

		private static byte LF = 10;   // Line Feed character used to terminate data coming from the GPS
		private static byte[] bytesRead = new byte[2048];  // It turns out that the SerialPort DateReceivedCallback function doesn't return a single character.  Rather it returns up to 127 bytes of the
		// the bytes already received.  We can't increase the internal buffer used for the serial port from 127 up to the 2048, so we'll have to accumulate the characters here in this
		// much larger array.
		private static byte[] messageBytes = new byte[2048];  // Here will will accumulate each full NMEA message in turn.
		private static int messageIndex = 0;  // This will track how many bytes have been appended to the message array.  
		
		private static DateTime pubx04DateTime = new DateTime(2015, 1, 1, 0, 0, 0);
		
		// Variables for asynchronous I2C data transfers:
		private static I2CDevice.I2CTransaction[] cmdXaction = new I2CDevice.I2CTransaction[1];
		private static I2CDevice.I2CTransaction[] numBytesXAction = new I2CDevice.I2CTransaction[2];
		private static I2CDevice.I2CTransaction[] readFFXAction = new I2CDevice.I2CTransaction[2];

		private static byte[] numBytesAddr = new byte[] { 0xFD, 0xFE };
		private static byte[] numBytesValue = new byte[2];

		private static byte[] evk7Chars = new byte[256];  // This is the accumulator array which we build character by character from a user-invoked sendCommand call.

		// For status tracking:
		private static byte[] ffAddr = new byte[] { 0xFF };
		private static byte[] ffValue = new byte[1];
		private static StringBuilder returnSB = new StringBuilder(256);




		//GPS POSITION PARSING VARIABLES
		public struct Position
		{
			public double lat;
			public double lon;
			public int numSats;
			public StringBuilder latSB;
			public StringBuilder lonSB;
			public string gpsTimeOfFix;   // UTC hhmmss.ss of the fix
		}
		public enum sourceTypes { UART, IModem, I2C }
		private static Position parsedPosition;
		public static byte[] latBytes = new byte[16];
		public static byte[] lonBytes = new byte[16];
		public static byte[] numSatsBytes = new byte[16];
		private static byte[] fieldBytes = new byte[16];
		private static byte[] decMinBytes = new byte[16];
		private static byte[] degMinBytes = new byte[16];

		static public StringBuilder sbdwtGPS = new StringBuilder(64);

		/// <summary>
		/// Reallocates the shared static queue buffer and position builders each time an instance
		/// is made.
		/// </summary>
		public EVK7GPS()
		{
			qS.byteArray = new byte[2048];
			parsedPosition.latSB = new StringBuilder(16);
			parsedPosition.lonSB = new StringBuilder(16);
		}

		/// <summary>
		/// The position of the latest PUBX,00 reply
		/// </summary>
		public Position latestPosition
		{
			// Position is a struct, so this returns a copy. latSB and lonSB in the copy are the
			// same builders the next parse clears and refills.
			get { return parsedPosition; }
		}

		public void powerUp()
		{
			ON();
		}

		public void powerDown()
		{
			OFF();
		}

		/// <summary>
		/// Sets the system and RTC times from the GPS's PUBX,04 reply
		/// </summary>
		public void synchToGPSTime()
		{
			StringBuilder pubx04 = sendI2CCmd(evk7PUBX04Cmd);
			if (pubx04.ToString().IndexOf("$PUBX,04,") != 0)
			{
				EngrLogger.writeToColumns(false, new object[] { "GPS time not available" });
				return;
			}
			// Removing the commas within the first 9 chars turns "$PUBX,04,hhmmss.ss,ddmmyy" into
			// "$PUBX04hhmmss.ss,ddmmyy", the layout setSystemTime indexes.
			pubx04.Replace(",", "", 0, 9);   // setSystemTime reads $PUBX04hhmmss.ss,ddmmyy
			setSystemTime(pubx04);
			sbTemp.Clear();
			sbTemp.Append("System time set from GPS: ");
			sbTemp.Append(pubx04DateTime.ToString());
			EngrLogger.writeToColumns(false, new object[] { sbTemp });
		}

		/// <summary>
		/// Asks the GPS for its position (PUBX,00) and keeps it in latestPosition.
		/// Returns the number of satellites (-1 for a reply not parsed), -2 when no PUBX,00 reply comes, -1 for a source not read here.
		/// </summary>
		public int getGPSPosition(int source)
		{
			// Only the I2C source is read; UART and IModem return -1 without touching the device.
			if (source != (int)sourceTypes.I2C)
				return -1;
			StringBuilder pubx00 = sendI2CCmd(evk7PUBX00Cmd);
			if (pubx00.ToString().IndexOf("$PUBX,00,") != 0)
				return -2;
			// Parses the raw evk7Chars buffer filled by sendI2CCmd, not the pubx00 copy.
			parsePUBX00(evk7Chars);
			return parsedPosition.numSats;
		}
		public static void init()
		{
			qS.byteArray = new byte[2048];
			ON();
		}

		//ON/OFF Functions
		public static void ON()
		{
			GPS_PWR.Write(true);
			Program.GPS_PWR_STAT = true;

            sbTemp.Clear();
            sbTemp.Append("Turned on GPS");

            EngrLogger.writeToColumns(false, new object[] { sbTemp });
            // Blocks the caller for 5 s on every power-on, including through init and powerUp.
            Thread.Sleep(5000);

		}
		public static void OFF()
		{
			GPS_PWR.Write(false);
			Program.GPS_PWR_STAT = false;

            sbTemp.Clear();
            sbTemp.Append("Turned OFF GPS");
            EngrLogger.writeToColumns(false, new object[] { sbTemp });
        }
		
		//SEND GPS COMMAND FUNCTIONS
		public static void sendPUBX00() 
		{
			Array.Clear(txBytes, 0, txBytes.Length);
			Array.Copy(System.Text.Encoding.UTF8.GetBytes(evk7PUBX00Cmd), txBytes, evk7PUBX00Cmd.Length);
		}
		public static void sendPUBX04() 
		{
			Array.Clear(txBytes, 0, txBytes.Length);
			Array.Copy(System.Text.Encoding.UTF8.GetBytes(evk7PUBX04Cmd), txBytes, evk7PUBX04Cmd.Length);
		}
		
		//---------- EVK7 Handlers -------//
		private static void evk7DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
            int numBytesRead = 0;
            try
            {
            }
            catch
            {
                Debug.Print("EVK7 GPS Read Exception");
            }


			for (int i = 0; i < numBytesRead; i++)
			{
				messageBytes[messageIndex] = bytesRead[i];  // Push the byte into the message accumulator
				if (messageBytes[messageIndex] == LF)  // If the character we just pushed is Line Feed, then we can assume that the full message has been pushed and can be sent to the 
				{
					qS.timeStamp = DateTime.Now;
					qS.state = Program.CurrentState;
					Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
					
					// Copy the accumulated array data into the qS struct
					Array.Copy(messageBytes, qS.byteArray, messageIndex + 1);
					qS.qRecordType = StructQueue.QRecordType.EVK7;
					Program.sQueue.Enqueue(qS);
					messageIndex = 0;  // reset the message accumulator
					Array.Clear(messageBytes, 0, messageBytes.Length);  // Clear the contents of the message array
				}
				else
				{
					messageIndex++;
				}
			}
		}
		
		public static void setSystemTime(StringBuilder inSB)
		{
			// Index map: 7-8 hour, 9-10 minute, 11-12 second, 17-18 day, 19-20 month, 21-22 year
			// read as 20yy. Shorter input changes nothing. Digits are not checked, so a non-digit
			// gives a wrong value or makes the DateTime constructor throw.
			if (inSB.Length >= 23)
			{
				int hour = ((inSB[7] - '0') * 10) + (inSB[8] - '0');
				int min = ((inSB[9] - '0') * 10) + (inSB[10] - '0');
				int sec = ((inSB[11] - '0') * 10) + (inSB[12] - '0');
				int day = ((inSB[17] - '0') * 10) + (inSB[18] - '0');
				int mon = ((inSB[19] - '0') * 10) + (inSB[20] - '0');
				int year = 2000 + ((inSB[21] - '0') * 10) + (inSB[22] - '0');

				pubx04DateTime = new DateTime(year,mon,day,hour,min,sec);
				Utility.SetLocalTime(pubx04DateTime);
				// Both the system clock and the hardware RTC get the GPS time.
				GHI.Processor.RealTimeClock.SetDateTime(pubx04DateTime);
			}
			else
			{ 
				// insufficient number of bytes in PUBX04 message
			}
		}
		
		public static StringBuilder sendI2CCmd(string command) // Send an asynchronous command to the device using I2C
		{
			// The bus object is shared, so the GPS address 0x42 and the 100 kHz clock are set
			// before every command.
			Program.g400I2C.Config = evk7I2CConfig;
			byte[] txBytes;
			int numBytesInBuffer = 0;

			txBytes = System.Text.Encoding.UTF8.GetBytes(command);
			cmdXaction[0] = I2CDevice.CreateWriteTransaction(txBytes);
			// Execute returns the bytes moved. A 0 is only printed, and the reply poll still runs.
			if (Program.g400I2C.Execute(cmdXaction, 1000) == 0) Debug.Print("Error writing I2C command array");


			int loopCounter = 0;

			int index = 0;
			numBytesXAction[0] = I2CDevice.CreateWriteTransaction(numBytesAddr);
			numBytesXAction[1] = I2CDevice.CreateReadTransaction(numBytesValue);
			Array.Clear(numBytesValue, 0, numBytesValue.Length);
			Array.Clear(evk7Chars, 0, evk7Chars.Length);

			// Polls the 0xFD/0xFE byte count up to 10 times, 200 ms apart, until it is nonzero and
			// not 0xFFFF.
			for (loopCounter = 0; loopCounter < 10; loopCounter++)
			{
				if (Program.g400I2C.Execute(numBytesXAction, 1000) == 0)
				{
					Debug.Print("Failed to perform numBytes I2C transaction");
				}
				else
				{
					// High byte first: 0x01, 0x2C gives 300 bytes waiting.
					numBytesInBuffer = (256 * numBytesValue[0]) + numBytesValue[1];
					if (numBytesInBuffer > 0 && numBytesInBuffer < 0xFFFF)
					{
						break;
					}
				}
				System.Threading.Thread.Sleep(200);
			}

			if (numBytesInBuffer > 0 && numBytesInBuffer < 0xFFFF)
			{
				readFFXAction[0] = I2CDevice.CreateWriteTransaction(ffAddr);
				readFFXAction[1] = I2CDevice.CreateReadTransaction(ffValue);


				index = 0;
				// Reads one byte per transaction from register 0xFF, at most the advertised count.
				// Bytes before the first '$' are skipped, and reading stops at LF or when the
				// 256-byte buffer is full.
				for (loopCounter = 0; loopCounter < numBytesInBuffer; loopCounter++)
				{
					if (Program.g400I2C.Execute(readFFXAction, 1000) == 0)
					{
						Debug.Print("Failed to perform readFF I2C transaction");
					}
					else
					{
						// First character must be $.
						if (index == 0)
						{
							if (ffValue[0] == '$')
							{
								evk7Chars[index] = ffValue[0];
								index++;
							}
						}
						else
						{
							// If this character is an LF, then we're finished with this message, so we can break out of the loop and trigger the message handler event.
							if (ffValue[0] == LF)
							{
								evk7Chars[index] = ffValue[0];
								index++;
								break;
							}
							else
							{
								evk7Chars[index] = ffValue[0];
								index++;
							}
						}

						if (index >= evk7Chars.Length)
						{
							break;
						}
					}
				}

			}

			returnSB.Clear();
			returnSB.Append(SafeEncoding.UTF8.GetChars(evk7Chars));
            sbTemp.Clear();
            sbTemp.Append("GPS I2C read = ");
            sbTemp.Append(returnSB);


            // Enqueue any response that was received excepting the response to PUBX04
            if (command.IndexOf("PUBX,04") >= 0)
				return returnSB;
			else
			{
				qS.timeStamp = DateTime.Now;
				qS.state = Program.CurrentState;
                sbTemp.Clear();
                sbTemp.Append("GPS I2C read = ");
                sbTemp.Append(SafeEncoding.UTF8.GetChars(evk7Chars));

				Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
				Array.Copy(evk7Chars, qS.byteArray, index);
				qS.qRecordType = StructQueue.QRecordType.EVK7;
				qS.errorCode = 0;
				Program.sQueue.Enqueue(qS);
			}
			return returnSB;
		}
		
		public static void parsePUBX00(byte[] inBytes)
		{
			try
			{
				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				Array.Clear(decMinBytes, 0, decMinBytes.Length);
				Array.Clear(degMinBytes, 0, degMinBytes.Length);
				Array.Clear(latBytes, 0, latBytes.Length);
				sbdwtGPS.Clear();

				//Get Lat
				Utils.getField(inBytes, comma, 3, ref fieldBytes);
                sbTemp.Clear();
                sbTemp.Append(SafeEncoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf<byte>(fieldBytes, nullByte)));
                sbTemp.Append(',');
				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				Utils.getField(inBytes, comma, 4, ref fieldBytes);
                sbTemp.Append(SafeEncoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf<byte>(fieldBytes, nullByte)));
                // latBytes holds 16 bytes, so longer text throws here and the catch path takes
                // over; lonBytes below works the same way.
                Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), latBytes, sbTemp.Length);
                sbdwtGPS.Append("Lat,");
                sbdwtGPS.Append(sbTemp);
                parsedPosition.latSB.Clear().Append(sbTemp);
                

				//Get Lon
				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				Array.Clear(decMinBytes, 0, decMinBytes.Length);
				Array.Clear(degMinBytes, 0, degMinBytes.Length);
				Array.Clear(lonBytes, 0, lonBytes.Length);
				Utils.getField(inBytes, comma, 5, ref fieldBytes);
                sbTemp.Clear();
                sbTemp.Append(SafeEncoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf<byte>(fieldBytes, nullByte)));
                sbTemp.Append(',');
				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				Utils.getField(inBytes, comma, 6, ref fieldBytes);
                sbTemp.Append(SafeEncoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf<byte>(fieldBytes, nullByte)));
                Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), lonBytes, sbTemp.Length);
                sbdwtGPS.Append(",Lon,");
                sbdwtGPS.Append(sbTemp);
                parsedPosition.lonSB.Clear().Append(sbTemp);
                
                sbTemp.Clear();
				//Get number of satellites
				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				Utils.getField(inBytes, comma, 18, ref fieldBytes);
                sbdwtGPS.Append(",SVs,");
                sbTemp.Append(SafeEncoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf<byte>(fieldBytes, nullByte)));
				Array.Copy(fieldBytes, numSatsBytes, Array.IndexOf<byte>(fieldBytes, nullByte));
                sbdwtGPS.Append(sbTemp);
                // An empty or non-numeric field throws here, so a reply without a satellite count
                // ends in the catch, and getGPSPosition returns -1.
                parsedPosition.numSats = Int32.Parse(sbTemp.ToString());

				//Get time of fix
				Array.Clear(fieldBytes, 0, fieldBytes.Length);
				Utils.getField(inBytes, comma, 2, ref fieldBytes);
				parsedPosition.gpsTimeOfFix = new string(SafeEncoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf<byte>(fieldBytes, nullByte)));
			}
			catch
			{
				// Any failure replaces lat/lon text and numSats with the -1 markers, even if the
				// try had already updated them; gpsTimeOfFix keeps its previous value.
				parsedPosition.lat = 0.0;
				parsedPosition.lon = 0.0;
				parsedPosition.numSats = -1;
				parsedPosition.latSB.Clear().Append("-1,N");
				parsedPosition.lonSB.Clear().Append("-1,W");
				Array.Clear(latBytes, 0, latBytes.Length);
				byte[] zeroBytes = System.Text.Encoding.UTF8.GetBytes("0.0");
				Array.Copy(zeroBytes, latBytes, zeroBytes.Length);
				Array.Clear(lonBytes, 0, lonBytes.Length);
				Array.Copy(zeroBytes, lonBytes, zeroBytes.Length);

                sbdwtGPS.Clear();
                sbdwtGPS.Append("Lat,-1,N,Lon,-1,W,SVs,-1");
			}
            // Logged on both success and failure.
            EngrLogger.writeToColumns(false, new object[] { sbdwtGPS });
		}
	}
}

namespace HWModules
{
	/// <summary>
	/// u-blox GPS on the I2C bus at 0x42: the EVK7GPS driver
	/// </summary>
	public class gpsUBlox : CPF.EVK7GPS
	{
	}
}

namespace SensorModules
{
	/// <summary>
	/// The float's GPS slot
	/// </summary>
	public class GPS1 : HWModules.gpsUBlox
	{
		/// <summary>
		/// Creating this runs the EVK7GPS constructor when GPS1 is first used.
		/// </summary>
		public static readonly GPS1 Instance = new GPS1();
	}
}
