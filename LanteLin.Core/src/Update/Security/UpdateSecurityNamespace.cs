// Namespace named by the using directive of UpdateStagingService.cs; it holds no types yet.
namespace LanteLin.Core.Update.Security
{
}
