using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Services;

/// <summary>Lobby settings of a room, kept beside its game.</summary>
public record GameRoom(string Id, string Name, int PlayerSlots, string TimerPreset, bool VoiceEnabled, bool AiFillIn,
    bool IsPrivate, ArmsFair.Shared.Enums.GameMode GameMode, bool IdleKick);

/// <summary>
/// In-memory store of every game: its state, its demand-order book, pending sale actions, ready
/// marks, world-peace voters, chat and the round's world events. Each game's data is guarded by
/// its own lock.
/// </summary>
public class GameStateService
{
    private const int RecentChatCount = 20;

    private sealed class GameData
    {
        public GameState State = null!;
        public GameRoom Room = null!;
        public List<CountryOrder> Orders = new();
        public Dictionary<string, int> Filled = new();
        public Dictionary<string, int> ClaimedRound = new();
        public HashSet<string> Ready = new();
        public HashSet<string> Voters = new();
        public List<ChatMessage> Chat = new();
        public List<GameEvent> WorldEvents = new();
    }

    private readonly ConcurrentDictionary<string, GameData> _games = new();
    // Keyed by seat key; actions carry the owning player id, which is unique across games.
    private readonly ConcurrentDictionary<string, List<PlayerAction>> _pending = new();

    public void Create(GameRoom room, GameState state) =>
        _games[room.Id] = new GameData { Room = room, State = state };

    public bool TryGetRoom(string gameId, [NotNullWhen(true)] out GameRoom? room)
    {
        room = _games.TryGetValue(gameId, out var g) ? g.Room : null;
        return room != null;
    }

    public List<(GameRoom Room, GameState State)> ListGames() =>
        _games.Values.Select(g => { lock (g) return (g.Room, g.State); }).ToList();

    public bool TryGet(string gameId, [NotNullWhen(true)] out GameState? state)
    {
        state = null;
        if (!_games.TryGetValue(gameId, out var g)) return false;
        lock (g) state = g.State;
        return true;
    }

    public void Set(string gameId, GameState state)
    {
        if (_games.TryGetValue(gameId, out var g)) lock (g) g.State = state;
    }

    /// <summary>
    /// Applies <paramref name="fn"/> to the live state under the game's lock. False (with
    /// <paramref name="fallback"/> as the result) when the game is gone.
    /// </summary>
    public bool Mutate(string gameId, Func<GameState, GameState> fn, out GameState state, GameState fallback)
    {
        state = fallback;
        if (!_games.TryGetValue(gameId, out var g)) return false;
        lock (g) state = g.State = fn(g.State);
        return true;
    }

    // ── Orders book ──

    public List<CountryOrder> GetActiveOrders(string gameId) =>
        With(gameId, g => g.Orders.ToList(), new List<CountryOrder>());

    public void SetOrders(string gameId, List<CountryOrder> orders) => With(gameId, g =>
    {
        var keep = orders.Select(o => o.OrderId).ToHashSet();
        g.Orders = orders;
        foreach (var id in g.Filled.Keys.Where(k => !keep.Contains(k)).ToList()) g.Filled.Remove(id);
        foreach (var id in g.ClaimedRound.Keys.Where(k => !keep.Contains(k)).ToList()) g.ClaimedRound.Remove(id);
        return 0;
    }, 0);

    /// <summary>
    /// Claims an order for a player. Another contractor's claim holds for
    /// <paramref name="lockRounds"/> rounds, after which the order reopens.
    /// </summary>
    public (bool Claimed, string? Denied) TryClaimOrder(string gameId, string orderId, string playerId, int round, int lockRounds) =>
        With(gameId, g =>
        {
            int i = g.Orders.FindIndex(o => o.OrderId == orderId);
            if (i < 0) return (false, "ORDER_NOT_FOUND");
            var order = g.Orders[i];
            if (order.FilledByPlayerId == playerId) return (true, (string?)null);
            if (order.FilledByPlayerId != null && round - g.ClaimedRound.GetValueOrDefault(orderId) < lockRounds)
                return (false, "ORDER_LOCKED");
            g.Orders[i] = order with { FilledByPlayerId = playerId };
            g.ClaimedRound[orderId] = round;
            return (true, null);
        }, (false, "GAME_NOT_FOUND"));

    /// <summary>Fills up to <paramref name="quantity"/> units; returns what the order still took.</summary>
    public (int Taken, string? Denied) TryFillOrder(string gameId, string orderId, int quantity) =>
        With(gameId, g =>
        {
            var order = g.Orders.FirstOrDefault(o => o.OrderId == orderId);
            if (order == null) return (0, "ORDER_NOT_FOUND");
            int taken = Math.Min(Math.Max(0, quantity), order.TotalQuantity - g.Filled.GetValueOrDefault(orderId));
            if (taken <= 0) return (0, "ORDER_FILLED");
            g.Filled[orderId] = g.Filled.GetValueOrDefault(orderId) + taken;
            return (taken, (string?)null);
        }, (0, "GAME_NOT_FOUND"));

    /// <summary>Hands back units filled by an order that was then refused, and the claim it replaced.</summary>
    public void ReleaseOrder(string gameId, string orderId, int quantity, string? ownerId, int claimedRound) => With(gameId, g =>
    {
        int i = g.Orders.FindIndex(o => o.OrderId == orderId);
        if (i < 0) return 0;
        g.Filled[orderId] = g.Filled.GetValueOrDefault(orderId) - quantity;
        g.Orders[i] = g.Orders[i] with { FilledByPlayerId = ownerId };
        g.ClaimedRound[orderId] = claimedRound;
        return 0;
    }, 0);

    public int GetOrderFilled(string gameId, string orderId) =>
        With(gameId, g => g.Filled.GetValueOrDefault(orderId), 0);

    public (string? OwnerId, int ClaimedRound) GetOrderOwner(string gameId, string orderId) =>
        With(gameId, g => (g.Orders.FirstOrDefault(o => o.OrderId == orderId)?.FilledByPlayerId, g.ClaimedRound.GetValueOrDefault(orderId)),
            ((string?)null, 0));

    // ── Pending sale actions ──

    public void AddPendingActions(string seatKey, List<PlayerAction> actions) =>
        _pending.AddOrUpdate(seatKey, _ => actions.ToList(), (_, list) => { lock (list) list.AddRange(actions); return list; });

    public int CountPendingActionsForPlayer(string playerId) =>
        _pending.Values.Sum(list => { lock (list) return list.Count(a => a.PlayerId == playerId); });

    /// <summary>Removes and returns the queued actions of these players.</summary>
    public List<PlayerAction> DrainPendingActions(IEnumerable<string> playerIds)
    {
        var ids = playerIds.ToHashSet();
        var drained = new List<PlayerAction>();
        // Emptied lists stay under their seat key, so a concurrent add never lands in a dropped list.
        foreach (var list in _pending.Values)
        {
            lock (list)
            {
                drained.AddRange(list.Where(a => ids.Contains(a.PlayerId)));
                list.RemoveAll(a => ids.Contains(a.PlayerId));
            }
        }
        return drained;
    }

    // ── Ready marks, voters, chat, world events ──

    public void MarkReady(string gameId, string playerId) => With(gameId, g => g.Ready.Add(playerId), false);

    public void ClearReady(string gameId) => With(gameId, g => { g.Ready.Clear(); return 0; }, 0);

    public bool IsReady(string gameId, string playerId) => With(gameId, g => g.Ready.Contains(playerId), false);

    /// <summary>True when every listed player who is still "active" has marked ready.</summary>
    public bool AreAllReady(string gameId, IEnumerable<string> playerIds) => With(gameId, g =>
    {
        var active = g.State.Players.Where(p => p.Status == "active").Select(p => p.Id).ToHashSet();
        return playerIds.Where(active.Contains).All(g.Ready.Contains);
    }, false);

    /// <summary>The game's world-peace voters; callers lock the set while they use it.</summary>
    public HashSet<string> GetOrAddVoters(string gameId) => With(gameId, g => g.Voters, new HashSet<string>());

    public void AppendChat(string gameId, ChatMessage message) => With(gameId, g =>
    {
        g.Chat.Add(message);
        if (g.Chat.Count > RecentChatCount) g.Chat.RemoveAt(0);
        return 0;
    }, 0);

    public List<ChatMessage> GetRecentChat(string gameId) => With(gameId, g => g.Chat.ToList(), new List<ChatMessage>());

    public void AppendWorldEvent(string gameId, GameEvent evt) => With(gameId, g => { g.WorldEvents.Add(evt); return 0; }, 0);

    public List<GameEvent> DrainWorldEvents(string gameId) => With(gameId, g =>
    {
        var events = g.WorldEvents.ToList();
        g.WorldEvents.Clear();
        return events;
    }, new List<GameEvent>());

    private T With<T>(string gameId, Func<GameData, T> fn, T missing)
    {
        if (!_games.TryGetValue(gameId, out var g)) return missing;
        lock (g) return fn(g);
    }
}
