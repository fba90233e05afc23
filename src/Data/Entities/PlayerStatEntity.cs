/*
 * One player's statistics row, tied to its session by GameId and the GameSession navigation: final
 * capital and reputation, weapons sold, and float totals for civilian deaths caused and doom and
 * peace contributions.
 */
namespace ArmsFair.Server.Data.Entities;

public class PlayerStatEntity
{
    public long Id { get; set; }
    public string GameId { get; set; } = null!;
    public string PlayerId { get; set; } = null!;
    public string Username { get; set; } = null!;
    public string? EndingType { get; set; }
    public int Capital { get; set; }
    public int Reputation { get; set; }
    public int WeaponsSold { get; set; }
    public float CivilianDeathsCaused { get; set; }
    public float DoomContribution { get; set; }
    public float PeaceContribution { get; set; }
    public GameSessionEntity GameSession { get; set; } = null!;
}
