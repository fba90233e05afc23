using System.Text.Json;
using ArmsFair.Server.Data;
using ArmsFair.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace ArmsFair.Server.Services;

/// <summary>Writes bot decisions to the AuditLogs table, one row each.</summary>
public class GameLogService(IDbContextFactory<ArmsFairDb> dbFactory, ILogger<GameLogService> logger)
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public void LogBotDecision(string gameId, string phase, int round, string botName, string decision,
        string? reasoning, bool usedFallback, string? fallbackReason)
    {
        try
        {
            using var db = dbFactory.CreateDbContext();
            db.AuditLogs.Add(new AuditLogEntity
            {
                GameId = gameId,
                Round = round,
                PlayerId = botName,
                ActionType = "bot_decision",
                DetailJson = JsonSerializer.Serialize(new { phase, decision, reasoning, usedFallback, fallbackReason }, JsonOpts),
                OccurredAt = DateTime.UtcNow,
            });
            db.SaveChanges();
        }
        catch (Exception ex)
        {
            // A log row must never break a bot's turn (e.g. a game with no session row).
            logger.LogWarning(ex, "[GameLog] could not write bot decision for game {GameId}", gameId);
        }
    }
}
