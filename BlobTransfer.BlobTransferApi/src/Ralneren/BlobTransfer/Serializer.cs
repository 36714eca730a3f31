/*
 * Writes values into a message, adding overloads for string pairs, string-keyed dictionaries,
 * string sets, two interface structs and the report status enum. Collections are written as an int
 * count followed by their entries, with -1 standing for null; structs write their own fields into
 * the same state; the enum is written as an int. Each overload is the mirror of one in
 * DeSerializer and must stay in step with it.
 */
using System;
using System.Numerics;
using System.Collections.Generic;
using Garrato.CsUtils.Drapi;




namespace Ralneren.BlobTransfer
{    
    public class Serializer : BaseSerializer
    {
        public Serializer(Byte protocolVersion) : base(protocolVersion) { }
        public Serializer() : base() { }
        public Serializer(SerializerState state) : base(state) { }

        /// <summary>
        /// Key then value with no count, so a pair can never be null and reads back as key first.
        /// </summary>
        public void Serialize(KeyValuePair<string,bool > csInput) {
            Serialize(csInput.Key);
            Serialize(csInput.Value);
        }

        public void Serialize(Dictionary<string,byte[]> csInput) {
            // Writing -1 lets the reader tell a null dictionary from an empty one, which writes a
            // count of 0 and nothing else.
            if (csInput == null) {
                Serialize(-1);
                return;
            }
            Serialize(csInput.Count);
            // Entries go out in the dictionary's enumeration order, so that order is not fixed;
            // the reader rebuilds by key and does not depend on it.
            foreach (var kvp in csInput) {
                Serialize(kvp.Key);
                Serialize(kvp.Value);
            }
        }

        public void Serialize(Dictionary<string,bool> csInput) {
            if (csInput == null) {
                Serialize(-1);
                return;
            }
            Serialize(csInput.Count);
            foreach (var kvp in csInput) {
                Serialize(kvp.Key);
                Serialize(kvp.Value);
            }
        }

        public void Serialize(HashSet<string> csInput) {
            if (csInput == null) {
                Serialize(-1);
                return;
            }
            Serialize(csInput.Count);
            foreach (var item in csInput) {
                Serialize(item);
            }
        }

        public void Serialize(Dictionary<string,string> csInput) {
            if (csInput == null) {
                Serialize(-1);
                return;
            }
            Serialize(csInput.Count);
            foreach (var kvp in csInput) {
                Serialize(kvp.Key);
                Serialize(kvp.Value);
            }
        }

        public void Serialize(Remote_V0.NextBatch csInput) {
            // A null struct is replaced by a new default instance, so the reader never receives
            // null but a struct with default field values.
            if (csInput == null) csInput = new Remote_V0.NextBatch();
            csInput.Serialize(GetState());
        }

        public void Serialize(Sync_V0.SyncReport csInput) {
            // A null report therefore arrives as a report holding its default field values.
            if (csInput == null) csInput = new Sync_V0.SyncReport();
            csInput.Serialize(GetState());
        }

        public void Serialize(Sync_V0.SyncReport.Status csInput) {
            // Written as the underlying int, so the alias names and their base names produce
            // identical bytes.
            Serialize((int)csInput);
        }
    }
}
