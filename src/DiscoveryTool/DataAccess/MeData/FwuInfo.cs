namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// The FWU client's query, on the connection of the HeciWrapper that holds it.
    /// </summary>
    public class FwuInfo
    {
        public enum PlatformType
        {
            Unknown,
            Consumer,
            Full
        };

        private readonly HeciWrapper heci;

        internal FwuInfo(HeciWrapper heci)
        {
            this.heci = heci;
        }

        /// <summary>
        /// Unknown when the query fails.
        /// </summary>
        public PlatformType FWU_GetPlatformType()
        {
            int platformType;
            if (HECI.GetPlatformType(heci.handle, out platformType) == false)
            {
                return PlatformType.Unknown;
            }
            return (PlatformType)platformType;
        }
    }
}
