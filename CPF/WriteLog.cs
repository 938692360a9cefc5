/*
 * Provides a static helper that pulls one token-separated field out of a byte buffer.
 */
namespace CPF
{
    using System;
    using System.IO.Ports;
    using Microsoft.SPOT;
    using Microsoft.SPOT.Hardware;
    using MissionClasses;
    using Microsoft.SPOT.IO;
    
    class Utils
    {
        static byte [] returnBytes = new byte[128];
        /// <summary>
        /// Counts token bytes to find field desiredField, where field 0 is the bytes before the
        /// first token, and copies that field into returnField. Returns 1 when the field ends at a
        /// token, '\n' or '\r', and 0 if the input runs out first. Example: "a,bc,d" with token ','
        /// and field 1 returns 1 with "bc".
        /// </summary>
        public static int getField(byte [] inBytes, byte inToken, int desiredField, ref byte [] returnField)
        {   
            int currentField = 0;
            int index = 0;
            bool foundField = false;
            
            // returnField must be at least as long as the field, or the copy below throws.
            Array.Clear(returnField, 0, returnField.Length);
            // iterate through the bytes and count when we hit the token bytes to find the sent field
            for (int i =0; i < inBytes.Length; i++){
                if (inBytes[i] == inToken && !foundField)
                    currentField++;
                else{

                    if (currentField == desiredField){
                        foundField = true;
                        if (inBytes[i] == inToken||inBytes[i]=='\n'||inBytes[i]=='\r'){
                            return 1;
                        }
                        else{
                            returnField[index] = inBytes[i];
                            index++;
                        }
                    }
                }
            }
            return 0;
        }
    };
}
