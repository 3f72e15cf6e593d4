// Stand-in for the Rentator portal: credits, provider keys and the generation-model catalogue.
// Every account starts with no credits. A reservation costs one credit per unit the request states
// (Units, else DurationSeconds, else OutputCount, else one per started 1,000 input characters or
// tokens, else 1), rounded up, and is refused with 402 Payment Required when the balance is short.
// Finalizing a succeeded reservation charges the actual credits (the reserved ones when none are
// given) and gives back the rest; a failed one gives back all.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Rentator.Portal.StandIn;

public sealed partial class PortalStandIn
{
    private readonly Dictionary<Guid, Reservation> _reservations = [];
    private readonly Dictionary<string, Guid> _reservationsByIdempotencyKey = new(StringComparer.Ordinal);
    private readonly Dictionary<string, object> _providerCredentials = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JsonObject> _generationModels = new(StringComparer.OrdinalIgnoreCase);
    private int _generationConfigurationRevision;
    private DateTimeOffset _generationConfigurationUpdatedAtUtc = DateTimeOffset.UtcNow;

    /// <summary>Portal side: sets the account's credit balance (creating the account if needed).</summary>
    public void SetCredits(string email, int balanceCredits)
    {
        lock (_gate)
        {
            var account = GetOrCreateAccount(email);
            account.BalanceCredits = balanceCredits;
            account.CreditsUpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Portal side: an administrator stores a provider's keys for desktop clients.</summary>
    public void SetProviderCredential(string providerId, string displayName, bool isEnabled, IReadOnlyDictionary<string, string> secrets)
    {
        lock (_gate)
        {
            _providerCredentials[providerId] = new { providerId, displayName, isEnabled, updatedAtUtc = DateTimeOffset.UtcNow, secrets };
        }
    }

    /// <summary>
    /// Portal side: an administrator adds or replaces a generation model (keyed by its "id");
    /// each change raises the configuration revision.
    /// </summary>
    public void SetGenerationModel(JsonObject model)
    {
        lock (_gate)
        {
            _generationModels[model["id"]!.GetValue<string>()] = model;
            _generationConfigurationRevision++;
            _generationConfigurationUpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    private void MapCredits(WebApplication app)
    {
        app.MapGet("/api/desktop/provider-credentials", (HttpContext context) =>
        {
            lock (_gate)
            {
                return Authenticate(context) is null
                    ? Error(StatusCodes.Status401Unauthorized, "The access token is not valid.")
                    : Json(new { syncedAtUtc = DateTimeOffset.UtcNow, providers = _providerCredentials.Values.ToList() });
            }
        });

        app.MapGet("/api/desktop/generation-configuration", (HttpContext context) =>
        {
            lock (_gate)
            {
                return Authenticate(context) is null
                    ? Error(StatusCodes.Status401Unauthorized, "The access token is not valid.")
                    : Json(new
                    {
                        revision = _generationConfigurationRevision,
                        updatedAtUtc = _generationConfigurationUpdatedAtUtc,
                        models = _generationModels.Values.Select(model => model.DeepClone()).ToList(),
                    });
            }
        });

        app.MapGet("/api/desktop/credits/me", (HttpContext context) =>
        {
            lock (_gate)
            {
                return Authenticate(context) is not { } account
                    ? Error(StatusCodes.Status401Unauthorized, "The access token is not valid.")
                    : Json(new { balanceCredits = account.BalanceCredits, defaultGrantCredits = 0, updatedAtUtc = account.CreditsUpdatedAtUtc });
            }
        });

        app.MapPost("/api/desktop/credits/reservations", async context =>
        {
            var body = await ReadBodyAsync(context);
            IResult result;
            lock (_gate)
                result = Reserve(context, body);
            await result.ExecuteAsync(context);
        });

        app.MapPost("/api/desktop/credits/reservations/{operationId:guid}/finalize", async (Guid operationId, HttpContext context) =>
        {
            var body = await ReadBodyAsync(context);
            IResult result;
            lock (_gate)
                result = Finalize(context, operationId, body);
            await result.ExecuteAsync(context);
        });
    }

    private IResult Reserve(HttpContext context, JsonObject body)
    {
        if (Authenticate(context) is not { } account)
            return Error(StatusCodes.Status401Unauthorized, "The access token is not valid.");
        var providerId = Text(body, "providerId");
        var operation = Text(body, "operation");
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(operation))
            return Error(StatusCodes.Status400BadRequest, "providerId and operation are required.");

        var idempotencyKey = Text(body, "idempotencyKey");
        if (idempotencyKey is not null && _reservationsByIdempotencyKey.TryGetValue(account.Email + "|" + idempotencyKey, out var existingId))
            return Json(_reservations[existingId].ToJson(account));

        var (units, unitKind, calculation) = CountUnits(body);
        var credits = (int)Math.Ceiling(units);
        if (credits > account.BalanceCredits)
            return Error(StatusCodes.Status402PaymentRequired,
                $"Not enough credits: this generation needs {credits} and the balance is {account.BalanceCredits}.");

        account.BalanceCredits -= credits;
        account.CreditsUpdatedAtUtc = DateTimeOffset.UtcNow;
        var reservation = new Reservation(Guid.NewGuid(), account.Email, credits, providerId, operation, Text(body, "model") ?? "",
            Text(body, "unitKind") ?? unitKind, units, calculation);
        _reservations[reservation.OperationId] = reservation;
        if (idempotencyKey is not null)
            _reservationsByIdempotencyKey[account.Email + "|" + idempotencyKey] = reservation.OperationId;
        return Json(reservation.ToJson(account));
    }

    private IResult Finalize(HttpContext context, Guid operationId, JsonObject body)
    {
        if (Authenticate(context) is not { } account)
            return Error(StatusCodes.Status401Unauthorized, "The access token is not valid.");
        if (!_reservations.TryGetValue(operationId, out var reservation) || reservation.Email != account.Email)
            return Error(StatusCodes.Status404NotFound, "Reservation not found.");
        if (reservation.Status != "Reserved")
            return Error(StatusCodes.Status409Conflict, $"This reservation is already {reservation.Status.ToLowerInvariant()}.");

        var succeeded = body["succeeded"]?.GetValueKind() == JsonValueKind.True;
        var actual = succeeded
            ? Math.Max(0, body["actualCredits"]?.GetValueKind() == JsonValueKind.Number ? body["actualCredits"]!.GetValue<int>() : reservation.ReservedCredits)
            : 0;
        // The difference is settled against the balance: unused credits come back, extra ones are
        // charged.
        var adjustment = reservation.ReservedCredits - actual;
        account.BalanceCredits += adjustment;
        account.CreditsUpdatedAtUtc = DateTimeOffset.UtcNow;
        reservation.Status = succeeded ? "Finalized" : "Refunded";
        return Json(new
        {
            operationId,
            status = reservation.Status,
            reservedCredits = reservation.ReservedCredits,
            actualCredits = actual,
            adjustmentCredits = adjustment,
            balanceCredits = account.BalanceCredits,
        });
    }

    private static (decimal Units, string UnitKind, string Calculation) CountUnits(JsonObject body)
    {
        static decimal? Number(JsonObject body, string name) =>
            body[name]?.GetValueKind() == JsonValueKind.Number ? body[name]!.GetValue<decimal>() : null;

        if (Number(body, "units") is { } units)
            return (units, "unit", $"{units} unit(s) x 1 credit");
        if (Number(body, "durationSeconds") is { } seconds)
            return (seconds, "second", $"{seconds} second(s) x 1 credit");
        if (Number(body, "outputCount") is { } outputs)
            return (outputs, "output", $"{outputs} output(s) x 1 credit");
        if (Number(body, "inputCharacters") is { } characters)
            return (Math.Ceiling(characters / 1000m), "1k-characters", $"{characters} character(s), 1 credit per started 1,000");
        if (Number(body, "maxTokens") is { } tokens)
            return (Math.Ceiling(tokens / 1000m), "1k-tokens", $"{tokens} token(s), 1 credit per started 1,000");
        return (1, "request", "1 request x 1 credit");
    }

    private sealed class Reservation(Guid operationId, string email, int reservedCredits, string providerId, string operation,
        string model, string unitKind, decimal units, string calculation)
    {
        public Guid OperationId { get; } = operationId;
        public string Email { get; } = email;
        public int ReservedCredits { get; } = reservedCredits;
        public string Status { get; set; } = "Reserved";

        public object ToJson(Account account) => new
        {
            operationId = OperationId,
            status = Status,
            reservedCredits = ReservedCredits,
            balanceCredits = account.BalanceCredits,
            providerId,
            operation,
            model,
            unitKind,
            units,
            calculation,
        };
    }
}
