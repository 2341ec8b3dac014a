/*
 * Maps agent and team rows onto EF Core entities keyed by Guid, storing an agent's settings and a
 * team's member list as single JSON text columns instead of related tables. OnModelCreating marks
 * the name, type and JSON columns as required, i.e. non-null.
 */
using Microsoft.EntityFrameworkCore;

namespace Singular.Core.Persistence;

/// <summary>EF Core DbContext over the Singular storage SQLite file, with plain JSON columns.</summary>
public sealed class SingularDbContext : DbContext
{
    public SingularDbContext(DbContextOptions<SingularDbContext> options) : base(options)
    {
    }

    public DbSet<AgentRow> Agents => Set<AgentRow>();
    public DbSet<TeamRow> Teams => Set<TeamRow>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<AgentRow>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired();
            e.Property(x => x.AgentType).IsRequired();
            e.Property(x => x.ConfigJson).IsRequired();
        });

        b.Entity<TeamRow>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired();
            // Team membership lives only in this JSON array, and no relationship to
            // AgentRow.TeamId is configured here.
            e.Property(x => x.AgentIdsJson).IsRequired();
        });
    }
}

public sealed class AgentRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string AgentType { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON object, so a new row still holds parseable JSON.
    /// </summary>
    public string ConfigJson { get; set; } = "{}";
    public Guid? TeamId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class TeamRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON array for a team with no members.
    /// </summary>
    public string AgentIdsJson { get; set; } = "[]";
    public DateTimeOffset CreatedAt { get; set; }
}
