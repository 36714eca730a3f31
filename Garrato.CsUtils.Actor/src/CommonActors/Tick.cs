/*
 * A message carrying the time of a pulse and the Pulse that produced it.
 */
using System;

namespace Garrato.CsUtils.Actor.CommonActors
{
    public class Tick : Message
    {
        public DateTime         pulseTime;
        public Pulse            source;
    }
}
