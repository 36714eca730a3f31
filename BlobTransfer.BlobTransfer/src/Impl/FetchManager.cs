/*
 * Builds a CommunicationManagerBase given a fetcher count of 3 and false, and installs the factory
 * it uses to create fetchers.
 */
using System;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Logging;

namespace BlobTransfer.Impl
{
    internal class FetchManager : CommunicationManagerBase
    {
        static int MaxNoofFetchers = 3;

        public FetchManager()
            : base(MaxNoofFetchers, false)
        {
                
            // Fetcher.Create returns null when the new fetcher's StartAsync fails, so this factory
            // can yield null.
            transmitterFactory_ = async delegate (SyncServerConfig config, int tNo, Address addr)
            {
                return await Fetcher.Create(config, tNo, addr);
            };
        }
        
    }

}
