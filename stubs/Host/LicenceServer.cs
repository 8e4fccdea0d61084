// Stand-in for the plug-in maker's licence server: it refuses every request, so no serial number is
// confirmed and no trial is renewed. The host maps it under /licence; the plug-in finds it through the
// "LicenceServer:Url" setting of appsettings.json.
namespace Host;

public static class LicenceServer
{
    public static void MapLicenceServer(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost("/licence/{action}", (string action) =>
            Results.Json(new { confirmed = false, error = $"The licence server refused the request ({action})." }, statusCode: StatusCodes.Status403Forbidden));
    }
}
