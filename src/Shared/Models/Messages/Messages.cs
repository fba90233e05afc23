/*
 * Positional records carrying game actions and their results: procurement and sale submissions,
 * event and casualty reports, state snapshots, phase changes with a deadline and the demand board,
 * order fills, chat, round reports and final rankings. Several nest shared models such as
 * GameState and CountryOrder, or each other, as RoundReport does with GameEvent, HumanCostEvent
 * and CountryChange.
 */
using ArmsFair.Shared.Enums;

namespace ArmsFair.Shared.Models.Messages;

public record ProcurementLine(WeaponCategory Category, int Quantity);
public record ProcurementMessage(List<ProcurementLine> Lines);
public record OrderLine(WeaponCategory Category, int Quantity);
public record SubmitOrderMessage(SaleType SaleType, string TargetCountry, List<OrderLine> Weapons,
    bool IsDualSupply, bool IsProxyRouted, string? OrderId);

public record GameEvent(string Type, string Message, string? PlayerId = null, string? Iso = null);
public record HumanCostEvent(string Description, string Iso, float Deaths, string? AttackerIso = null,
    string? Weapon = null, string? City = null);
/// <summary>
/// Stages are sent as CountryStage integers, so OldStage 1 and NewStage 2 mean UnstablePeace to
/// Conflict.
/// </summary>
public record CountryChange(string Iso, int OldStage, int NewStage, int Tension);

public record StateSync(GameState State);
// Carries the demand board, so a seat can sell into listed orders.
public record PhaseChanged(GamePhase Phase, int Round, long EndsAtUnixMs, List<CountryOrder> Orders);
/// <summary>
/// Filled and Total count units of the order.
/// </summary>
public record OrderFilledMessage(string OrderId, string GameId, int Filled, int Total, string? OwnerId, int ClaimedRound);
public record ChatMessage(string SenderId, string Text, string? RecipientId, bool IsPrivate, bool IsSystem);
public record RoundReport(int Round, List<GameEvent> Events, List<HumanCostEvent> HumanCost, List<CountryChange> CountryChanges);
public record PlayerRanking(string PlayerId, string Username, int Capital, int WeaponsSold, float CivilianDeathsCaused,
    float DoomContribution, float PeaceContribution);
/// <summary>
/// Four lists of the same PlayerRanking rows, each sorted by a different measure.
/// </summary>
public record GameOverMessage(string EndingType, List<PlayerRanking> ByCapital, List<PlayerRanking> ByWeaponsSold,
    List<PlayerRanking> ByCivilianDeaths, List<PlayerRanking> ByContribution);
