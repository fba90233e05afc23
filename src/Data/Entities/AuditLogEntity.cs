/*
 * Row recording one player's action in a game round, with its details stored as JSON text and
 * linked to its session.
 */
namespace ArmsFair.Server.Data.Entities;

public class AuditLogEntity
{
    public long Id { get; set; }
    public string GameId { get; set; } = null!;
    public int Round { get; set; }
    public string PlayerId { get; set; } = null!;
    public string ActionType { get; set; } = null!;
    public string DetailJson { get; set; } = null!;
    public DateTime OccurredAt { get; set; }
    public GameSessionEntity GameSession { get; set; } = null!;
}
