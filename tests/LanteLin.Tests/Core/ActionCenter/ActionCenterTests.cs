/*
 * Covers ActionCenterCommandHandler and RemediationCommandHandler. Both are built on delegates
 * that produce the current action items and on file stores kept in a per-test scratch folder. The
 * first test steers time through a captured variable. The second swaps the item source between a
 * list, an exception and an empty list to show when an open item becomes completed.
 */
using LanteLin.Contracts;
using LanteLin.Core.ActionCenter;
using LanteLin.Core.Remediation;

namespace LanteLin.Tests.Core.ActionCenter;

public sealed class ActionCenterTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Dismissed_items_stay_hidden_and_snoozed_items_return_after_the_snooze()
    {
        // The handler's clock delegate reads this variable, so reassigning it later moves the
        // handler's time.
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
        // Hidden now; three hours later the snooze of 2 has run out.
        await handler.SnoozeAsync(new SnoozeActionRequest("upd", 2), CancellationToken.None);

        async Task<string[]> VisibleAsync() =>
            (await handler.GetActionCenterAsync(new GetActionCenterRequest(), CancellationToken.None)).ActionCenter.Items.Select(i => i.Id).ToArray();
        Assert.Equal(new[] { "priv" }, await VisibleAsync());
        now = now.AddHours(3);
        // Items come back in source order, and the dismissed one stays hidden.
        Assert.Equal(new[] { "upd", "priv" }, await VisibleAsync());

        var history = await handler.GetHistoryAsync(new GetActionHistoryRequest(10), CancellationToken.None);
        // One history entry each for the dismiss and the snooze.
        Assert.Equal(2, history.Items.Count);
    }

    [Fact]
    public async Task Remediation_keeps_an_item_open_while_its_source_fails_and_resolves_it_once_the_source_drops_it()
    {
        IReadOnlyList<ActionItemDto> firewall = new[] { new ActionItemDto("fw", "Firewall", "High", "Firewall off", "", "") };
        // The source calls this at each read, so assigning a new function changes what the next
        // read sees.
        Func<IReadOnlyList<ActionItemDto>> answer = () => firewall;
        var handler = new RemediationCommandHandler(
            new List<Func<CancellationToken, Task<IReadOnlyList<ActionItemDto>>>> { _ => Task.FromResult(answer()) },
            new ActionStateStore(Path.Combine(_dir.Path, "state.json")),
            new ActionHistoryStore(Path.Combine(_dir.Path, "history.log")),
            new RemediationStateStore(Path.Combine(_dir.Path, "remediation.json")));
        async Task<RemediationCenterDto> ReadAsync() =>
            (await handler.GetAsync(new GetRemediationCenterRequest(), CancellationToken.None)).Remediation;

        Assert.Equal("fw", Assert.Single((await ReadAsync()).Open).Id);
        answer = () => throw new IOException("firewall state could not be read");
        // A failing source is not taken to mean the item is gone, so nothing moves to Completed.
        Assert.Empty((await ReadAsync()).Completed);
        answer = () => firewall;
        Assert.Equal("fw", Assert.Single((await ReadAsync()).Open).Id);
        answer = () => Array.Empty<ActionItemDto>();
        // Once the source answers without the item, the item that was open is reported as
        // completed.
        Assert.Equal("fw", Assert.Single((await ReadAsync()).Completed).Id);
    }
}
