/*
 * Holds a byte array together with a suggested wire format. Dispose only drops the reference, so
 * Size and Data then throw ObjectDisposedException, while SuggestedFormat stays readable and
 * writable.
 */
using System;

namespace Quaretix.CMS.Common
{
    public class BinaryData: IDisposable
    {
        private byte[]  m_Data;
        private BinaryDataFormat    m_SuggestedFormat;
				
		public BinaryData(byte[] data)
		{
		    if(data == null) {
		        throw new ArgumentNullException("data");
		    }
		    m_Data = data;
		}


        /// <summary>
        /// Only clears the reference, and calling it again has no further effect.
        /// </summary>
        public void Dispose()
        {
            m_Data = null;
        }


        public long Size
        {
            get {
                if(m_Data == null) {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return m_Data.LongLength;
            }
        }

        /// <summary>
        /// Returns the held array itself, so changes made through it show in this object.
        /// </summary>
        public byte[] Data
        {
            get {
                if(m_Data == null) {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return m_Data;
            }
        }
        
        public BinaryDataFormat SuggestedFormat
        {
            get {
                return m_SuggestedFormat;
            }
            set {
                m_SuggestedFormat = value;
            }
        }
    }

}
