using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Hardware;


namespace ELRARIO
{
	/// <summary>
	/// Each scan sends one config word per channel and averages its readings; all state is static,
	/// so results and accumulators are shared by every caller.
	/// </summary>
	class CN0254
	{
		//SPI Data...
		static SPI.Configuration CN0254Config = 
            new SPI.Configuration(
                (Cpu.Pin)93,            // Chip Select
                false,                  // ChipSelect Active State
                0,                      // Chip Select setup time
                0,                      // Chip Select Hold time
                false,                  //SPI CLK active logic high
                true,                  // shift data on falling edge, sample on leading
                100,                       // Clock Rate
                SPI.SPI_module.SPI2     // SPI peripheral
                );
        static SPI CN0254spi = new SPI(CN0254Config);
        static UInt16[] txData = new UInt16[1];
        static UInt16[] rxData = new UInt16[1];
        static UInt16[] configWord = new UInt16[8];
        static double[] voltage = new double[8];
        static int[] rxShort = new int[8];

        static double voltAccum = 0;
        static int shortAccum = 0;

        static int numBogusChannels = 2, numAverages = 10;
        static int numChannels = 8;
        static int startCh = 0;

        public static double[] scanAll()
        {
            double volt = 0;


          configWord[0] = 0xF004;
          configWord[1] = 0xF204;
          configWord[2] = 0xF404;
          configWord[3] = 0xF604;
          configWord[4] = 0xF804;
          configWord[5] = 0xFA04;
          configWord[6] = 0xFC04;
          configWord[7] = 0xFE04;
          
          // ch indexes configWord and voltage directly, so startCh + numChannels must stay at or
          // below 8.
          for(int ch = startCh; ch < (startCh + numChannels); ch++)
        	{
                     volt = 0;                  
           voltAccum = 0;
           shortAccum = 0;
	          txData[0] = configWord[ch]; // Requests channel for next sample
	          
	          // Each channel takes numAverages + numBogusChannels transfers (12). The word sent
	          // selects the channel for a later sample, so the first two readings still belong to
	          // the previous selection and are dropped.
	          for(int i = 0; i < (numAverages + numBogusChannels); i++)
	          {
	              CN0254spi.WriteRead(txData, rxData);
				  if(i > numBogusChannels-1)
				  {
	                  // Counts to volts: 0 gives about +6.245 V and 65535 about -6.230 V.
	                  volt = 3.814760E-5 * rxData[0] +
				          -0.6357826E-5;            // ADC conversion-gain
                      volt = (volt - 1.251586) * -4.99; // Final conversion-scale	
	                  	 
					  voltAccum += volt;
					  shortAccum += rxData[0];
				  }
	        	}//for average
	            voltage[ch] = voltAccum/numAverages; 
				// Integer division, so the raw average is truncated.
				rxShort[ch] = shortAccum/numAverages;
            }//for channel
            
          return voltage;
       }


    }//CN0254
}//ELRARIO
