/*
 * Persisted row for one game session: room name, phase and ending kept as strings, the round
 * reached, start and optional end time, with its player stat and audit log rows.
 */
namespace ArmsFair.Server.Data.Entities;

public class GameSessionEntity
{
    public string Id { get; set; } = null!;
    public string RoomName { get; set; } = "";
    public string Phase { get; set; } = null!;
    public string? EndingType { get; set; }
    public int Round { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public List<PlayerStatEntity> PlayerStats { get; set; } = new();
    public List<AuditLogEntity> AuditLogs { get; set; } = new();
}
