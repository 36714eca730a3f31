/*
 * Defines version 0 of the Sync interface: an abstract base that the server implements and that
 * proxies are created from, plus the SyncReport struct and the numeric method ids. A client-side
 * instance is built with an interface instance number and optional constructor parameters for the
 * remote server, while the server-side instance builds a callback object so that implementations
 * can push SyncReport updates to the client. Both sides store the same interface hash, which
 * _Verify compares with the hash returned by _GetHash. SyncReport writes and reads its ten fields
 * in one fixed order that both ends must share.
 */
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Drapi;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ralneren.BlobTransfer {
    public abstract class Sync_V0 : Sync {
        /// <summary>
        /// Passes version 0 to the base constructor, so this class always speaks version 0 of the
        /// interface.
        /// </summary>
        public Sync_V0(long interfaceInstance, CancellationToken ct = default, byte[] constructorParams = null) : base(interfaceInstance, 0, ct) {

            // Kept as given and may be null; it is not copied here.
            constructorParameters_ = constructorParams;
            // Set in both constructors so _Verify compares against the same value whichever side
            // created the object.
            interfaceHash_ = "caa3801e178ffa0363829ebf5aa58d943cdb8095";
        }

        // Server loop
        public Sync_V0(ServerImplContext serverImplContext) : base(0, serverImplContext) {
            interfaceHash_ = "caa3801e178ffa0363829ebf5aa58d943cdb8095";
            // The callback is built from the interface number and version held by the base, so its
            // messages are tagged for this interface and version; only the server constructor sets
            // it, and on client instances it stays null.
            Callback = new _Callback(interfaceNo_, version_, serverImplContext);
        }

        /// <summary>
        /// Access an interface.
        /// </summary>
        /// <param name="connection">An opened connection.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <param name="constructorParams">Passed to the constructor of the server instance in the called service app.</param>
        public static async Task<SyncProxy_V0> Proxy(Connection connection, CancellationToken ct = default, byte[] constructorParams = null) {
            return await SyncProxy_V0.CreateAsync(connection, ct, constructorParams);
        }

        /// <summary>
        /// Access an interface and also give the NetClient type which will carry the negotiation.
        /// </summary>
        /// <param name="netAddr">Address and port to the server instance in the format adress:port, i.e 127.0.0.1:1034</param>
        /// <param name="ct">A cancellation token.</param>
        /// <param name="constructorParams">Passed to the constructor of the server instance in the called service app.</param>
        public static async Task<SyncProxy_V0> Proxy<T>(string netAddr, CancellationToken ct = default, byte[] constructorParams = null) where T : NetClient, new() {
            // A new T is created on every call, so each proxy gets its own NetClient instead of
            // sharing one.
            return await SyncProxy_V0.CreateAsync(new T(), netAddr, ct, constructorParams);
        }

        public class SyncReport : RalnerenBaseStruct {
            /// <summary>
            /// Negative values mean failure, zero and above mean the sync is running or has
            /// finished. Members that alias another share its number, so ToString on such a value
            /// may return either name.
            /// </summary>
            public enum Status
            {
	            UnknownError = -10,
	            ConnectionError = -9,
	            InProgress = 0,
	            InVerification = 1,
	            Completed = 2,
	            // The names the sync code uses for the values above.
	            EReportAddContinue = InProgress,
	            EReportVerifying = InVerification,
	            EReportAddCompleted = Completed,
	            // Further failures that the sync code reports.
	            EReportStopped = -1,
	            EReportAddError = -2,
	            TimedOut = -3,
	            InternalError = -4
            }
            /// <summary>
            /// Serialized as an int through the Status overloads of Serializer and DeSerializer.
            /// </summary>
            public Status status;
            public Guid externalKey;
            public long blobSize;
            public long bytesMadeGood;
            public long bytesTransmittedIn;
            public long bytesTransmittedOut;
            public bool inbound;
            public string asyncContext = "";
            public string userProperty = "";
            public string errorMsg = "";
            /// <summary>
            /// The write order here is the wire layout; DoDeSerialize must read the same fields in
            /// the same order, so a new field has to be added to both at the same position.
            /// </summary>
            public void Serialize(SerializerState state) {
                Serializer serializer = new Serializer(state);
                serializer.Serialize(status);
                serializer.Serialize(externalKey);
                serializer.Serialize(blobSize);
                serializer.Serialize(bytesMadeGood);
                serializer.Serialize(bytesTransmittedIn);
                serializer.Serialize(bytesTransmittedOut);
                serializer.Serialize(inbound);
                serializer.Serialize(asyncContext);
                serializer.Serialize(userProperty);
                serializer.Serialize(errorMsg);
            }
            public override void DoDeSerialize(DeSerializerState state) {
                // Set on the shared state before any field is read, so every read below sees it.
                state.readDefaultValuesIfNotAvailable = true;
                DeSerializer deSerializer = new DeSerializer(state);
                deSerializer.DeSerialize(out status);
                deSerializer.DeSerialize(out externalKey);
                deSerializer.DeSerialize(out blobSize);
                deSerializer.DeSerialize(out bytesMadeGood);
                deSerializer.DeSerialize(out bytesTransmittedIn);
                deSerializer.DeSerialize(out bytesTransmittedOut);
                deSerializer.DeSerialize(out inbound);
                deSerializer.DeSerialize(out asyncContext);
                deSerializer.DeSerialize(out userProperty);
                deSerializer.DeSerialize(out errorMsg);
            }
            /// <summary>
            /// Builds a default report and fills it in place, so any field the read does not reach
            /// keeps its initial value.
            /// </summary>
            public static SyncReport DeSerialize(DeSerializerState state) {
                SyncReport syncReport = new SyncReport();
                syncReport.DoDeSerialize(state);
                return syncReport;
            }
        }

        protected enum CallbackMethods
        {
            /// <summary>
            /// Cast to short and sent with each AsyncReport, so the client uses it to pick the
            /// handler.
            /// </summary>
            AsyncReport_S0 = 100
        }

        /// <summary>
        /// One id per remote operation, the two Sync overloads each having their own entry; the
        /// values are fixed numbers, so renumbering one changes which call a message selects.
        /// </summary>
        public enum Methods
        {
            _GetHash = 99,
            GetDeDupStore = 100,
            SyncAsync_Bgu = 101,
            CancelSync_Bst = 102,
            Sync_Bgu = 103,
            Sync_Bgu_Bin = 104,
            DeleteLocalBlob_Bgu_Bdo = 105,
            DeleteRemoteBlob_Bgu_Bdo = 106,
            CheckDeDupConnection = 107,
            CheckRemoteConnection = 108,
            SetCorrelationId_Bgu = 109
        }

        public class _Callback : CallbackBase {
            public _Callback(short service, short version, ServerImplContext serverImplContext) : base(service, version, serverImplContext) { }

            public void AsyncReport(SyncReport sr) {
                // Uses the protocol version of the connected client, not a fixed one, so the
                // report is encoded in a form that client can read.
                Serializer serializer = new Serializer(GetClientsProtocolVersion());
                serializer.Serialize(sr);
                // The serializer gives up its state to PackAndSend, so it is not reused after this
                // line.
                PackAndSend((short)CallbackMethods.AsyncReport_S0, serializer.TakeStateOwnership());
            }
        }

        public async Task<bool> _Verify() {
            // Returns true only when the remote hash equals the hash stored by the constructor.
            return interfaceHash_ == await _GetHash();
        }
        public _Callback Callback { get; protected set; }

        public abstract Task<string> GetDeDupStore();
        public abstract Task<string> SyncAsync(Guid externalKey);
        public abstract Task CancelSync(string asyncContext);
        public abstract Task<SyncReport> Sync(Guid externalKey);
        public abstract Task<SyncReport> Sync(Guid externalKey, int timeBeforeGiveUp);
        public abstract Task<bool> DeleteLocalBlob(Guid externalKey, double delayDeleteInDays);
        public abstract Task<bool> DeleteRemoteBlob(Guid externalKey, double delayDeleteInDays);
        public abstract Task<bool> CheckDeDupConnection();
        public abstract Task<bool> CheckRemoteConnection();
        public abstract Task SetCorrelationId(Guid correlationId);
    }

}
