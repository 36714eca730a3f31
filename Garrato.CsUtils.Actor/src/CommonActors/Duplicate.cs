/*
 * Fan-out actor. Every message it receives, apart from stop and its own add/remove requests, is
 * forwarded as the same object to each address in its target set. Targets are given at creation or
 * changed later through AddAddress and RemoveAddress. Those methods post private messages, so only
 * the Run loop modifies the set. Both factories return null if the actor fails to start.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Actor.CommonActors
{
    public class Duplicate : ActorBase
    {
        public static
            async Task<Duplicate>
            Create()
        {
            var res = new Duplicate();
            var rc = await res.StartAsync();
            if (!rc) return null;

            return res;
        }

        public static
            async Task<Duplicate>
            Create(
            params Address[]    duplicateTo
        )
        {
            var res = new Duplicate(duplicateTo);
            var rc = await res.StartAsync();
            if (!rc) return null;

            return res;
        }

        Duplicate(
            params Address[]    duplicateTo
        ) : base(20)
        {
            // The target set is a HashSet, so a repeated address is stored once. A null entry can
            // be stored but is skipped when forwarding.
            foreach(var d in duplicateTo)
            {
                duplicateTo_.Add(d);
            }
        }

        Duplicate() : base(20)
        {
        }

        public 
        void 
        AddAddress(
            Address             addressToAdd
        )
        {
            // A null address is dropped here, so no request reaches the loop.
            if (addressToAdd == null) return;

            GetAddress().Send(new AddMessage() { addressToAdd = addressToAdd });
        }
        public 
        void RemoveAddress(
            Address             addressToRemove
        )
        {
            if (addressToRemove == null)
                return;

            GetAddress().Send(new RemoveMessage() { addressToRemove = addressToRemove });
        }

        private class AddMessage : Message
        {
            public Address addressToAdd;
        }
        private class RemoveMessage : Message
        {
            public Address addressToRemove;
        }

        protected override 
        async Task Run()
        {
            while (true)
            {
                var msg = await WaitAsync();
                if (msg.IsStop())
                    break;

                if (msg is AddMessage am)
                {
                    duplicateTo_.Add(am.addressToAdd);
                    continue;
                }
                else if (msg is RemoveMessage rm)
                {
                    duplicateTo_.Remove(rm.addressToRemove);
                    continue;
                }

                if (duplicateTo_ == null)
                    continue;
                if (duplicateTo_.Count == 0)
                    continue;
                // The result of Send is ignored, so a target that does not take the message simply
                // misses it while the others still receive it.
                foreach(var addr in duplicateTo_)
                {
                    if (addr == null) continue;
                    addr.Send(msg);
                }
            }
        }

        HashSet<Address> duplicateTo_ = new HashSet<Address>();
    }
}
