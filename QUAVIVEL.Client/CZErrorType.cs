namespace QUAVIVEL.Client
{
    /// <summary>
    /// enumerace chyb komunikační knihovny
    /// </summary>
    public enum CZErrorType
    {
        /// <summary>
        /// Only NoError and AccessDenied describe the caller; the rest describe where the server or
        /// library failed.
        /// </summary>
        NoError,
        SyntaxError, //chyba syntaxe zprávy
        SqlError, //chyba v db
        CzNicError, //chyba v logice serveru
        CzNicException, //nezachycená výjimka
        RuntimeError, //chyba za běhu
        UnknownError,
        AccessDenied //neuspěšná autentikce
    }
}
