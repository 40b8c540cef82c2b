using System;

namespace QUAVIVEL.Client
{
    /// <summary>
    /// Field ranges follow their types: KeyTag 0 to 65535, Alg and DigestType 0 to 255.
    /// </summary>
    public struct DSType
    {
        public UInt16 KeyTag; //!<(0..65535) key tag of DNSKEY RR
        public byte Alg; //!<(0..255) algorithm of DNSKEY RR
        public byte DigestType; //!<(0..255) digest type of the DS RR
        public string Digest; //!<(0..255) digest - string in hex format (0x32 doesn't have to be specified)
        /// <summary>
        /// A value of -1 means the zone parameter value applies.
        /// </summary>
        public int MaxSigLife; //!<(-1,NULL,0..429496729) AXFR zone copy is correctly signed for this period. -1 signifies to use the value from zone parameters.
    }

    public struct KeySetType
    {
        public string Id; //!< identifikátor obslužné množiny klíčů
        public string[] Tech; //!<identifikátor technického kontaktu
        public string[] TechRem; //!< identifikátor technického kontaktu pro odebrání z množiny klíčů
        public DSType[] DS; //!< struktura pro záznam do DS RR
        /// <summary>
        /// Entries are matched for removal against the existing DS records.
        /// </summary>
        public DSType[] DSRem; //!< struktura pro odebrání z množiny klíčů
        public string AuthInfo; //!<bezpečnostní heslo jmenné služby
    }

    public struct KeySetWhoisType
    {
        public string Id; //!< identifikátor obslužné množiny klíčů
        public string[] Tech; //!<identifikátor technického kontaktu
        public DSType[] DS; //!< struktura DS RR
        public string ClId;
        public string CrDate;
        public string CrId;
        public string UpId;
        public string UpDate;
        public string TrDate;
    }
}
