// Stand-in for the maker's Access.Client.Shared: the generated Account and ConfigKeyValue clients
// under the namespaces the programs import (code generation nests each in a class of the service's
// name).
using Grpc.Core;

namespace Access.Client.Shared.Account
{
    public class AccountClient : Generated.Account.AccountClient
    {
        public AccountClient(CallInvoker callInvoker) : base(callInvoker)
        {
        }
    }
}

namespace Access.Client.Shared.ConfigKeyValue
{
    public class ConfigKeyValueClient : Generated.ConfigKeyValue.ConfigKeyValueClient
    {
        public ConfigKeyValueClient(CallInvoker callInvoker) : base(callInvoker)
        {
        }
    }
}
