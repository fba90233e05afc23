/*
 * A scripted bot's policy: from the game state, its own profile, the visible orders and a random
 * source it returns a procurement or sale message (or null) and yes/no choices on peacekeeping and
 * ceasefire votes.
 */
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Bots.Archetypes;

/// <summary>A scripted seat's policy: pure decisions that ScriptedBotPlayerService applies.</summary>
public interface IArchetype
{
    string Name { get; }
    ProcurementMessage? DecideProcurement(GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng);
    SubmitOrderMessage? DecideNextSale(GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng);
    bool WantsPeacekeeping(GameState state, PlayerProfile self);
    bool WantsCeasefireVotes(GameState state, PlayerProfile self);
}
