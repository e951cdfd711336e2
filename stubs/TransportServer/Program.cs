// Stand-in of the cloud transport API on loopback: it hands out tokens for one API login, takes
// delivery-close commands and reports their state. The real service then commands the POS
// terminals; this one only records and prints the close.
using System.Collections.Concurrent;

namespace TransportServer
{
    public record TokenRequest(string ApiLogin);
    public record CloseRequest(Guid OrganizationId, Guid OrderId);
    public record StatusRequest(Guid OrganizationId, Guid CorrelationId);

    public static class TransportApi
    {
        /// <summary>Delivery ids closed so far, in order.</summary>
        public static readonly ConcurrentQueue<Guid> ClosedDeliveries = new ConcurrentQueue<Guid>();

        public static void Main(string[] args) =>
            Build(args.Length > 0 ? args[0] : "http://127.0.0.1:5200", "front-host-login").Run();

        public static WebApplication Build(string url, string apiLogin)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            var tokens = new ConcurrentDictionary<string, bool>();
            var commands = new ConcurrentDictionary<Guid, Guid>();

            bool Authorized(HttpRequest request) =>
                tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

            app.MapPost("/api/1/access_token", (TokenRequest body) =>
            {
                if (body.ApiLogin != apiLogin)
                {
                    return Results.Json(new { errorDescription = $"Login {body.ApiLogin} is not authorized." }, statusCode: 401);
                }
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = true;
                return Results.Json(new { correlationId = Guid.NewGuid(), token });
            });

            app.MapPost("/api/1/deliveries/close", (CloseRequest body, HttpRequest request) =>
            {
                if (!Authorized(request))
                {
                    return Results.Json(new { errorDescription = "Unauthorized" }, statusCode: 401);
                }
                var correlationId = Guid.NewGuid();
                commands[correlationId] = body.OrderId;
                ClosedDeliveries.Enqueue(body.OrderId);
                Console.WriteLine($"Delivery {body.OrderId} of organization {body.OrganizationId} closed ({correlationId})");
                return Results.Json(new { correlationId });
            });

            // Any correlation id this process issued answers Success at once, and any other id
            // answers Error; the real service can first answer InProgress while the command is
            // still being carried out.
            app.MapPost("/api/1/commands/status", (StatusRequest body, HttpRequest request) =>
                !Authorized(request) ? Results.Json(new { errorDescription = "Unauthorized" }, statusCode: 401)
                : commands.ContainsKey(body.CorrelationId) ? Results.Json(new { state = "Success" })
                : Results.Json(new { state = "Error", exception = new { message = $"Command {body.CorrelationId} is not found." } }));
            return app;
        }
    }
}
