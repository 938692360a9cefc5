using System.Text;
using Microsoft.SPOT;


namespace CPF
{

    /// <summary>
    /// A message-safe UTF8 encoding class.
    /// </summary>
    public class SafeEncoding : UTF8Encoding
    {
        #region "Replacements for various unprintables"
        // The char to replace bad bytes with
        private const byte Nonprintreplacement = 0x00;
        #endregion

        // A cache of the instance to avoid the GC work
        private static SafeEncoding _utf8;
        /// <summary>
        /// Static instance of this class.
        /// </summary>
        public static new SafeEncoding UTF8
        {
            get
            {
                // Created on first use and kept; new hides the inherited UTF8, so only this name
                // returns a SafeEncoding.
                return _utf8 ?? (_utf8 = new SafeEncoding());
            }
        }

        /// <summary>
        /// Converts from bytes to a readable string.
        /// 
        /// This will remove the nasty unprintable signal characters 
        /// that can get us into trouble when serializing to XML, vb strings, etc.
        /// </summary>
        /// <param name="bytes">bytes to convert to a printable string</param>
        /// <returns>Printable string, or null if the bytes cannot be decoded</returns>
        public override char[] GetChars(byte[] bytes)
        {
            bytes = (byte[])bytes.Clone();    // the caller's bytes stay as they are
            // Every byte above 0x7F becomes 0, so no multi-byte sequence remains and each byte
            // decodes to one char.
            for (int i = 0; i < bytes.Length; i++)
                if (bytes[i] > 0x7F)
                    bytes[i] = Nonprintreplacement;

            try
            {
                // On a decode failure the caller gets null, not an exception, and must check for
                // it.
                return base.GetChars(bytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts from bytes at the specified index and count to a readable string.
        /// 
        /// This will remove the nasty unprintable signal characters 
        /// that can get us into trouble when serializing to XML, vb strings, etc.
        /// </summary>
        /// <param name="bytes">bytes to convert to a printable string</param>
        /// <param name="byteIndex">Starting index in bytes to convert</param>
        /// <param name="byteCount">Count of bytes of bytes to convert</param>
        /// <returns>Printable string, or null if the bytes cannot be decoded</returns>
        public override char[] GetChars(byte[] bytes, int byteIndex, int byteCount)
        {
            bytes = (byte[])bytes.Clone();    // the caller's bytes stay as they are
            // Only the given range is rewritten; this loop is outside the try, so a range past the
            // array throws.
            for (int i = byteIndex; i < byteIndex + byteCount; i++)
                if (bytes[i] > 0x7F)
                    bytes[i] = Nonprintreplacement;

            try
            {
                return base.GetChars(bytes, byteIndex, byteCount);
            }
            catch
            {
                return null;
            }
        }
    }
}
