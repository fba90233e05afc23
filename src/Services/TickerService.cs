/*
 * Runs one countdown per game for each timed phase. SetPhase cancels any running countdown, skips
 * Lobby, Consequences and GameOver, records the deadline and starts RunTimerAsync in the
 * background without awaiting it. When a countdown ends uncancelled, idle humans are counted and
 * possibly kicked, the orchestrator advances the game, and a timer for the game's new phase is
 * started from the updated state, so timers chain from phase to phase. CancelPhaseTimer ends a
 * countdown early and clears the game's idle streaks. The three concurrent dictionaries are the
 * shared state, keyed by game id or by game and player.
 */
using System.Collections.Concurrent;
using ArmsFair.Shared.Enums;

namespace ArmsFair.Server.Services;

/// <summary>
/// Phase timers: each game's current phase runs for its room's preset; when the time runs out
/// the game advances and the next phase's timer starts. Also kicks idle humans.
/// </summary>
public class TickerService(GameStateService games, PhaseOrchestrator orchestrator, ILogger<TickerService> logger) : IHostedService
{
    /// <summary>
    /// One cancellation source per game whose countdown is running; EndsAtUnixMs treats a missing
    /// key as "no timer".
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _timers = new();
    /// <summary>
    /// Deadlines in Unix milliseconds; cancelling does not remove an entry, so a stale value can
    /// linger, which is why EndsAtUnixMs checks _timers first.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _endsAt = new();
    // Phases in a row that a human let run out without marking ready.
    private readonly ConcurrentDictionary<(string GameId, string PlayerId), int> _missed = new();

    /// <summary>
    /// Matching ignores case; null or any other value, such as "medium", falls through to 60
    /// seconds.
    /// </summary>
    public static int PresetSeconds(string? preset) => preset?.ToLowerInvariant() switch
    {
        "fast" => 30,
        "slow" => 120,
        _ => 60,
    };

    public void SetPhase(string gameId, GamePhase phase)
    {
        // Cancelling first makes every call replace the game's timer rather than add a second one,
        // even when the new phase gets no timer.
        CancelTimer(gameId);
        if (phase is GamePhase.Lobby or GamePhase.GameOver or GamePhase.Consequences) return;
        if (!games.TryGetRoom(gameId, out var room)) return;
        var cts = new CancellationTokenSource();
        _timers[gameId] = cts;
        var length = TimeSpan.FromSeconds(PresetSeconds(room.TimerPreset));
        _endsAt[gameId] = DateTimeOffset.UtcNow.Add(length).ToUnixTimeMilliseconds();
        // The task is discarded; failures after the delay are caught and logged inside
        // RunTimerAsync.
        _ = RunTimerAsync(gameId, phase, length, cts.Token);
    }

    /// <summary>When the running phase's timer ends (0 when none runs).</summary>
    public long EndsAtUnixMs(string gameId) => _timers.ContainsKey(gameId) ? _endsAt.GetValueOrDefault(gameId) : 0;

    /// <summary>Stops the timer because everyone is ready, which also breaks every idle streak.</summary>
    public void CancelPhaseTimer(string gameId)
    {
        CancelTimer(gameId);
        // The keys are copied to a list before entries are removed.
        foreach (var key in _missed.Keys.Where(k => k.GameId == gameId).ToList()) _missed.TryRemove(key, out _);
    }

    private void CancelTimer(string gameId)
    {
        // TryRemove lets only one caller take the source; cancelling it makes the pending delay
        // throw, and RunTimerAsync then returns without advancing.
        if (_timers.TryRemove(gameId, out var old)) old.Cancel();
    }

    private async Task RunTimerAsync(string gameId, GamePhase phase, TimeSpan length, CancellationToken token)
    {
        // A cancelled delay returns quietly, so a phase that was ended early or replaced never
        // advances a second time.
        try { await Task.Delay(length, token); }
        catch (OperationCanceledException) { return; }
        try
        {
            // Kicking runs before the advance, while the stored state still shows the phase that
            // KickIdleHumans compares against.
            KickIdleHumans(gameId, phase);
            await orchestrator.AdvanceForGameAsync(gameId, phase);
            // If this token was cancelled during the advance, for example by a SetPhase call in
            // the meantime, no further timer is started here, because that call already owns the
            // game's timer.
            if (!token.IsCancellationRequested && games.TryGet(gameId, out var updated)) SetPhase(gameId, updated.Phase);
        }
        catch (Exception ex) { logger.LogError(ex, "[Ticker] advance failed for game {GameId}", gameId); }
    }

    private void KickIdleHumans(string gameId, GamePhase phase)
    {
        if (!games.TryGetRoom(gameId, out var room) || !room.IdleKick) return;
        // Skips when the game has already left the phase this timer was counting.
        if (!games.TryGet(gameId, out var state) || state.Phase != phase) return;
        var kicked = new HashSet<string>();
        // Humans are the seats with neither a bot provider nor an archetype, and only active ones
        // are counted.
        foreach (var p in state.Players.Where(p => p.Provider == null && p.Archetype == null && p.Status == "active"))
        {
            var key = (gameId, p.Id);
            // Marking ready breaks the streak.
            if (games.IsReady(gameId, p.Id)) { _missed.TryRemove(key, out _); continue; }
            // A first miss stores 1 and a second consecutive miss returns 2, which kicks; for
            // example, missing Negotiation and then Procurement kicks the player when Procurement
            // expires.
            if (_missed.AddOrUpdate(key, 1, (_, n) => n + 1) >= 2) kicked.Add(p.Id);
        }
        // Only the Status of kicked players is rewritten; all other players are carried over
        // unchanged.
        if (kicked.Count > 0)
            games.Mutate(gameId, live => live with
            {
                Players = live.Players.Select(p => kicked.Contains(p.Id) ? p with { Status = "kicked" } : p).ToList()
            }, out _, state);
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The keys are copied first because CancelTimer removes entries from the dictionary being
        // walked.
        foreach (var id in _timers.Keys.ToList()) CancelTimer(id);
        return Task.CompletedTask;
    }
}
