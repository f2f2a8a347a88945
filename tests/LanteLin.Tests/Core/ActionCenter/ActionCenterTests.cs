using LanteLin.Contracts;
using LanteLin.Core.ActionCenter;

namespace LanteLin.Tests.Core.ActionCenter;

public sealed class ActionCenterTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Dismissed_items_stay_hidden_and_snoozed_items_return_after_the_snooze()
    {
        var now = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        IReadOnlyList<ActionItemDto> items = new[]
        {
            new ActionItemDto("fw", "Firewall", "High", "Firewall off", "", ""),
            new ActionItemDto("upd", "Updates", "Medium", "Updates pending", "", ""),
            new ActionItemDto("priv", "Privacy", "Low", "Cookies", "", ""),
        };
        var handler = new ActionCenterCommandHandler(
            new List<Func<CancellationToken, Task<IReadOnlyList<ActionItemDto>>>> { _ => Task.FromResult(items) },
            new NotificationRuleStore(Path.Combine(_dir.Path, "rules.json")),
            new ActionStateStore(Path.Combine(_dir.Path, "state.json")),
            new ActionHistoryStore(Path.Combine(_dir.Path, "history.log")),
            () => now);

        await handler.DismissAsync(new DismissActionRequest("fw"), CancellationToken.None);
        await handler.SnoozeAsync(new SnoozeActionRequest("upd", 2), CancellationToken.None);

        async Task<string[]> VisibleAsync() =>
            (await handler.GetActionCenterAsync(new GetActionCenterRequest(), CancellationToken.None)).ActionCenter.Items.Select(i => i.Id).ToArray();
        Assert.Equal(new[] { "priv" }, await VisibleAsync());
        now = now.AddHours(3);
        Assert.Equal(new[] { "upd", "priv" }, await VisibleAsync());

        var history = await handler.GetHistoryAsync(new GetActionHistoryRequest(10), CancellationToken.None);
        Assert.Equal(2, history.Items.Count);
    }
}
