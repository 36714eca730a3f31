/*
 * Notices posted to an actor's reportDeadTo address when its run ends, for task-based and
 * thread-based actors.
 */
namespace Garrato.CsUtils.Actor
{
    public class ActorDeadMessage : Message
    {
        public ActorBase? deadActor;
        public Address? addressToDeadActor;

        public ActorDeadMessage() { }
    }
    public class TrActorDeadMessage : Message
    {
        public XTrActorBase? deadActor;
        public Address? addressToDeadActor;

        public TrActorDeadMessage() { }
    }
}
