/*
 * Holds the settings for the remote blob service: a DD connection string and an optional bearer
 * token delegate, which the copy constructor and Clone carry into a new instance.
 */
using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Drapi;

namespace BlobTransfer
{
    public class RemoteConfig : ImplConfigBase 
    {
        // DD connection string
        public string ddConnection = "";

        // Optional token func
        public BearerTokenDelegate? ddTokenFunc;

        //
        public RemoteConfig(RemoteConfig rhs) 
        {
            ddConnection = rhs.ddConnection;
            ddTokenFunc = rhs.ddTokenFunc;
        }

        //
        public RemoteConfig() { }

        //
        public override ImplConfigBase Clone() 
        {
            // The copy holds the same delegate reference, so the clone and the original call the
            // same token function.
            return new RemoteConfig(this);
        }
    }
}
