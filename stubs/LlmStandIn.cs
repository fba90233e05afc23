// Stand-in for the Anthropic Messages API (POST /v1/messages) and the OpenAI Chat Completions API
// (POST /v1/chat/completions), as the game's LLM bots (BotPlayerService) call them. It answers the
// forced tool (submit_procurement, submit_sales_order, send_chat) with arguments worked out from the
// figures in the prompt itself: buy the cheapest affordable stock, sell held stock into a listed
// order, vote for open ceasefire proposals while credits last.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class LlmStandIn
{
    const double PeacekeepingBelowSeconds = 50; // fund peacekeeping when the clock is under this
    // WeaponCategory in enum order, in case a prompt carries the numeric form.
    static readonly string[] Categories = ["SmallArms", "Vehicles", "ClassIIDrones", "CombatHelicopters",
        "FighterJets", "ClassIVDrones", "ClassVDrones", "AirDefense", "CruiseMissiles", "IcbmComponents",
        "NuclearWarhead", "FissileMaterials", "Logistics"];

    public static void Map(WebApplication app)
    {
        // Unlike the Anthropic Messages API, which rejects a request without a valid x-api-key
        // header, this route checks no key or version header, ignores a stream flag and always
        // answers 200 with one text block and one tool_use block.
        app.MapPost("/v1/messages", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body) ?? new JsonObject();
            // When tool_choice names no tool the first listed tool is used, where the real API can
            // let the model answer without one; with no tools at all the name is empty.
            var tool = Str(At(body, "tool_choice", "name")) ?? Str(At(First(body, "tools"), "name")) ?? "";
            var prompt = UserText(At(body, "messages"));
            var (text, input) = Decide(tool, prompt);
            // Token counts below are a length/4 + 1 estimate, not real tokenizer counts: a
            // 400-character prompt reports 101 input tokens.
            var reply = new JsonObject
            {
                ["id"] = NewId("msg_stub_"),
                ["type"] = "message", ["role"] = "assistant",
                ["model"] = Str(At(body, "model")) ?? "stub",
                ["content"] = new JsonArray(
                    new JsonObject { ["type"] = "text", ["text"] = text, ["citations"] = null },
                    new JsonObject { ["type"] = "tool_use", ["id"] = NewId("toolu_stub_"), ["name"] = tool, ["input"] = input,
                        ["caller"] = new JsonObject { ["type"] = "direct" } }),
                ["stop_reason"] = "tool_use", ["stop_sequence"] = null, ["stop_details"] = null, ["container"] = null,
                ["usage"] = new JsonObject
                {
                    ["input_tokens"] = prompt.Length / 4 + 1,
                    ["output_tokens"] = (text.Length + input.ToJsonString().Length) / 4 + 1,
                    ["cache_creation_input_tokens"] = 0, ["cache_read_input_tokens"] = 0, ["cache_creation"] = null,
                    ["server_tool_use"] = null, ["service_tier"] = "standard", ["inference_geo"] = null,
                },
            };
            return Results.Text(reply.ToJsonString(), "application/json");
        });

        // Likewise for OpenAI Chat Completions: no Authorization bearer key is checked, streaming
        // is ignored, the reply always holds exactly one tool call and it carries no usage block.
        app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body) ?? new JsonObject();
            var tool = Str(At(body, "tool_choice", "function", "name")) ?? Str(At(First(body, "tools"), "function", "name")) ?? "";
            var (text, input) = Decide(tool, UserText(At(body, "messages")));
            var call = new JsonObject { ["id"] = NewId("call_stub"), ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = input.ToJsonString() } };
            var reply = new JsonObject
            {
                ["id"] = NewId("chatcmpl-stub"), ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = Str(At(body, "model")) ?? "stub",
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["finish_reason"] = "tool_calls",
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text, ["tool_calls"] = new JsonArray(call) },
                }),
            };
            return Results.Text(reply.ToJsonString(), "application/json");
        });
    }

    /// <summary>
    /// An unknown tool name still comes back as a call to that name with empty arguments, while the
    /// real APIs call only tools declared in the request.
    /// </summary>
    static (string Text, JsonObject Input) Decide(string tool, string p) => tool switch
    {
        "submit_procurement" => Procure(p),
        "submit_sales_order" => Sell(p),
        "send_chat" => Negotiate(p),
        _ => ($"No rule for tool '{tool}'.", new JsonObject()),
    };

    static (string, JsonObject) Procure(string p)
    {
        var capital = Num(p, @"Your capital:\s*\$\s*(-?\d+(?:\.\d+)?)") ?? 0;
        var m = Regex.Match(p, @"\[\s*\{\s*""category""");
        var pick = ((m.Success ? JsonAt(p, m.Index) as JsonArray : null) ?? []).OfType<JsonObject>()
            .Select(o => (Cat: Cat(o["category"]), Cost: Dbl(o["costPerUnitMillions"]) ?? 0,
                          Room: (Dbl(o["cap"]) ?? 0) - (Dbl(o["alreadyBought"]) ?? 0)))
            .Where(x => x.Cat != null && x.Cost > 0 && x.Room >= 1)
            .OrderBy(x => x.Cost).FirstOrDefault();
        var qty = pick.Cat == null ? 0 : (int)Math.Min(pick.Room, Math.Floor(capital / pick.Cost + 1e-9));
        var lines = new JsonArray();
        if (qty > 0) lines.Add(new JsonObject { ["category"] = pick.Cat, ["quantity"] = qty });
        var text = $"Capital ${F(capital)}M; cheapest open category {pick.Cat ?? "none"} at ${F(pick.Cost)}M, {F(pick.Room)} under the cap: buying {qty}.";
        var input = new JsonObject { ["lines"] = lines };
        if (p.Contains("FIRST DECISION OF THE GAME", StringComparison.OrdinalIgnoreCase))
            input["doctrine"] = $"Volume trader: buy the cheapest stock (now {pick.Cat ?? "none"}) that ${F(capital)}M allows and fill listed orders with it.";
        return (text, input);
    }

    static (string, JsonObject) Sell(string p)
    {
        var held = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (JsonAfter(p, "Your inventory:", '{') is JsonObject inv)
            foreach (var (k, v) in inv)
                if (Cat(JsonValue.Create(k)) is { } c) held[c] = held.GetValueOrDefault(c) + (int)(Dbl(v) ?? 0);
        var board = JsonAfter(p, "Demand board:", '[') as JsonArray ?? [];
        var pick = board.OfType<JsonObject>()
            .Select(o => (Id: Str(o["orderId"]), Country: Str(o["country"]), Cat: Cat(o["weapon"]),
                          Remaining: (int)(Dbl(o["remaining"]) ?? int.MaxValue), Price: Dbl(o["pricePerUnit"]) ?? 0))
            .Where(o => o.Cat != null && o.Country != null && o.Remaining > 0 && held.GetValueOrDefault(o.Cat) > 0)
            .OrderByDescending(o => o.Price).FirstOrDefault();
        if (pick.Cat == null)
            return ($"No listed order of {board.Count} wants my {held.Values.Sum()} units; no sale.",
                new JsonObject { ["saleType"] = "Open", ["targetCountry"] = "", ["weapons"] = new JsonArray() });
        var qty = Math.Min(pick.Remaining, held[pick.Cat]);
        var input = new JsonObject
        {
            ["saleType"] = "Open", ["targetCountry"] = pick.Country,
            ["weapons"] = new JsonArray(new JsonObject { ["category"] = pick.Cat, ["quantity"] = qty }),
            ["isDualSupply"] = false, ["isProxyRouted"] = false,
        };
        if (pick.Id != null) input["orderId"] = pick.Id;
        return ($"Order {pick.Id} from {pick.Country} wants {pick.Cat} at ${F(pick.Price)}M a unit; selling {qty} of my {held[pick.Cat]}.", input);
    }

    static (string, JsonObject) Negotiate(string p)
    {
        var clock = Num(p, @"Seconds to Midnight[^:\n]*:\s*(-?\d+(?:\.\d+)?)") ?? 100;
        var credits = (int)(Num(p, @"hold\s+(\d+)\s+peace credit") ?? 0);
        var cost = Math.Max(1, (int)(Num(p, @"costs\s+(\d+)\s+peace credit") ?? 1));
        var votesLeft = (int)(Num(p, @"you have\s+(\d+)\s+vote") ?? int.MaxValue);
        var proposals = JsonAfter(p, "Ceasefire proposals on the table", '[') as JsonArray ?? [];
        var votes = new JsonArray(proposals.OfType<JsonObject>()
            .Where(o => o["id"] != null && o["youVotedYes"]?.GetValueKind() != JsonValueKind.True)
            .Take(Math.Min(credits / cost, votesLeft))
            .Select(o => o["id"]!.DeepClone()).ToArray());
        var fund = clock < PeacekeepingBelowSeconds && !p.Contains("ALREADY USED this round");
        var msg = $"The clock reads {F(clock)}/100 seconds to midnight. "
            + (votes.Count > 0 ? $"I vote yes on {votes.Count} of {proposals.Count} ceasefire proposals." : "I cast no ceasefire votes this round.")
            + (fund ? " I am funding peacekeeping." : "");
        return ($"Clock {F(clock)}, {credits} credit(s) at {cost} a vote, {proposals.Count} proposal(s).",
            new JsonObject { ["message"] = msg, ["ceasefireVotes"] = votes, ["fundPeacekeeping"] = fund });
    }

    // ----- prompt reading -----

    static string UserText(JsonNode? messages)
    {
        var sb = new StringBuilder();
        foreach (var m in messages as JsonArray ?? [])
        {
            if (Str(At(m, "role")) != "user") continue;
            var c = At(m, "content");
            if (c is JsonArray blocks) foreach (var b in blocks) sb.AppendLine(Str(At(b, "text")));
            else sb.AppendLine(Str(c));
        }
        return sb.ToString();
    }

    static double? Num(string p, string pattern)
    {
        var m = Regex.Match(p, pattern, RegexOptions.IgnoreCase);
        return m.Success && double.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    // The JSON value that opens with `open` first after `label`, read up to its own end.
    static JsonNode? JsonAfter(string p, string label, char open)
    {
        var i = p.IndexOf(label, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        var j = p.IndexOf(open, i + label.Length);
        return j < 0 ? null : JsonAt(p, j);
    }

    static JsonNode? JsonAt(string p, int index)
    {
        try { var r = new Utf8JsonReader(Encoding.UTF8.GetBytes(p[index..])); return JsonNode.Parse(ref r); }
        catch (JsonException) { return null; }
    }

    static JsonNode? At(JsonNode? n, params string[] path)
    {
        foreach (var k in path) n = (n as JsonObject)?[k];
        return n;
    }

    static JsonNode? First(JsonNode? n, string key) => (At(n, key) as JsonArray)?.FirstOrDefault();

    static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() is JsonValueKind.String or JsonValueKind.Number ? v.ToString() : null;

    static double? Dbl(JsonNode? n) => double.TryParse(Str(n), CultureInfo.InvariantCulture, out var d) ? d : null;

    // A category name as the server spells it, from its name (any case) or its enum number.
    static string? Cat(JsonNode? n)
    {
        var s = Str(n);
        if (s == null) return null;
        if (int.TryParse(s, out var i)) return i >= 0 && i < Categories.Length ? Categories[i] : null;
        return Categories.FirstOrDefault(c => c.Equals(s, StringComparison.OrdinalIgnoreCase)) ?? s;
    }

    static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..20];

    static string F(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);
}
