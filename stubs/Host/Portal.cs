// Stand-in for the licence portal: billing answers unpaid, and the licence server always refuses.
using System.Text.Json.Nodes;

namespace Host;

/// <summary>The portal's API, mapped by the host under /portal.</summary>
public static class Portal
{
    private static readonly string[] LicenceCalls = ["activate", "check", "deactivate", "claim", "update", "rollback"];

    public static void MapPortal(this RouteGroupBuilder portal)
    {
        portal.MapPost("/api/trial", (JsonObject body, HttpRequest request) => Billing(body, "plan", request));
        portal.MapPost("/api/checkout", (JsonObject body, HttpRequest request) => Billing(body, "kind", request));
        foreach (string call in LicenceCalls)
        {
            portal.MapPost("/api/" + call, () => Results.Json(
                new JsonObject { ["message"] = $"The licence server refused {call}: this stand-in grants no licence." },
                statusCode: StatusCodes.Status403Forbidden));
        }

        portal.MapGet("/checkout/{id}", (string id) => Results.Content(
            $"<p>Checkout {id} is not paid: this stand-in takes no payment.</p>", "text/html"));
    }

    // Checks the email and the plan, then opens an unpaid checkout with its claim token.
    private static IResult Billing(JsonObject body, string planField, HttpRequest request)
    {
        var errors = new JsonObject();
        string[] email = ((string?)body["email"] ?? string.Empty).Split('@');
        if (email.Length != 2 || email[0].Length == 0 || !email[1].Trim('.').Contains('.'))
        {
            errors["email"] = new JsonArray("The email address is not valid.");
        }

        if ((string?)body[planField] is not ("monthly" or "yearly"))
        {
            errors[planField] = new JsonArray($"The {planField} must be monthly or yearly.");
        }

        if (errors.Count > 0)
        {
            return Results.Json(
                new JsonObject { ["message"] = "The request is not valid.", ["errors"] = errors },
                statusCode: StatusCodes.Status422UnprocessableEntity);
        }

        string id = Guid.NewGuid().ToString("N");
        return Results.Json(
            new JsonObject
            {
                ["status"] = "pending",
                ["checkout_url"] = $"{request.Scheme}://{request.Host}/portal/checkout/{id}",
                ["claim_token"] = Guid.NewGuid().ToString("N"),
            },
            statusCode: StatusCodes.Status201Created);
    }
}
