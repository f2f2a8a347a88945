/*
 * Holds a process-wide Edition-to-text formatter that the host assigns at startup; reading it
 * before assignment throws InvalidOperationException.
 */
using LanteLin.Contracts;

namespace LanteLin.Presentation.Simple;

public static class SimpleEditionPresenter
{
    private static Func<Edition, string>? _present;

    public static Func<Edition, string> Present
    {
        get => _present ?? throw new InvalidOperationException(
            $"{nameof(SimpleEditionPresenter)}.{nameof(Present)} has not been set. "
            + "The product App must assign it at startup.");
        set => _present = value;
    }
}
