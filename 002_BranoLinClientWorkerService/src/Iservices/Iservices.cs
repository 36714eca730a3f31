// ActiveDirectoryService imports this namespace; none of its types are in this part.
namespace BranoLin.Client.Worker.Service.Iservices;
