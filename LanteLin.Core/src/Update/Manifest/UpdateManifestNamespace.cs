// Namespace named by the using directives of AuthenticatedStage.cs and UpdateStagingService.cs; it holds no types yet.
namespace LanteLin.Core.Update.Manifest
{
}
