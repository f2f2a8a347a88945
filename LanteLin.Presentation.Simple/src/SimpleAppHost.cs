namespace LanteLin.Presentation.Simple;

/// <summary>
/// How a launch built the Simple window. When set by the product App (a managed
/// login-start / Run-key launch), the window opens straight to the tray and composes
/// on the first reveal — the product master spec's quiet-startup contract.
/// </summary>
public static class SimpleAppHost
{
    /// <summary>
    /// This is a plain static flag with no synchronisation. The app must set it before the window
    /// is built for it to take effect.
    /// </summary>
    public static bool LaunchToTray { get; set; }
}
