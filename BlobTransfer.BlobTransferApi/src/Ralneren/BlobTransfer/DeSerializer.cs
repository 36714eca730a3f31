/*
 * Reads values back from a message or from existing deserializer state, adding overloads for
 * string pairs, string-keyed dictionaries, string sets, two interface structs and the report
 * status enum. A collection is read as an int count followed by that many entries, and a negative
 * count yields null. Structs are handed the same state through their own static DeSerialize, and
 * the enum is read as an int and cast. Each overload must mirror the matching Serialize overload
 * in Serializer, in the same order and types, or every later read goes out of step.
 */
using System.Numerics;
using System.Collections.Generic;
using Garrato.CsUtils.Drapi;




namespace Ralneren.BlobTransfer
{
        public class DeSerializer : BaseDeSerializer
        {
            public DeSerializer(Garrato.CsUtils.Drapi.Net.BaseMessage inMessage) : base(inMessage) { }
            public DeSerializer(DeSerializerState state) : base(state) { }

            /// <summary>
            /// A pair has no count or null marker: the key string is read first and the bool
            /// second, matching Serializer.
            /// </summary>
            public void DeSerialize(out KeyValuePair<string,bool > csOutput) {
                DeSerialize(out string key);
                DeSerialize(out bool value);
                csOutput = new KeyValuePair<string,bool >(key, value);
            }

            public void DeSerialize(out Dictionary<string,byte[]> csOutput) {
                // Serializer writes -1 for a null dictionary, so any negative count returns null,
                // while zero returns an empty dictionary. For example, 1, "a", {0x01} reads back
                // as one entry, "a" mapped to that byte array.
                DeSerialize(out int MAX_VEC_LEN);
                if (MAX_VEC_LEN < 0) {
                    csOutput = null;
                    return;
                }
                csOutput = new Dictionary<string,byte[]>();
                for (int i = 0; i < MAX_VEC_LEN; ++i) {
                    DeSerialize(out string key);
                    DeSerialize(out byte[] value);
                    // The indexer assignment means a repeated key does not throw; the last value
                    // read for it wins and the dictionary ends up smaller than the count.
                    csOutput[key] = value;
                }
            }

            public void DeSerialize(out Dictionary<string,bool> csOutput) {
                DeSerialize(out int MAX_VEC_LEN);
                if (MAX_VEC_LEN < 0) {
                    csOutput = null;
                    return;
                }
                csOutput = new Dictionary<string,bool>();
                for (int i = 0; i < MAX_VEC_LEN; ++i) {
                    DeSerialize(out string key);
                    DeSerialize(out bool value);
                    csOutput[key] = value;
                }
            }

            public void DeSerialize(out HashSet<string> csOutput) {
                DeSerialize(out int MAX_VEC_LEN);
                if (MAX_VEC_LEN < 0) {
                    csOutput = null;
                    return;
                }
                csOutput = new HashSet<string>();
                for (int i = 0; i < MAX_VEC_LEN; ++i) {
                    DeSerialize(out string item);
                    // Add ignores a repeated item, so the set can hold fewer items than the count.
                    csOutput.Add(item);
                }
            }

            public void DeSerialize(out Dictionary<string,string> csOutput) {
                DeSerialize(out int MAX_VEC_LEN);
                if (MAX_VEC_LEN < 0) {
                    csOutput = null;
                    return;
                }
                csOutput = new Dictionary<string,string>();
                for (int i = 0; i < MAX_VEC_LEN; ++i) {
                    DeSerialize(out string key);
                    DeSerialize(out string value);
                    csOutput[key] = value;
                }
            }

            public void DeSerialize(out Remote_V0.NextBatch csOutput) {
                // The report reads its own fields from the shared state, in the order its
                // Serialize writes them.
                csOutput = Remote_V0.NextBatch.DeSerialize(GetState());
            }

            public void DeSerialize(out Sync_V0.SyncReport csOutput) {
                csOutput = Sync_V0.SyncReport.DeSerialize(GetState());
            }

            public void DeSerialize(out Sync_V0.SyncReport.Status csOutput) {
                DeSerialize(out int csOutputTmp);
                // The cast does not check the value, so an int with no named member becomes an
                // unnamed Status value; for example -3 reads as TimedOut.
                csOutput = (Sync_V0.SyncReport.Status)csOutputTmp;
            }
        }
}
