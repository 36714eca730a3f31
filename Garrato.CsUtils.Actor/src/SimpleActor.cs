namespace Garrato.CsUtils.Actor
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Plain actor whose run only waits for its stop; a null address gets a mailbox at start.
    /// </summary>
    public class SimpleActor : ActorBase
    {
        public SimpleActor(Address? address, CancellationToken cancellationToken = default)
        : base(address!, cancellationToken)
        {
        }

        protected override async Task Run()
        {
            while (KeepOn())
            {
                var msg = await WaitAsync();
                if (msg.IsStop())
                    break;
            }
        }
    }
}
