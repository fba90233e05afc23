/*
 * Runs one LLM bot's Sales phase as a loop of single sales. Each pass re-reads the game, builds a
 * prompt from the bot's stock, the unfilled demand board and country status, asks for a
 * submit_sales_order tool call and turns its input into a SubmitOrderMessage for
 * PlayerActionService.TrySubmitOrder. An accepted sale is broadcast at once. The loop stops at the
 * action cap, near the phase deadline, when stock runs out, or on a missing, empty or refused
 * answer, logging each outcome.
 */
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.AspNetCore.SignalR;
using System.Text.Json;

namespace ArmsFair.Server.Services;

// The Sales-phase decision of an LLM bot: one tool call per sale, through the human sale path.
public partial class BotPlayerService
{
    private async Task DecideSalesAsync(string gameId, GameState state, PlayerProfile bot, long endsAtUnixMs)
    {
        // The cap comes from a table indexed by the zero-based LicenseClass; the prompt shows the
        // class plus one.
        int cap = Balance.MaxSaleActionsPerRound[bot.LicenseClass];
        // A call started after this point could outlive the phase.
        var stopAt = DateTimeOffset.FromUnixTimeMilliseconds(endsAtUnixMs) - SalesLoopDeadlineBuffer;
        int submittedCount = 0;

        for (int i = 0; i < cap; i++)
        {
            // Pending actions are counted from the shared queue on each pass, so anything the bot
            // already queued counts toward the cap.
            if (_gameStateService.CountPendingActionsForPlayer(bot.Id) >= cap) break;
            // Checked before each pass, so no model call begins after stopAt.
            if (DateTimeOffset.UtcNow >= stopAt)
            {
                _gameLogService.LogBotDecision(gameId, "Sales", state.Round, bot.Username, "stopped — phase deadline near", null, true, "deadline");
                break;
            }
            // Later passes re-read state, so stock and the board reflect the previous sale.
            if (i > 0 && _gameStateService.TryGet(gameId, out var refreshed))
            {
                state = refreshed;
                // If the bot's seat is gone from the refreshed state, the previous profile is
                // kept.
                bot = state.Players.FirstOrDefault(p => p.Id == bot.Id) ?? bot;
            }

            // Only lines with positive stock are shown and offered; an empty result ends the loop.
            var inventory = bot.Inventory.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
            if (inventory.Count == 0)
            {
                _gameLogService.LogBotDecision(gameId, "Sales", state.Round, bot.Username, $"done — no stock left ({submittedCount} sale(s))", null, false, null);
                break;
            }

            // Remaining is total minus filled, so an order of 10 with 7 filled shows 3; fully
            // filled orders are left off the board.
            var board = _gameStateService.GetActiveOrders(gameId)
                .Select(o => new
                {
                    orderId = o.OrderId,
                    country = o.CountryIso,
                    weapon = o.WeaponType.ToString(),
                    remaining = o.TotalQuantity - _gameStateService.GetOrderFilled(gameId, o.OrderId),
                    pricePerUnit = o.PricePerUnit,
                    saleType = o.OrderSaleType.ToString(),
                })
                .Where(o => o.remaining > 0)
                .ToList();
            var ceasefireIsos = CeasefireEngine.ActiveIsos(state);
            var countries = state.Countries.Select(c => new
            {
                iso = c.Iso, name = c.Name, stage = c.Stage.ToString(), tension = c.Tension,
                aggressor = c.IsAggressive, threatened = c.IsTarget,
                ceasefire = ceasefireIsos.Contains(c.Iso),
            }).ToList();
            // Only sale types the bot's license permits are listed in the prompt.
            var saleTypes = Enum.GetValues<SaleType>().Where(t => LicenseService.IsSaleTypeAllowed(t, bot.LicenseClass)).Select(t => t.ToString());
            // The doctrine, if one was declared, is looked up by game and bot id.
            var doctrineLine = _doctrines.TryGetValue((gameId, bot.Id), out var doctrine)
                ? $"Your declared doctrine: \"{doctrine}\" — let it guide this sale."
                : "You have not declared a doctrine.";

            // The remaining-action count is recomputed from the queue, so with a cap of 3 and one
            // action queued the prompt says 2 more.
            string prompt =
                $"You are playing Peace War Game as a defense contractor in a shared multiplayer world.\n" +
                $"It is the Sales phase of round {state.Round}. {doctrineLine}\n" +
                $"Your capital: ${bot.Capital}M. Your reputation: {bot.Reputation}/100.\n" +
                $"Your license class {bot.LicenseClass + 1} allows these sale types: {string.Join(", ", saleTypes)}. " +
                $"You may make {cap - _gameStateService.CountPendingActionsForPlayer(bot.Id)} more sale action(s) this round (one per weapon line).\n" +
                $"Your inventory: {JsonSerializer.Serialize(inventory, JsonOpts)}\n" +
                $"Demand board: {JsonSerializer.Serialize(board, JsonOpts)}\n" +
                $"Countries: {JsonSerializer.Serialize(countries, JsonOpts)}\n" +
                $"You can only sell what your inventory holds. Sales into a country under ceasefire are refused.\n" +
                $"Call submit_sales_order with one sale, or with an empty weapons list to stop selling this round.";

            // A null result covers both no tool call and a timeout; the loop ends rather than
            // retrying.
            var result = await CallLlmAsync(gameId, bot.Provider, prompt, BuildSalesTool(), "submit_sales_order");
            if (result is null)
            {
                _gameLogService.LogBotDecision(gameId, "Sales", state.Round, bot.Username, "skip — no usable response", null, true, "no_tool_use_or_timeout");
                break;
            }

            var (input, reasoning) = result.Value;
            // A missing weapons property counts as an empty sale, which is how the model stops
            // selling.
            var lines = input.TryGetProperty("weapons", out var weaponsEl) ? ParseLines(weaponsEl) : [];
            if (lines.Count == 0)
            {
                _gameLogService.LogBotDecision(gameId, "Sales", state.Round, bot.Username, $"done — {submittedCount} sale(s) this round", reasoning, false, null);
                break;
            }

            // The sale type is matched case-insensitively; a missing or unknown name becomes Open.
            var saleType = input.TryGetProperty("saleType", out var typeEl) && Enum.TryParse<SaleType>(typeEl.GetString(), true, out var parsed)
                ? parsed : SaleType.Open;
            // Flags count only when the JSON value is literally true, so the string "true" reads
            // as false; orderId is used only when it is a JSON string, and a missing target
            // country becomes empty.
            var msg = new SubmitOrderMessage(
                saleType,
                input.TryGetProperty("targetCountry", out var targetEl) ? targetEl.GetString() ?? "" : "",
                lines.Select(l => new OrderLine(l.Category, l.Quantity)).ToList(),
                input.TryGetProperty("isDualSupply", out var dualEl) && dualEl.ValueKind == JsonValueKind.True,
                input.TryGetProperty("isProxyRouted", out var proxyEl) && proxyEl.ValueKind == JsonValueKind.True,
                input.TryGetProperty("orderId", out var orderEl) && orderEl.ValueKind == JsonValueKind.String ? orderEl.GetString() : null);

            // The second id is the bot id with BotIdPrefix in front, where the hub's human path
            // passes the plain player id.
            var (submitted, newState, reason, detail) = _playerActionService.TrySubmitOrder(gameId, state, bot.Id, BotIdPrefix + bot.Id, msg);
            // Every attempt is logged with the serialized message; a refusal is flagged as a
            // fallback with "reason: detail".
            _gameLogService.LogBotDecision(gameId, "Sales", state.Round, bot.Username, JsonSerializer.Serialize(msg, JsonOpts),
                reasoning, !submitted, submitted ? null : $"{reason}: {detail}");
            // A refused sale ends the bot's selling, so one bad answer is not repeated up to the cap.
            if (!submitted) break;

            submittedCount++;
            // OrderFilled follows the state broadcast only when the sale named an order.
            await _hub.Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));
            if (!string.IsNullOrEmpty(msg.OrderId)) await BroadcastOrderFilledAsync(gameId, msg.OrderId);
        }
    }
}
