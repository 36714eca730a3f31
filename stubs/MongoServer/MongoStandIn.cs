// Stand-in for a MongoDB server: a plain in-memory server on 127.0.0.1 that speaks enough of the
// wire protocol (OP_QUERY hello, OP_MSG) for MongoDB.Driver's handshake and for the commands that
// MongoChunkStore and its ChunkRemover send: find/getMore/killCursors, insert, update ($set, $inc,
// replacement, upsert), delete, ping. Filters: equality, $eq, $ne, $gt, $gte, $lt, $lte, $in,
// $exists, $and, $or.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoServer;

public class MongoStandIn : IAsyncDisposable
{
    const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    const int MaxBatchBytes = 8 * 1024 * 1024;

    readonly TcpListener listener_;
    readonly CancellationTokenSource stop_ = new();
    readonly Dictionary<string, List<BsonDocument>> collections_ = new();
    readonly ConcurrentDictionary<long, (string ns, Queue<BsonDocument> rest)> cursors_ = new();
    long nextCursor_ = 1;
    int nextRequest_ = 1;
    Task? acceptLoop_;

    public int Port => ((IPEndPoint)listener_.LocalEndpoint).Port;

    public MongoStandIn(int port)
    {
        listener_ = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>Listens on 127.0.0.1:port (0 picks a free port).</summary>
    public static MongoStandIn Start(int port = 0)
    {
        var server = new MongoStandIn(port);
        server.listener_.Start();
        server.acceptLoop_ = server.AcceptLoop();
        return server;
    }

    /// <summary>The documents of a collection, for a look from outside.</summary>
    public List<BsonDocument> Documents(string db, string collection)
    {
        lock (collections_)
            return collections_.TryGetValue(db + "." + collection, out var docs) ? docs.Select(d => d.DeepClone().AsBsonDocument).ToList() : new();
    }

    async Task AcceptLoop()
    {
        try
        {
            while (true)
            {
                var client = await listener_.AcceptTcpClientAsync(stop_.Token);
                _ = Serve(client);
            }
        }
        catch (Exception e) when (e is OperationCanceledException || e is SocketException || e is ObjectDisposedException)
        {
        }
    }

    async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header, stop_.Token);
                int length = BitConverter.ToInt32(header, 0), requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body, stop_.Token);
                byte[]? reply = opCode switch
                {
                    OpQuery => ReplyToQuery(body, requestId),
                    OpMsg => ReplyToMsg(body, requestId),
                    _ => null
                };
                if (reply != null)
                    await stream.WriteAsync(reply, stop_.Token);
            }
        }
        catch (Exception e) when (e is EndOfStreamException || e is IOException || e is OperationCanceledException)
        {
        }
    }

    /// <summary>OP_QUERY, which the driver uses for its first hello.</summary>
    byte[] ReplyToQuery(byte[] body, int requestId)
    {
        int pos = 4;
        while (body[pos] != 0) pos++;
        pos += 9;
        var query = ReadDocument(body, ref pos);
        var response = Run(query, new Dictionary<string, List<BsonDocument>>());
        var doc = response.ToBson();
        using var reply = new MemoryStream();
        var w = new BinaryWriter(reply);
        w.Write(0); w.Write(nextRequest_++); w.Write(requestId); w.Write(OpReply);
        w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(doc);
        return Finish(reply);
    }

    /// <summary>OP_MSG: a command document and its document sequences.</summary>
    byte[]? ReplyToMsg(byte[] body, int requestId)
    {
        uint flags = BitConverter.ToUInt32(body, 0);
        int end = body.Length - ((flags & 1) != 0 ? 4 : 0);
        int pos = 4;
        BsonDocument command = new();
        var sequences = new Dictionary<string, List<BsonDocument>>();
        while (pos < end)
        {
            byte kind = body[pos++];
            if (kind == 0)
            {
                command = ReadDocument(body, ref pos);
                continue;
            }
            int sectionEnd = pos + BitConverter.ToInt32(body, pos);
            pos += 4;
            int nameStart = pos;
            while (body[pos] != 0) pos++;
            var name = System.Text.Encoding.UTF8.GetString(body, nameStart, pos - nameStart);
            pos++;
            var docs = new List<BsonDocument>();
            while (pos < sectionEnd)
                docs.Add(ReadDocument(body, ref pos));
            sequences[name] = docs;
        }
        var response = Run(command, sequences);
        if ((flags & 2) != 0)
            return null;
        using var reply = new MemoryStream();
        var w = new BinaryWriter(reply);
        w.Write(0); w.Write(nextRequest_++); w.Write(requestId); w.Write(OpMsg);
        w.Write(0u); w.Write((byte)0); w.Write(response.ToBson());
        return Finish(reply);
    }

    static byte[] Finish(MemoryStream reply)
    {
        var bytes = reply.ToArray();
        BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 0);
        return bytes;
    }

    static BsonDocument ReadDocument(byte[] body, ref int pos)
    {
        int size = BitConverter.ToInt32(body, pos);
        var doc = BsonSerializer.Deserialize<BsonDocument>(new ReadOnlyMemory<byte>(body, pos, size).ToArray());
        pos += size;
        return doc;
    }

    BsonDocument Run(BsonDocument command, Dictionary<string, List<BsonDocument>> sequences)
    {
        var name = command.GetElement(0).Name;
        var db = command.GetValue("$db", "admin").AsString;
        try
        {
            lock (collections_)
            {
                // Commands not listed below, such as aggregate, count or createIndexes, answer
                // CommandNotFound (59) in this stub, unlike MongoDB, which runs them.
                return name.ToLowerInvariant() switch
                {
                    "hello" or "ismaster" => new BsonDocument
                    {
                        { "ismaster", true }, { "isWritablePrimary", true }, { "helloOk", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "readOnly", false }, { "ok", 1 }
                    },
                    "ping" or "endsessions" => new BsonDocument("ok", 1),
                    "find" => Find(db, command),
                    "getmore" => NextBatch(command["getMore"].ToInt64(), "nextBatch"),
                    "killcursors" => KillCursors(command),
                    "insert" => Insert(Collection(db, command[0].AsString), Docs(command, sequences, "documents")),
                    "update" => Update(Collection(db, command[0].AsString), Docs(command, sequences, "updates")),
                    "delete" => Delete(Collection(db, command[0].AsString), Docs(command, sequences, "deletes")),
                    _ => new BsonDocument { { "ok", 0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" } }
                };
            }
        }
        catch (Exception e)
        {
            // Every failure here becomes code 2 (BadValue) with the exception's message, while
            // MongoDB answers with a code specific to the error.
            return new BsonDocument { { "ok", 0 }, { "errmsg", e.Message }, { "code", 2 }, { "codeName", "BadValue" } };
        }
    }

    static List<BsonDocument> Docs(BsonDocument command, Dictionary<string, List<BsonDocument>> sequences, string name)
    {
        return sequences.TryGetValue(name, out var docs) ? docs : command.GetValue(name, new BsonArray()).AsBsonArray.Select(v => v.AsBsonDocument).ToList();
    }

    List<BsonDocument> Collection(string db, string name)
    {
        var ns = db + "." + name;
        if (!collections_.TryGetValue(ns, out var docs))
            collections_[ns] = docs = new List<BsonDocument>();
        return docs;
    }

    /// <summary>
    /// This stub ignores the sort and batchSize of find, so documents come in insertion order and a
    /// batch fills up to MaxBatchBytes, while MongoDB sorts them and stops a first batch at 101
    /// documents by default.
    /// </summary>
    BsonDocument Find(string db, BsonDocument command)
    {
        var collection = command["find"].AsString;
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        IEnumerable<BsonDocument> found = Collection(db, collection).Where(doc => Matches(doc, filter));
        if (command.GetValue("skip", 0).ToInt32() is var skip and > 0)
            found = found.Skip(skip);
        if (Math.Abs(command.GetValue("limit", 0).ToInt64()) is var limit and > 0)
            found = found.Take((int)limit);
        var projection = command.GetValue("projection", new BsonDocument()).AsBsonDocument;
        var results = new Queue<BsonDocument>(found.Select(doc => Project(doc, projection)));
        long id = Interlocked.Increment(ref nextCursor_);
        cursors_[id] = (db + "." + collection, results);
        return NextBatch(id, "firstBatch");
    }

    /// <summary>Up to MaxBatchBytes of the cursor's documents; the cursor closes with its last.</summary>
    BsonDocument NextBatch(long id, string batchName)
    {
        if (!cursors_.TryGetValue(id, out var cursor))
            return new BsonDocument { { "ok", 0 }, { "errmsg", $"cursor id {id} not found" }, { "code", 43 }, { "codeName", "CursorNotFound" } };
        var batch = new BsonArray();
        long bytes = 0;
        while (cursor.rest.Count > 0 && (batch.Count == 0 || bytes + cursor.rest.Peek().ToBson().Length < MaxBatchBytes))
        {
            var doc = cursor.rest.Dequeue();
            bytes += doc.ToBson().Length;
            batch.Add(doc);
        }
        if (cursor.rest.Count == 0)
        {
            cursors_.TryRemove(id, out _);
            id = 0;
        }
        return new BsonDocument { { "cursor", new BsonDocument { { batchName, batch }, { "id", id }, { "ns", cursor.ns } } }, { "ok", 1 } };
    }

    BsonDocument KillCursors(BsonDocument command)
    {
        var killed = new BsonArray();
        foreach (var id in command["cursors"].AsBsonArray)
            if (cursors_.TryRemove(id.ToInt64(), out _))
                killed.Add(id);
        return new BsonDocument { { "cursorsKilled", killed }, { "ok", 1 } };
    }

    static BsonDocument Project(BsonDocument doc, BsonDocument projection)
    {
        // Only inclusions count here, so a projection such as { _id: 0 } or { a: 0 } returns the
        // whole document, while MongoDB drops those fields.
        var included = projection.Where(e => e.Value.ToBoolean()).Select(e => e.Name).ToHashSet();
        if (included.Count == 0)
            return doc.DeepClone().AsBsonDocument;
        var result = new BsonDocument();
        foreach (var element in doc)
            if (element.Name == "_id" && projection.GetValue("_id", true).ToBoolean() || included.Contains(element.Name))
                result.Add(element.Name, element.Value.DeepClone());
        return result;
    }

    static BsonDocument Insert(List<BsonDocument> collection, List<BsonDocument> documents)
    {
        var errors = new BsonArray();
        for (int i = 0; i < documents.Count; i++)
        {
            var doc = documents[i];
            if (!doc.Contains("_id"))
                doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            // The ordered flag is ignored, so documents after a duplicate _id (error 11000) are
            // still inserted, while MongoDB stops at the first error by default.
            if (collection.Any(d => d["_id"].Equals(doc["_id"])))
                errors.Add(new BsonDocument { { "index", i }, { "code", 11000 }, { "errmsg", "E11000 duplicate key error, _id: " + doc["_id"] } });
            else
                collection.Add(doc);
        }
        var result = new BsonDocument { { "n", documents.Count - errors.Count }, { "ok", 1 } };
        if (errors.Count > 0)
            result["writeErrors"] = errors;
        return result;
    }

    static BsonDocument Update(List<BsonDocument> collection, List<BsonDocument> updates)
    {
        int matched = 0, modified = 0;
        var upserted = new BsonArray();
        for (int i = 0; i < updates.Count; i++)
        {
            var statement = updates[i];
            var query = statement["q"].AsBsonDocument;
            var update = statement["u"].AsBsonDocument;
            var targets = collection.Where(doc => Matches(doc, query)).ToList();
            if (!statement.GetValue("multi", false).ToBoolean())
                targets = targets.Take(1).ToList();
            foreach (var doc in targets)
            {
                matched++;
                var before = doc.DeepClone();
                Apply(doc, update);
                if (!before.Equals(doc))
                    modified++;
            }
            if (targets.Count == 0 && statement.GetValue("upsert", false).ToBoolean())
            {
                // The new document takes only plain equality fields of the query, while MongoDB
                // also copies $eq values and embedded-document equalities.
                var doc = new BsonDocument(query.Where(e => !e.Name.StartsWith('$') && !e.Value.IsBsonDocument));
                Apply(doc, update);
                if (!doc.Contains("_id"))
                    doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                collection.Add(doc);
                upserted.Add(new BsonDocument { { "index", i }, { "_id", doc["_id"] } });
            }
        }
        var result = new BsonDocument { { "n", matched + upserted.Count }, { "nModified", modified }, { "ok", 1 } };
        if (upserted.Count > 0)
            result["upserted"] = upserted;
        return result;
    }

    /// <summary>$set and $inc, or a replacement that keeps the _id.</summary>
    static void Apply(BsonDocument doc, BsonDocument update)
    {
        if (update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith('$'))
        {
            // A replacement with a different _id takes the new _id here, while MongoDB rejects a
            // change to the immutable _id field.
            var id = doc.GetValue("_id", BsonNull.Value);
            doc.Clear();
            if (!id.IsBsonNull || update.Contains("_id"))
                doc["_id"] = update.GetValue("_id", id);
            foreach (var element in update.Where(e => e.Name != "_id"))
                doc[element.Name] = element.Value;
            return;
        }
        foreach (var op in update)
        {
            foreach (var field in op.Value.AsBsonDocument)
            {
                // Names are used literally, so a dotted name such as a.b becomes a top-level key
                // instead of the nested field MongoDB updates.
                if (op.Name == "$set")
                    doc[field.Name] = field.Value;
                else if (op.Name == "$inc")
                    doc[field.Name] = doc.Contains(field.Name) ? Add(doc[field.Name], field.Value) : field.Value;
                else
                    throw new NotSupportedException("update operator " + op.Name);
            }
        }
    }

    static BsonValue Add(BsonValue a, BsonValue b)
    {
        // Two Int32 values are added in 32 bits, so an overflowing sum does not become the 64-bit
        // integer that MongoDB's $inc gives.
        if (a.IsInt32 && b.IsInt32)
            return a.AsInt32 + b.AsInt32;
        if (a.IsDouble || b.IsDouble)
            return a.ToDouble() + b.ToDouble();
        return a.ToInt64() + b.ToInt64();
    }

    static BsonDocument Delete(List<BsonDocument> collection, List<BsonDocument> deletes)
    {
        int removed = 0;
        foreach (var statement in deletes)
        {
            var query = statement["q"].AsBsonDocument;
            var targets = collection.Where(doc => Matches(doc, query)).ToList();
            if (statement.GetValue("limit", 0).ToInt32() == 1)
                targets = targets.Take(1).ToList();
            foreach (var doc in targets)
                collection.Remove(doc);
            removed += targets.Count;
        }
        return new BsonDocument { { "n", removed }, { "ok", 1 } };
    }

    static bool Matches(BsonDocument doc, BsonDocument filter)
    {
        foreach (var element in filter)
        {
            if (element.Name == "$and" && !element.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)))
                return false;
            if (element.Name == "$or" && !element.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)))
                return false;
            // Other top-level operators, such as $nor or $expr, are skipped and match any
            // document, while MongoDB applies them.
            if (element.Name.StartsWith('$'))
                continue;
            // Fields are looked up by literal name, so dotted paths are not followed and an array
            // does not match one of its elements, both of which MongoDB does.
            doc.TryGetValue(element.Name, out var value);
            bool isOperators = element.Value is BsonDocument ops && ops.ElementCount > 0 && ops.GetElement(0).Name.StartsWith('$');
            if (!(isOperators ? element.Value.AsBsonDocument.All(op => Test(value, op)) : Equal(value, element.Value)))
                return false;
        }
        return true;
    }

    static bool Equal(BsonValue? value, BsonValue wanted)
    {
        return wanted.IsBsonNull ? value == null || value.IsBsonNull : value != null && value.Equals(wanted);
    }

    /// <summary>Range operators compare numbers with numbers and otherwise values of one type only.</summary>
    static bool Comparable(BsonValue? value, BsonValue wanted)
    {
        return value != null && (value.BsonType == wanted.BsonType || value.IsNumeric && wanted.IsNumeric);
    }

    static bool Test(BsonValue? value, BsonElement op)
    {
        return op.Name switch
        {
            "$eq" => Equal(value, op.Value),
            "$ne" => !Equal(value, op.Value),
            "$in" => op.Value.AsBsonArray.Any(v => Equal(value, v)),
            "$exists" => (value != null) == op.Value.ToBoolean(),
            "$gt" => Comparable(value, op.Value) && value!.CompareTo(op.Value) > 0,
            "$gte" => Comparable(value, op.Value) && value!.CompareTo(op.Value) >= 0,
            "$lt" => Comparable(value, op.Value) && value!.CompareTo(op.Value) < 0,
            "$lte" => Comparable(value, op.Value) && value!.CompareTo(op.Value) <= 0,
            _ => throw new NotSupportedException("query operator " + op.Name)
        };
    }

    public async ValueTask DisposeAsync()
    {
        stop_.Cancel();
        listener_.Stop();
        if (acceptLoop_ != null)
            await acceptLoop_;
    }
}
