// Namespace named by the using directive of Authorization/AuthorizationTokenIssuer.cs; it holds no types yet.
namespace LanteLin.Core.Security
{
}
