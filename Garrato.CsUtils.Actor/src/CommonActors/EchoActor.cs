using System;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;

namespace Garrato.CsUtils.Actor.CommonActors
{
    // an example Actor use. 
    // server for an echo command. 
    // posts back the data it receives from a sender.
    public class EchoActor : ActorBase
    {
        // Factory Method.
        public static
            async Task<EchoActor>
            Create()
        {
            var echo = new EchoActor();
            var rc = await echo.StartAsync();
            if (!rc) return null;

            return echo;
        }

        // Constructor
        private
            EchoActor() : base(20)
        {
        }

        protected override 
        async Task Run()
        {
            while (true)
            {
                // The wait times out after 10000 ms, so an idle actor logs a line about every ten
                // seconds.
                var msg = await WaitAsync(10000);
                if (msg.IsStop())
                    break;
                if (msg.Operation == Message.MessageOperation.Timeout)
                {
                    // Idle...
                    // We could do something useful here. 
                    Console.WriteLine("EchoActor is idle...");
                }
                if (msg is EchoBaseMessage bm)
                {
                    // The message is sent back as the same object; a null sender would throw and
                    // end the run.
                    bm.sender.Send(bm);
                    continue;
                }
            }
        }

        public class EchoBaseMessage : Message
        {
            public Address sender;
        }
    }
}
