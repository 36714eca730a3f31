// Stand-in for the maker's Access.Client.Shared: the generated Account client under the namespace
// the programs import (code generation nests it in a class of the service's name).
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
