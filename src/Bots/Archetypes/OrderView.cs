/*
 * Pairs a country order with its unfilled unit count, which bots cap sale quantities against.
 */
using ArmsFair.Shared.Models;

namespace ArmsFair.Server.Bots.Archetypes;

public readonly record struct OrderView(CountryOrder Order, int Remaining);
