/*
 * Holds four 16-bit fields packed into one 64-bit value, with the first field in the top 16 bits,
 * and converts it to and from the colon-separated text a:b:c:d. Equality, hashing and ordering all
 * use the packed value, so sorting compares the first field, then the second, and so on.
 */
using System;

namespace Quaretix.CMS.Common {
    /// <summary>
    /// pripomina CMSP MessageDescriptor hodnotu x x x x
    /// </summary>
    public struct MessageDescriptor : IEquatable<MessageDescriptor> , IComparable<MessageDescriptor>
    {
        readonly UInt64 m_mdesc;

        public MessageDescriptor(ushort module, ushort sub1, ushort sub2, ushort msgn)
        {
            m_mdesc = MessageDescriptor.AsValue(module,sub1,sub2,msgn);
        }

        public MessageDescriptor(UInt64 val)
        {
            m_mdesc=val;
        }

        /// <summary>
        /// Example: (1, 2, 3, 4) packs to 0x0001000200030004, and W3 through W0 read the same four
        /// fields back.
        /// </summary>
        public static ulong AsValue(ushort module, ushort sub1, ushort sub2, ushort msgn)
        {
            return (((UInt64)(uint)((module << 16) + sub1))<<32) + (uint)((sub2 << 16) + msgn);
        }

        /// <summary>
        /// A string that does not parse leaves the value at zero; no exception is raised for bad
        /// text.
        /// </summary>
        public MessageDescriptor(string mdesc)
        {
            MessageDescriptor.TryParse(mdesc, out this);
        }

        public UInt64 Value
        {
            get { return m_mdesc; }
        }

        /// <summary>
        /// Accepts exactly four decimal fields separated by three colons, each at most 65535, with
        /// empty fields counting as 0. For "1:2:3:4", 1, 2 and 3 are shifted in at the colons and
        /// the 4 after the loop. Any other character, a fifth field, too few fields or a value over
        /// 65535 fails with a zero result, and a null string throws.
        /// </summary>
        public static bool TryParse(string mdesc, out MessageDescriptor mresult)
        {
            UInt64 ret=0;
            uint work=0;
            int zone=3;
            int ml=mdesc.Length;
            for (int f=0;f<ml;f++)
            {
                char c=mdesc[f];
                if (c>='0' && c<='9')
                {
                    work=unchecked(work*10u+(c-(uint)'0'));
                    // Checking after each digit stops the running value long before it could wrap.
                    if (work<=0xffff) continue;
                }
                else if (c==':') // separator
                {
                    if (zone-->0) // zone zatim 3 2 1
                    {
                        ret<<=16;
                        ret+=work;
                        work=0;
                        continue;
                    }
                }
                mresult = new MessageDescriptor(0);
                return false;
            }   
            // pri prubehu for ma zone pocet deli o jednicku zminen - pokud je na konci 0...
            if (zone==0) 
            {
                ret <<= 16;
                ret += work;
                mresult=new MessageDescriptor(ret);
                return true;
            }
            mresult = new MessageDescriptor(0);
            return false;
         
        }

        public MessageDescriptor(MessageDescriptor mdesc)
        {
			this.m_mdesc=mdesc.m_mdesc;
        }

        public ushort W3
        {
            get { return unchecked((ushort )(m_mdesc >> 48)); }
        }
        public ushort W2
        {
            get { return unchecked((ushort)((m_mdesc >> 32) & 0xffff)); }
        }
        public ushort W1
        {
            get { return unchecked((ushort)((m_mdesc >> 16) & 0xffff)); }
        }
        public ushort W0
        {
            get { return unchecked((ushort)(m_mdesc & 0xffff)); }
        }
        public ushort Moid { get { return W3; } }

        public static bool operator ==(MessageDescriptor m1, MessageDescriptor m2) { return m1.m_mdesc==m2.m_mdesc;}
        public static bool operator !=(MessageDescriptor m1, MessageDescriptor m2) { return m1.m_mdesc!=m2.m_mdesc;}

        public override bool Equals(object obj)
        {
            return (obj is MessageDescriptor) && (((MessageDescriptor)obj).m_mdesc == m_mdesc);
        }

        public override int GetHashCode()
        {
            // Folds the high and low 32-bit halves together with XOR.
            return (int)(m_mdesc>>32)^(int)(m_mdesc);
        }

        public bool IsZero
        {
            get { return m_mdesc==0; }
        }
        public bool IsSuccess
        {
            // Success means the last field is 50000 or higher, as in 1:2:3:50000.
            get { return (m_mdesc&0xffff)>=50000; }
        }

        public override string ToString()
        {
            // Produces the same text form that TryParse reads, so the two round-trip.
            return W3.ToString("d") + ":" + W2.ToString("d") + ":" + W1.ToString("d") + ":" + W0.ToString("d");
        }

        public uint WLo
        {
            get { return unchecked((uint)(m_mdesc & 0xffffffff)); }
        }

        public uint WHi
        {
            get { return unchecked((uint)(m_mdesc >> 32) & 0xffffffff); }
        }

        #region IEquatable<MessageDescriptor> Members

        public bool Equals(MessageDescriptor other)
        {
            return other.m_mdesc==this.m_mdesc;
        }

        #endregion

        #region IComparable<MessageDescriptor> Members

        public int CompareTo(MessageDescriptor other)
        {
            return this.m_mdesc.CompareTo(other.m_mdesc);
        }

        #endregion

    }
}
