using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;


namespace CPF
{
    /* This code supports the NXP SC16IS752 IC which provides
    2 full uarts based on a 7 bit i2c interface.  SDA and SCL
    refer to the I2C side of the interface.
    SC16i... refers to the uart side of the device.
    GP0 and GP1 refer to GPIO pins.
    SA0, SA1 and SA2 refer to the 3 LSBs of the i2c 7-bit address.
    ISL refers to the isolator i2c lines.
    */

    public class I2CUartBridge
    {
        /// <summary>
        /// Several names share an address. Which register is reached depends on the LCR value
        /// written in init, for example 0xBF exposes EFR at 2 in place of FCR/ISR.
        /// </summary>
        public static byte RHR = 0;     //17 Receive Holding Register     Used by the RX FIFO to store the incoming bytes.
        public static byte THR = 0;     //17 Transmit Holding Register    Used by the TX FIFO to store TX data.
        public static byte IER = 0x01;  //17 Interrupt Enable Register    bit 0: Receive Data Ready
        public static byte FCR = 0x02;  //17 FIFO Control Register        Enable write to bit 5:4 to select transmit and receive trigger levels
        public static byte ISR = 0x02;  //17 Interrupt Status Register    Transmit Interrupt 0x04
        public static byte LCR = 0x03;  //17 Line Control Register        Write 0xBF to access EFR; Set # of Data Bits to 8o 3;
        public static byte MCR = 0x04;  //17 Modem Control Register       Write 0x00 to disable loopback; Leave others unset 
        public static byte LSR = 0x05;  //17 Line Status Register         to check errors
        public static byte SHR = 0x05;  //17 Scratch Pad Register         To store scratch data
        public static byte MSR = 0x06;  //17 Modem Status Register        unused
        public static byte SFR = 0x06;  //17 Special Function Register    unused
        public static byte TCR = 0x06;  //17 Transmission Control Reg    transmit setup register used to save RTS setup time, etc.  Only useful in UART worked here
        public static byte SPR = 0x07;  //17 Scratch Pad Register        Used to store how many bytes are in RX FIFO
        public static byte GPIOLVL = 0x07; //17 GPIO Input Output Level
        public static byte EMSR = 0x07; //17 enhanced mode select register    FIFO enable
        public static byte FC = 0x07;   //17
        public static byte DLL = 0;     //18 Divisor Latch LSB            Enable Write to EFR, Set Baud Rate
        public static byte DLM = 1;     //18 Divisor Latch MSB            Enable Write to EFR, Set Baud Rate
        public static byte DLD = 2;     //18 Divisor Latch Fractional      Used in conjunction with above to set Baud Rate
        public static byte TRIG = 0;    //18
        public static byte FCTR = 1;    //18 FIFO Control Register        Select FIFO rx and tx trigger words
        public static byte EFR = 2;     //18 Enhanced Feature Register    Enable Write to bits 3,2,1 and 0
        public static byte XON1 = 4;    //18 Xon 1 word
        public static byte XON2 = 5;    //18 Xon 2 word
        public static byte XOFF1 = 6;   //18 Xoff 1 word
        public static byte XOFF2 = 7;   //18 Xoff 2 word
        public static byte GPIOINT = 4; //18 GPIO Interrupt Enable
        public static byte GPIO3T = 5;  //18 GPIO interrupt any edge, GPIO Latch
        public static byte GPIOINV = 6; //18 GPIO Input Polarity 
        public static byte GPIOSEL = 7; //18 GPIO pin Select

        /// <summary>
        /// Shared scratch buffers. RegRead and RegWrite rewrite RegisterNum[0], so callers set it
        /// again before every call, and calls must not overlap.
        /// </summary>
        public static byte[] RegisterNum = { 0x12 };
        public static byte[] RegisterValue = new byte[1];
        public static byte[] str = new byte[256];

        //bit7 NA; bit6: 9-bits: 8o1, 8e1, 801, set dummy: 7o1, 7e1, 701, bit 5: Data bits 8/7, bit4: EvenOdd bits parity; bit 3: parity enable; bit 2: # of stop bits - 1, bits 1-0: 11 (bytes) or 00 (serial)
        //                                  0    1    0    1    1   1    0    0      

        static StringBuilder strLine = new StringBuilder(128);
        /// <summary>
        /// Byte count from the latest FifoRead through get_i2c_buffer or clear_i2c_buffer.
        /// </summary>
        public static int nb;

        //*****************************
        // I2C init() for the NXP SC16IS750/SC16IS752
        public static int init(I2CDevice MyI2C)
        {
            // Order matters. LCR 0xBF must come before FCTR and EFR, and LCR 0x80 before the
            // divisor latches. LCR 0x03 then returns to the normal set. Moving a write lands its
            // value in a different register.
            RegisterNum[0] = LCR; RegisterValue[0] = 0xbf; RegWrite(MyI2C, RegisterNum, RegisterValue);   //Set Enhanced Register Load Enable only
            RegisterNum[0] = FCTR; RegisterValue[0] = 0x41; RegWrite(MyI2C, RegisterNum, RegisterValue); //Set Receive FIFO Level to 64 bytes
            RegisterNum[0] = EFR; RegisterValue[0] = 0x10; RegWrite(MyI2C, RegisterNum, RegisterValue); //Enable enhancements like flow control
            RegisterNum[0] = LCR; RegisterValue[0] = 0x80; RegWrite(MyI2C, RegisterNum, RegisterValue); //Set divisor latch control bit and register bank 0
            RegisterNum[0] = DLD; RegisterValue[0] = 0x0f; RegWrite(MyI2C, RegisterNum, RegisterValue);
            RegisterNum[0] = DLM; RegisterValue[0] = 0x00; RegWrite(MyI2C, RegisterNum, RegisterValue);   //Set up for 115200
            RegisterNum[0] = DLL; RegisterValue[0] = 0x05; RegWrite(MyI2C, RegisterNum, RegisterValue);   //Set up for 9600
            RegisterNum[0] = LCR; RegisterValue[0] = 0x03; RegWrite(MyI2C, RegisterNum, RegisterValue);   //Clear divisor latch control and set to 8oo1 
            RegisterNum[0] = MCR; RegisterValue[0] = 0x00; RegWrite(MyI2C, RegisterNum, RegisterValue);   //Disable loopback reset 
            RegisterNum[0] = FCR; RegisterValue[0] = 0x01; RegWrite(MyI2C, RegisterNum, RegisterValue);   //Enable FIFO
            RegisterNum[0] = SFR; RegisterValue[0] = 0x00; RegWrite(MyI2C, RegisterNum, RegisterValue);   //Set RS485 mode high between transmits
            RegisterNum[0] = EMSR; RegisterValue[0] = 0x00; RegWrite(MyI2C, RegisterNum, RegisterValue);  //Disable FC4 for RS485 polling mode
            RegisterNum[0] = IER; RegisterValue[0] = 0x01; RegWrite(MyI2C, RegisterNum, RegisterValue);   //Enable receive interrupt

            // Drains any bytes already in the FIFO, then reads ISR to drop a pending interrupt.
            FifoRead(MyI2C, str); //Clear Port
            ClearIRQ(MyI2C);      //Clear IRQ
            // Always returns 0. RegWrite results are not checked.
            return (0);
        }

        // I2C FifoRead to get receive data
        public static int FifoRead(I2CDevice MyI2C, byte[] rtstr)
        {
            int rxnb;
            int rxcntr;
            int rpt;
            rpt = 0;
            RegisterNum[0] = SPR;           //Find out how many characters are in FIFO
            rxnb = RegRead(MyI2C, RegisterNum);
            if (rxnb == 0)                  //If nothing there yet, return 0
                return (0);
            if (rxnb < 1)
                rxnb = 0;
            // At most 127 bytes per pass, and at most three passes.
            if (rxnb > 127)                //Bail if more than 127 chars
                rxnb = 127;
            rxcntr = 0;
            while (rxnb > 0 && rpt < 3)
            {
                for (int i = 0; i < rxnb; i++)  //Read each character
                {
                    RegisterNum[0] = RHR;
                    // A failed RegRead returns 0, which is stored as a 0 byte.
                    rtstr[rxcntr] = (byte)RegRead(MyI2C, RegisterNum);
                    rxcntr += 1;
                    if (rxcntr > 255)        //Bail on overflow
                    {
                        break;
                    }
                }
                RegisterNum[0] = SPR;           //Check for more characters
                rxnb = RegRead(MyI2C, RegisterNum);
                if (rxnb < 1)
                    rxnb = 0;
                if (rxnb > 127)
                    rxnb = 127;
                rpt += 1;
            }
            return (rxcntr);
        }

        // Print a string to the uart.
        public static int i2cprint(I2CDevice MyI2C, byte[] sndstr, int nb)
        {

            // One I2C transaction per byte. It returns nb whatever RegWrite reports.
            for (int i = 0; i < nb; i++)
            {
                RegisterNum[0] = THR;
                RegisterValue[0] = sndstr[i];
                RegWrite(MyI2C, RegisterNum, RegisterValue);
            }
            return (nb);
        }

        //Reads an I2C Register.  The bridge uses RS 6:3 to Address registers and RS 2:0 for the 8 banks.  
        //The first register contains the bits used to switch banks
        public static UInt16 RegRead(I2CDevice MyI2C, byte[] RegNum)
        {
            I2CDevice.I2CTransaction[] xActions2 = new I2CDevice.I2CTransaction[2];
            // The low 4 bits are kept and moved to bits 6:3, leaving the channel bits 0. For
            // example, LCR 0x03 becomes 0x18.
            RegNum[0] = (byte)(RegNum[0] & 0xf);   //Mask off bottom 4 bits
            RegNum[0] = (byte)(RegNum[0] << 3);    //Shift up 3
            xActions2[0] = I2CDevice.CreateWriteTransaction(RegNum);        //Write A0: A0 sets the i2c address
            // The value is read into the same buffer that held the address. The caller's RegNum[0]
            // holds the value on return.
            xActions2[1] = I2CDevice.CreateReadTransaction(RegNum);         //Read the register value back into RegNum
            // Retried once. A second failure returns 0, which cannot be told apart from a register
            // holding 0.
            if (MyI2C.Execute(xActions2, 0x3e8) == 0)      //1000ms to complete
            {
                Debug.Print("RegRead:  Write Fail 1: " + RegNum[0]);
                if (MyI2C.Execute(xActions2, 0x3e8) == 0)  //1000ms to complete
                {
                    Debug.Print("RegRead:  Write Fail 2: " + RegNum[0]);
                    return (0);
                }
            }
            return (RegNum[0]);
        }

        //Writes an I2C Register.  The bridge uses RS 6:3 to Address registers and RS 2:0 for the 8 banks.  
        //The first register contains the bits used to switch banks
        public static UInt16 RegWrite(I2CDevice MyI2C, byte[] RegNum, byte[] RegVal)
        {
            // 0 on success, 1 when both attempts fail.
            UInt16 rtval = 0;
            I2CDevice.I2CTransaction[] xActions2 = new I2CDevice.I2CTransaction[1];
            // Also rewrites the caller's RegNum[0].
            RegNum[0] = (byte)(RegNum[0] & 0xf);   //Mask off bottom 4 bits
            RegNum[0] = (byte)(RegNum[0] << 3);    //Shift up 3
            byte[] bufs = { RegNum[0], RegVal[0] };     //bufs = buffer to send master write bytes
            Debug.Print("RegWrite:  Writing " + bufs[1] + "to reg num " + bufs[0]);
            xActions2[0] = I2CDevice.CreateWriteTransaction(bufs);        //Write A0: A0 sets the i2c address
            if (MyI2C.Execute(xActions2, 0x3e8) == 0)  //1000ms to complete
            {
                Debug.Print("RegWrite:  Write Fail 1: " + RegNum[0]);
                if (MyI2C.Execute(xActions2, 0x3e8) == 0)  //1000ms to complete
                {
                    Debug.Print("RegWrite:  Write Fail 2: " + RegNum[0]);
                    rtval = 1;
                }
            }
            return (rtval);
        }

        //Clears the Isolator IRQ
        public static void ClearIRQ(I2CDevice MyI2C)
        {
            // Reading ISR clears the pending interrupt. The value is discarded.
            RegisterNum[0] = ISR;                   //Cleares IRQ by reading ISR
            RegRead(MyI2C, RegisterNum);
        }

        //Gets the i2c buffer contents and when needed prints it to Blue Tooth and returns it as a string
        public static StringBuilder get_i2c_buffer(I2CDevice MyI2C)
        {
            {
                nb = FifoRead(MyI2C, str);
                if (nb > 0)
                {
                    for (int i = 0; i < nb; i++)
                    {
                        // Bytes above 126 become 0 before decoding.
                        if (str[i] > 126) str[i] = 0;
                    }
                    strLine.Clear(); strLine.Append(SafeEncoding.UTF8.GetChars(str, 0, nb));
                    if (strLine.Length > 0)
                    {
                        Debug.Print("Rx'd: " + strLine);
                        Program.btConsole.SendLine(strLine);
                    }
                }


            }
            // Returns the shared builder. When nothing was read it still holds the previous line,
            // and the next call overwrites it.
            return strLine;
        }

        /// <summary>
        /// x only labels the debug output.
        /// </summary>
        public static void clear_i2c_buffer(I2CDevice MyI2C, int x)
        {
            {
                nb = FifoRead(MyI2C, str);
                Debug.Print("Clearing B" + x + ":" + nb);
            }

        }
    }
}
