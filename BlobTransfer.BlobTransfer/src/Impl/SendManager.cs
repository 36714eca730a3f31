using BlobTransfer.DeDupStoreApi;
using BlobTransfer.Impl;


using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Common;


namespace BlobTransfer.Impl;

// SendManager receives Service-l objects and sends them out through its
// Senders, which are CommunicationWorkers.
// While it is possible to assign Send tasks and Receive tasks tob the same Communicationworker,
// they are kept apart in this version, for clarity. They could be merged.
// Both ReceiveManagere SendManager can be bypassed in the process of receiving a head for sending.
// This is possible because all tasks passing are in the form of Service-l objects -- in
// a file store connected to the phy-interface. I.e. receive(head) and send(head) can be performed
// with the same communicationworker and connection etc as eacg head is just a form of blob that
// is moved between sites.
internal class SendManager : CommunicationManagerBase
{
    /// <summary>
    /// Upper limit on the Sender workers this manager runs at once.
    /// </summary>
    static int MaxNoofSenders = 3;
    public SendManager() : base(MaxNoofSenders, true)
    {
        // Mutable config not needed for this:
        transmitterFactory_ = async (config, tNo, addr) =>
        {
            return await Sender.Create(config, tNo, addr);
        };
    }

}
