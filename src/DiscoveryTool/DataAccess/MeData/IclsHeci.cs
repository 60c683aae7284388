using System;

namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// The ICLS client's query, on the connection of the HeciWrapper that holds it.
    /// </summary>
    public class IclsHeci
    {
        private readonly HeciWrapper heci;

        internal IclsHeci(HeciWrapper heci)
        {
            this.heci = heci;
        }

        /// <summary>
        /// Throws when the query fails, so that the caller reports an error rather than a result.
        /// </summary>
        public bool ICLS_IsReKeySuccessful()
        {
            int successful;
            if (HECI.IsReKeySuccessful(heci.handle, out successful) == false)
            {
                throw new InvalidOperationException("The ICLS client did not answer the re-key query.");
            }
            return successful != 0;
        }
    }
}
