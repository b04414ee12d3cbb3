// Stand-in for the vendor's licence server (trial and account licences), which no machine here
// can reach. It always refuses: every request gets 403 with the reason, and no key is ever issued.
// Run: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5890
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
app.MapFallback(context =>
{
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    return context.Response.WriteAsync($"Refused: this licence server issues no licences ({context.Request.Method} {context.Request.Path}).");
});
app.Run();
