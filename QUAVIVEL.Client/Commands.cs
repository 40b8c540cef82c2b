namespace QUAVIVEL.Client
{
    /// <summary>
    /// Request codes of the registration calls, as MessageDescriptor values (contacts are 8:0:0:N).
    /// </summary>
    public static class Commands
    {
        public static class ContactCheck { public const ulong Code = 2251799813685249; }
        public static class ContactWhois { public const ulong Code = 2251799813685250; }
        public static class ContactQuery { public const ulong Code = 2251799813685262; }
        public static class ContactQueryByPassword { public const ulong Code = 2251799813685263; }
    }
}
