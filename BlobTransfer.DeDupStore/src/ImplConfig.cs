using BlobTransfer.DeDupStoreApi;
using Garrato.CsUtils.Drapi;

namespace BlobTransfer.DeDupStore {
	public class ImplConfig : ImplConfigBase {
		public Config ddConfig = null!;
		public int tcpPort = -1;
		public string tcpAddress = "";
		
		public ImplConfig()
		{
		}
		
		/// <summary>
		/// Copy constructor; ddConfig is cloned, so a copy never shares its Config object with the
		/// source. A null ddConfig stays null.
		/// </summary>
		public ImplConfig(ImplConfig rhs) : base(rhs)
		{
			ddConfig = rhs.ddConfig?.Clone()!;
			tcpPort = rhs.tcpPort;
			tcpAddress = rhs.tcpAddress;
		}

		public override ImplConfigBase Clone() {
			return new ImplConfig(this);
		}
	}
}
