namespace QUAVIVEL.Client
{
    /// <summary>
    /// Up to ten name servers in fixed fields; glue addresses in NsAddrN belong to NsNameN of the
    /// same number.
    /// </summary>
    public struct NsSetType
    {
        public string Id;
        public string NsName1; //!<doménové jméno 1. jmenného serveru z obslužné množiny jmenné služby
        public string NsName2; //!< doménové jméno 2. jmenného serveru z obslužné množiny jmenné služby
        public string NsName3; //!< doménové jméno 3. jmenného serveru z obslužné množiny jmenné služby
        public string NsName4; //!< doménové jméno 4. jmenného serveru z obslužné množiny jmenné služby
        public string NsName5; //!< doménové jméno 5. jmenného serveru z obslužné množiny jmenné služby
        public string NsName6; //!< doménové jméno 6. jmenného serveru z obslužné množiny jmenné služby
        public string NsName7; //!< doménové jméno 7. jmenného serveru z obslužné množiny jmenné služby
        public string NsName8; //!< doménové jméno 8. jmenného serveru z obslužné množiny jmenné služby
        public string NsName9; //!< doménové jméno 9. jmenného serveru z obslužné množiny jmenné služby
        public string NsName10; //!< doménové jméno 10. jmenného serveru z obslužné množiny jmenné služby
        public string[] NsAddr1; //!< glue adresa pro jmenný server NsName1
        public string[] NsAddr2; //!< glue adresa pro jmenný server NsName2
        public string[] NsAddr3; //!< glue adresa pro jmenný server NsName3
        public string[] NsAddr4; //!< glue adresa pro jmenný server NsName4
        public string[] NsAddr5; //!< glue adresa pro jmenný server NsName5
        public string[] NsAddr6; //!< glue adresa pro jmenný server NsName6
        public string[] NsAddr7; //!< glue adresa pro jmenný server NsName7
        public string[] NsAddr8; //!< glue adresa pro jmenný server NsName8
        public string[] NsAddr9; //!< glue adresa pro jmenný server NsName9
        public string[] NsAddr10; //!< glue adresa pro jmenný server NsName10
        /// <summary>
        /// Names here are removed, while the NsName fields add or set servers.
        /// </summary>
        public string[] NsNameRem; //!< doménová jména jmenných serverů, které mají být smazat
        public string[] Tech; //!< identifikátor technického kontaktu, které mají být do obslužné množiny jmenné služby přidány
        public string[] TechRem; //!< identifikátor technického kontaktu, které mají být z obslužné množiny jmenné služby smazány
        public string AuthInfo; //!< identifikátor bezpečnostního hesla jmenné služby
        /// <summary>
        /// A plain int, so it is zero unless set.
        /// </summary>
        public int ReportLevel; //!< nastavení atributu, nastavuje úroveň reportování chyb jmenného serveru
    }

    /// <summary>
    /// Addresses line up by position with NsName: NsAddr1 belongs to NsName[0].
    /// </summary>
    public struct NsSetWhoisType
    {
        public string Id;
        public string[] NsName;
        public string[] NsAddr1;
        public string[] NsAddr2;
        public string[] NsAddr3;
        public string[] NsAddr4;
        public string[] NsAddr5;
        public string[] NsAddr6;
        public string[] NsAddr7;
        public string[] NsAddr8;
        public string[] NsAddr9;
        public string[] NsAddr10;
        public string[] Tech;
        public string ClId;
        public string CrDate;
        public string CrId;
        public string UpId;
        public string UpDate;
        public string TrDate;
    }
}
