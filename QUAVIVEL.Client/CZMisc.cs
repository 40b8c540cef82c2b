namespace QUAVIVEL.Client
{
    /// <summary>
    /// Avail reports whether the domain is free; Reason holds any explanatory lines the server
    /// returned.
    /// </summary>
    public struct CheckType
    {
        public bool Avail; 
        public string[] Reason;
    }

    /// <summary>
    /// Values are positional from None = 0, so inserting a member shifts every later code sent or
    /// read as a number.
    /// </summary>
    public enum IdentType
    {
        None = 0,
        Op,
        Passport,
        Mpsv,
        Ico,
        Birthday
    }

    /// <summary>
    /// All flags default to false in a bare struct; ContactType sets the visibility ones to true
    /// itself.
    /// </summary>
    public struct Disclose
    {
        public bool DiscloseEmail; //!< true pokud mají být zobrazovány e-mail údaje kontaktu
        public bool DiscloseFax; //!< true pokud mají být zobrazovány fax údaje kontaktu
        public bool DiscloseVoice; //!< true pokud mají být zobrazovány hlasové údaje kontaktu
        public bool DiscloseVat; //!< true pokud má být zobrazováno DIČ kontaktu
        public bool DiscloseIdent; //!< true pokud má být zobrazován identifikátor kontatku
        public bool DiscloseNotifyEmail; //!< true pokud mají být zobrazovány informační emal údaje kontatku
        public bool DiscloseReset; //!< true pokud bude nastavena viditelnost kontatku podle nastavení v registru
    }
    
    /// <summary>
    /// Street holds all address lines as an array, unlike ContactType which has three fixed fields.
    /// </summary>
    public struct ContactWhoisType
    {
        public string Id;
        public string Name;
        public string Org;
        public string[] Street;
        public string City;
        public string Sp;
        public string Pc;
        public string Cc;
        public string Voice;
        public string Fax;
        public string Email;
        public string Vat;
        public string IdentValue;
        public IdentType IdentType;
        public string NotifyEmail;
        public string ClId;
        public string CrDate;
        public string CrId;
        public string UpId;
        public string UpDate;
        public string TrDate;
    }
}
