/*
 * Immutable request records for creating a room, joining one and marking a player ready; every
 * member after IsPrivate has a default, so a caller may leave it out.
 */
using ArmsFair.Shared.Enums;

internal record CreateRoomRequest(
    string RoomName,
    int PlayerSlots,
    string TimerPreset,
    bool VoiceEnabled,
    bool AiFillIn,
    bool IsPrivate,
    GameMode GameMode = GameMode.Standard,
    int ClaudeBotCount = 0,
    int ChatGptBotCount = 0,
    int AggressiveBotCount = 0,
    int CautiousBotCount = 0,
    int PeaceBrokerBotCount = 0,
    int OpportunistBotCount = 0,
    string? ClaudeApiKey = null,
    string? ChatGptApiKey = null,
    string? Username = null,
    bool IdleKick = true);

/// <summary>
/// Both members are optional and default to null.
/// </summary>
internal record JoinRoomRequest(string? Username = null, string? PlayerId = null);

internal record ReadyRequest(string? PlayerId = null);
