namespace LanteLin.Presentation.Simple;

/// <summary>
/// The product seam for the shared Simple composition (constitution §1 / §13): the
/// product's App assigns <see cref="Current"/> before composing the window, and every
/// branded surface here reads its category and window title from it. No product literal
/// lives in this assembly.
/// </summary>
public static class SimpleProduct
{
    private static ISimpleProduct? _current;

    public static ISimpleProduct Current
    {
        // Throws rather than defaulting, so that no product-specific literal is ever needed in
        // this assembly. The setter accepts null, which makes the next read throw.
        get => _current ?? throw new InvalidOperationException(
            $"{nameof(SimpleProduct)}.{nameof(Current)} has not been set. "
            + "The product App must assign it at startup (App.OnStartup) before the Simple UI composes.");
        set => _current = value;
    }
}
