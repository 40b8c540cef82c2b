namespace QUAVIVEL.Client
{
    /// <summary>
    /// A class, unlike the other record types, so its constructor can set visibility defaults.
    /// </summary>
    public class ContactType
    {
        public string Id;
        public string Name; //!< jméno nového kontaktu
        public string Org; //!< organizace kontaktu
        public string Street1; //!< adresový údaj
        public string Street2; //!< adresový údaj
        public string Street3; //!< adresový údaj
        public string City; //!< adresový údaj
        public string Sp; //!< adresový údaj
        public string Pc; //!< adresový údaj
        public string Cc; //!< adresový údaj
        public string Voice; //!< telefonní číslo kontaktu
        public string Fax; //!< fax kontaktu
        public string Email; //!< email adresa kontaktu
        public string Vat; //!< DIČ kontaktu
        public string IdentValue; //!< identifikační hodnota kontaktu - např. číslo OP
        public IdentType IdentType; //!< typ identifikátoru - např. č-0, 1-OP, 2-pas, ...
        public string NotifyEmail; //!< e-mailová adresa kontaktu, na kterou jsou
        //!< zasílány informační a registrační zprávy
        public string AuthInfo; //!< autorizační heslo kontaktu, pokud není zadáno, bere se z BRy
        public Disclose Disclose; //!< nastaveni viditelnosti kontaktu

        /// <summary>
        /// DiscloseReset is left false, so a new contact sends explicit visibility instead of
        /// asking for the registry defaults.
        /// </summary>
        public ContactType()
        {
            // Pro "default" nastaveni je potreba nastavit vsechny na true.

            Disclose.DiscloseEmail = true;
            Disclose.DiscloseFax = true;
            Disclose.DiscloseVoice = true;
            Disclose.DiscloseVat = true;
            Disclose.DiscloseIdent = true;
            Disclose.DiscloseNotifyEmail = true;
        }
    }
}
