using System;

namespace QUAVIVEL.Client
{
    /// <summary>
    /// A struct: copies are independent, but the array fields still share their arrays with the
    /// original.
    /// </summary>
    public struct DomainType
    {
        public string DomainName; //!< jméno domény ASCII formatu
        /// <summary>
        /// Converted to a decimal string when sent.
        /// </summary>
        public int Period; //!< perioda registrace/prodloužení domény v měsících
        public string NsSet; //!< identifikátor obslužné množiny jmenné služby - maximální platnost 30 znaků
        public string KeySet; //!< identifikátor obslužné množiny klíču
        public string Registrant; //!< identifikátor tvůrce domény - maximální platnost 30 znaků
        public string[] Admin; //!< pole kontaktů, kterými se doména spravuje - maximální platnost 30 znaků
        public string[] AdminAdd; //!< kontakty na přidání
        public string[] AdminRem; //!< kontakty na zrušení
        public string[] TempContactRem; //!< kontakty pro odebrání z dočasné databáze
        public string AuthInfo; //!< autorizační heslo domény
    }

    /// <summary>
    /// Dates are kept as the server's strings, not parsed.
    /// </summary>
    public struct DomainWhoisType
    {
        public string DomainName;
        public string CrDate;
        public string ClId;
        public string CrId;
        public string UpId;
        public string UpDate;
        public string TrDate;
        public string Registrant;
        public string[] Admin;
        public string[] TempContact;
        public string NsSet;
        public string KeySet;
        public string ExDate;
    }

    /// <summary>
    /// DeletedDate is DateTime.MinValue when the server's date could not be parsed.
    /// </summary>
    public struct DomainSpecRegType
    {
        public string DomainName;
        public DateTime DeletedDate;
    }

}
