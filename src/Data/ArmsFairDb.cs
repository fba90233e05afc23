/*
 * Entity Framework Core context for game sessions, per-player stats and audit logs. Each stat and
 * audit row belongs to one session through GameId, and the string lengths and indexes are fixed
 * here.
 */
using ArmsFair.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace ArmsFair.Server.Data;

public class ArmsFairDb(DbContextOptions<ArmsFairDb> options) : DbContext(options)
{
    public DbSet<GameSessionEntity> GameSessions { get; set; }
    public DbSet<PlayerStatEntity> PlayerStats { get; set; }
    public DbSet<AuditLogEntity> AuditLogs { get; set; }

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<GameSessionEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasMaxLength(36);
            e.Property(x => x.Phase).HasMaxLength(32);
            e.Property(x => x.EndingType).HasMaxLength(64);
            // A session owns its stats and audit logs as one-to-many relations, so each row's
            // GameId must match an existing session Id.
            e.HasMany(x => x.PlayerStats).WithOne(x => x.GameSession).HasForeignKey(x => x.GameId);
            e.HasMany(x => x.AuditLogs).WithOne(x => x.GameSession).HasForeignKey(x => x.GameId);
        });
        b.Entity<PlayerStatEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.PlayerId).HasMaxLength(128);
            e.Property(x => x.Username).HasMaxLength(64);
            e.Property(x => x.EndingType).HasMaxLength(64);
            // These indexes support looking up stats by player across games and by game.
            e.HasIndex(x => x.PlayerId);
            e.HasIndex(x => x.GameId);
        });
        b.Entity<AuditLogEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.PlayerId).HasMaxLength(128);
            e.Property(x => x.ActionType).HasMaxLength(64);
            // The composite index serves queries that filter logs by game and then by round.
            e.HasIndex(x => new { x.GameId, x.Round });
        });
    }
}
