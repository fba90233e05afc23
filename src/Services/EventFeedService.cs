using System.Collections.Concurrent;
using ArmsFair.Server.Hubs;
using ArmsFair.Shared.Models.Messages;
using Microsoft.AspNetCore.SignalR;

namespace ArmsFair.Server.Services;

/// <summary>Public news ticker: broadcasts EventFeed to a game's group and keeps the recent items.</summary>
public class EventFeedService(IHubContext<GameHub> hub)
{
    private const int RecentCount = 50;
    private readonly ConcurrentDictionary<string, List<GameEvent>> _recent = new();

    public void Publish(string gameId, string type, string message, string? playerId = null, string? iso = null)
    {
        var evt = new GameEvent(type, message, playerId, iso);
        var list = _recent.GetOrAdd(gameId, _ => new List<GameEvent>());
        lock (list)
        {
            list.Add(evt);
            if (list.Count > RecentCount) list.RemoveAt(0);
        }
        // Fire and forget: publishers run inside game mutations and must not wait on clients.
        _ = hub.Clients.Group(gameId).SendAsync("EventFeed", evt);
    }

    public List<GameEvent> Recent(string gameId)
    {
        if (!_recent.TryGetValue(gameId, out var list)) return new List<GameEvent>();
        lock (list) return list.ToList();
    }
}
