// Stand-in for the members of System.DirectoryServices that the AD provisioning worker calls
// (that package throws PlatformNotSupportedException off Windows). Each entry works over LDAPS
// (port 636) with System.DirectoryServices.Protocols: a path is LDAP://host/DN, a user name
// without a domain binds as name@domain of the DN, and SetPassword writes AD's unicodePwd.
using System.Collections;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text;

namespace System.DirectoryServices;

public class DirectoryEntry : IDisposable
{
    internal readonly string host_;
    internal readonly NetworkCredential credential_;
    internal string dn_;
    readonly string? newObjectClass_;
    LdapConnection? connection_;
    PropertyCollection? properties_;

    public DirectoryEntry(string path, string username, string password)
    {
        var rest = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path[7..] : path;
        int slash = rest.IndexOf('/');
        host_ = slash < 0 ? rest : rest[..slash];
        dn_ = slash < 0 ? "" : rest[(slash + 1)..];
        var domain = string.Join('.', dn_.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p[3..]));
        credential_ = new NetworkCredential(username.Contains('@') || username.Contains('\\') || username.Contains('=') ? username : $"{username}@{domain}", password);
    }

    internal DirectoryEntry(DirectoryEntry from, string dn, string? newObjectClass = null)
    {
        host_ = from.host_;
        credential_ = from.credential_;
        dn_ = dn;
        newObjectClass_ = newObjectClass;
    }

    public string Path => $"LDAP://{host_}/{dn_}";

    /// <summary>The attributes, read from the directory on first use; changes wait for CommitChanges.</summary>
    public PropertyCollection Properties => properties_ ??= new PropertyCollection(newObjectClass_ == null ? Read() : new());

    public DirectoryEntries Children => new(this);

    internal LdapConnection Connection()
    {
        if (connection_ == null)
        {
            var colon = host_.LastIndexOf(':');
            var identifier = colon > 0 ? new LdapDirectoryIdentifier(host_[..colon], int.Parse(host_[(colon + 1)..])) : new LdapDirectoryIdentifier(host_, 636);
            // A simple bind of name and password, where System.DirectoryServices by default binds
            // with Negotiate (AuthenticationTypes.Secure).
            connection_ = new LdapConnection(identifier, credential_, AuthType.Basic);
            connection_.SessionOptions.ProtocolVersion = 3;
            connection_.SessionOptions.SecureSocketLayer = true;
            connection_.Bind();
        }
        return connection_;
    }

    Dictionary<string, object?> Read()
    {
        var response = (SearchResponse)Connection().SendRequest(new SearchRequest(dn_, "(objectClass=*)", SearchScope.Base));
        // Only the first value of each attribute is kept, as a string, where
        // System.DirectoryServices gives typed values and an object[] for an attribute with
        // several.
        return response.Entries.Count == 0 ? new() : SearchResult.Values(response.Entries[0]);
    }

    /// <summary>Adds a new entry, or writes the changed attributes of an existing one.</summary>
    public void CommitChanges()
    {
        if (properties_ == null)
            return;
        if (newObjectClass_ != null && !properties_.created_)
        {
            var add = new AddRequest(dn_, new DirectoryAttribute("objectClass", newObjectClass_));
            // Every value goes out as one Convert.ToString text, here and in the modify below, so
            // null becomes an empty string and an array stays one value; System.DirectoryServices
            // clears the attribute on null and writes array elements as separate values.
            foreach (var (name, value) in properties_.values_)
                add.Attributes.Add(new DirectoryAttribute(name, Convert.ToString(value)!));
            Connection().SendRequest(add);
            properties_.created_ = true;
        }
        else if (properties_.changed_.Count > 0)
        {
            var modify = new ModifyRequest(dn_);
            foreach (var name in properties_.changed_)
            {
                var modification = new DirectoryAttributeModification { Name = name, Operation = DirectoryAttributeOperation.Replace };
                modification.Add(Convert.ToString(properties_.values_[name])!);
                modify.Modifications.Add(modification);
            }
            Connection().SendRequest(modify);
        }
        properties_.changed_.Clear();
    }

    /// <summary>Only "SetPassword": AD's unicodePwd, the quoted password in UTF-16LE.</summary>
    public object? Invoke(string methodName, params object[] args)
    {
        // Other names throw here, where System.DirectoryServices passes any method name on to the
        // ADSI object.
        if (methodName != "SetPassword")
            throw new NotSupportedException(methodName);
        var password = Encoding.Unicode.GetBytes("\"" + args[0] + "\"");
        var modify = new ModifyRequest(dn_, DirectoryAttributeOperation.Replace, "unicodePwd", password);
        Connection().SendRequest(modify);
        return null;
    }

    public void MoveTo(DirectoryEntry newParent)
    {
        var rdn = dn_.Split(',')[0];
        Connection().SendRequest(new ModifyDNRequest(dn_, newParent.dn_, rdn));
        dn_ = rdn + "," + newParent.dn_;
    }

    public void DeleteTree()
    {
        var delete = new DeleteRequest(dn_);
        delete.Controls.Add(new TreeDeleteControl());
        Connection().SendRequest(delete);
    }

    public void Dispose()
    {
        connection_?.Dispose();
        connection_ = null;
    }
}

public class DirectoryEntries(DirectoryEntry parent)
{
    /// <summary>A new entry under the parent; it is created by its first CommitChanges.</summary>
    public DirectoryEntry Add(string name, string schemaClassName) => new(parent, name + "," + parent.dn_, schemaClassName);
}

public class PropertyCollection
{
    internal readonly Dictionary<string, object?> values_;
    internal readonly HashSet<string> changed_ = new(StringComparer.OrdinalIgnoreCase);
    internal bool created_;

    internal PropertyCollection(Dictionary<string, object?> values)
    {
        values_ = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
    }

    public PropertyValueCollection this[string propertyName] => new(this, propertyName);
}

public class PropertyValueCollection(PropertyCollection properties, string name)
{
    public object? Value
    {
        get => properties.values_.GetValueOrDefault(name);
        set
        {
            properties.values_[name] = value;
            properties.changed_.Add(name);
        }
    }
}

public class DirectorySearcher(DirectoryEntry? searchRoot) : IDisposable
{
    public string Filter { get; set; } = "(objectClass=*)";
    public List<string> PropertiesToLoad { get; } = new();

    public SearchResultCollection FindAll()
    {
        // A null search root throws here, where System.DirectoryServices searches the current
        // domain.
        var request = new SearchRequest(searchRoot!.dn_, Filter, SearchScope.Subtree, PropertiesToLoad.Count > 0 ? PropertiesToLoad.ToArray() : null);
        var response = (SearchResponse)searchRoot.Connection().SendRequest(request);
        return new SearchResultCollection(response.Entries.Cast<SearchResultEntry>().Select(e => new SearchResult(searchRoot, e)).ToList());
    }

    public SearchResult? FindOne() => FindAll().FirstOrDefault();

    public void Dispose()
    {
    }
}

public class SearchResultCollection(List<SearchResult> results) : IEnumerable<SearchResult>, IDisposable
{
    public int Count => results.Count;
    public IEnumerator<SearchResult> GetEnumerator() => results.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => results.GetEnumerator();
    public void Dispose()
    {
    }
}

public class SearchResult
{
    readonly DirectoryEntry root_;
    readonly string dn_;

    internal SearchResult(DirectoryEntry root, SearchResultEntry entry)
    {
        root_ = root;
        dn_ = entry.DistinguishedName;
        // Values come as strings, binary ones included, where System.DirectoryServices gives typed
        // values such as byte[].
        Properties = new ResultPropertyCollection(entry.Attributes.AttributeNames.Cast<string>()
            .ToDictionary(n => n, n => entry.Attributes[n].GetValues(typeof(string)).Cast<object>().ToArray(), StringComparer.OrdinalIgnoreCase));
    }

    public ResultPropertyCollection Properties { get; }

    public DirectoryEntry GetDirectoryEntry() => new(root_, dn_);

    /// <summary>The first value of each attribute, as text.</summary>
    internal static Dictionary<string, object?> Values(SearchResultEntry entry) =>
        entry.Attributes.AttributeNames.Cast<string>().ToDictionary(n => n, n => (object?)entry.Attributes[n].GetValues(typeof(string)).Cast<string>().FirstOrDefault());
}

public class ResultPropertyCollection(Dictionary<string, object[]> values)
{
    public bool Contains(string propertyName) => values.ContainsKey(propertyName);
    public object[] this[string name] => values.TryGetValue(name, out var v) ? v : Array.Empty<object>();
}
