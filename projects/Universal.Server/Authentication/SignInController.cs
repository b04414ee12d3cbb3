using System;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// The sign-in routes the code names: the login page the cookie challenge sends browsers to, the
/// form post that checks a user name and password through IFormsAuthenticationService and signs
/// in the cookie, the provider sign-ins (Windows, OpenID Connect, SAML2, WS-Federation and the
/// vendor account with its loopback), the error page that failed sign-ins are sent to, and
/// sign-out.
/// </summary>
[AllowAnonymous]
[ApiExplorerSettings(IgnoreApi = true)]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class SignInController : Controller
{
    private const string LoginErrorCookie = "login-error";

    private readonly IFormsAuthenticationService _formsAuthentication;
    private readonly IMemoryCache _cache;
    private readonly IConfiguration _configuration;

    public SignInController(IFormsAuthenticationService formsAuthentication, IMemoryCache cache, IConfiguration configuration)
    {
        _formsAuthentication = formsAuthentication;
        _cache = cache;
        _configuration = configuration;
    }

    [HttpGet("/login")]
    public IActionResult Login(string returnUrl = null)
    {
        var error = Request.Cookies[LoginErrorCookie];
        if (error != null)
        {
            Response.Cookies.Delete(LoginErrorCookie);
        }

        return Page("Log in", (error == null ? "" : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>") +
            $"<form method=\"post\" action=\"{Url.Content("~/api/v1/signin/form")}\">" +
            $"<input type=\"hidden\" name=\"returnUrl\" value=\"{WebUtility.HtmlEncode(returnUrl ?? "")}\" />" +
            "<label>User name <input name=\"username\" autocomplete=\"username\" autofocus /></label>" +
            "<label>Password <input name=\"password\" type=\"password\" autocomplete=\"current-password\" /></label>" +
            "<button type=\"submit\">Log in</button></form>");
    }

    [HttpPost("/api/v1/signin/form")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> SignInForm([FromForm] string username, [FromForm] string password, [FromForm] string returnUrl = null)
    {
        var result = await _formsAuthentication.AuthenticateAsync(new Credential { UserName = username, Password = password });
        if (result == null || !result.Success)
        {
            var message = result?.Expired == true ? "Your password has expired." : string.IsNullOrEmpty(result?.ErrorMessage) ? "Bad username or password" : result.ErrorMessage;
            Response.Cookies.Append(LoginErrorCookie, message, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax });
            return Redirect(Url.Content("~/login") + "?returnUrl=" + Uri.EscapeDataString(returnUrl ?? ""));
        }

        var principal = await _formsAuthentication.Authorize(result);
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
        return Redirect(LocalReturnUrl(returnUrl));
    }

    /// <summary>
    /// Sends the browser to the provider's sign-in. The vendor account comes back here a second
    /// time with the id its callback cached the signed-in principal under (it may arrive on
    /// another port than the callback, so the cookie is signed in again on this one).
    /// </summary>
    [HttpGet("/api/v1/signin/{provider}")]
    public async Task<IActionResult> SignInProvider(string provider, string returnUrl = null, string id = null)
    {
        returnUrl = LocalReturnUrl(returnUrl);
        switch (provider.ToLowerInvariant())
        {
            case "windows":
                return await SignInWindowsAsync(returnUrl);
            case "openidconnect":
                return Challenge(new AuthenticationProperties { RedirectUri = returnUrl, Items = { ["PSUReturnUrl"] = returnUrl } }, "OpenIdConnect");
            case "saml2":
                return Challenge(new AuthenticationProperties { RedirectUri = returnUrl, Items = { ["PSUReturnUrl"] = returnUrl } }, "Saml2");
            case "wsfederation":
                return Challenge(new AuthenticationProperties { RedirectUri = returnUrl, Items = { ["PSUReturnUrl"] = returnUrl } }, "WsFederation");
            case "daldevel":
                if (id != null)
                {
                    var key = DaldevelAuthenticationMethod.AuthIdPrefix + id;
                    if (!_cache.TryGetValue(key, out ClaimsPrincipal principal) || principal == null)
                    {
                        return Redirect(LoginError("The account sign-in has expired or was not completed."));
                    }

                    _cache.Remove(key);
                    await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
                    return Redirect(returnUrl);
                }

                var absoluteReturnUrl = $"{Request.Scheme}://{Request.Host}{returnUrl}";
                return Challenge(new AuthenticationProperties
                {
                    RedirectUri = returnUrl,
                    Items =
                    {
                        ["PSUReturnUrl"] = absoluteReturnUrl,
                        [DaldevelAuthenticationMethod.DevoAuthProperty] = Guid.NewGuid().ToString("N")
                    }
                }, DaldevelAuthenticationMethod.AuthenticationScheme);
            default:
                return NotFound();
        }
    }

    /// <summary>
    /// Windows sign-in: negotiates on this route; once the user is known, the Windows cookie
    /// tells the scheme provider to use Negotiate for the following requests.
    /// </summary>
    private async Task<IActionResult> SignInWindowsAsync(string returnUrl)
    {
        var scheme = PowerShellUniversal.Utilities.IISUtils.RunningInIis() ? "Windows" : "Negotiate";
        var result = await HttpContext.AuthenticateAsync(scheme);
        if (!result.Succeeded)
        {
            return Challenge(scheme);
        }

        var basePath = _configuration["Kestrel:BasePath"];
        Response.Cookies.Append(WindowsAuthenticationUtilities.GetCookieName(basePath, _configuration["Kestrel:CookiePrefix"]), "true",
            new CookieOptions { HttpOnly = true, Path = string.IsNullOrEmpty(basePath) ? "/" : basePath });
        return Redirect(returnUrl);
    }

    [HttpGet("/login-error")]
    [HttpGet("/failed-login")]
    public IActionResult LoginErrorPage([FromQuery(Name = "error_id")] string errorId = null)
    {
        var message = errorId != null && _cache.TryGetValue(errorId, out string cached) ? cached : "Sign-in failed.";
        return Page("Sign-in failed", $"<p class=\"error\">{WebUtility.HtmlEncode(message)}</p><p><a href=\"{Url.Content("~/login")}\">Log in</a></p>");
    }

    [HttpGet("/api/v1/signout")]
    [HttpPost("/api/v1/signout")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> SignOutUser()
    {
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return Redirect(Url.Content("~/login"));
    }

    private string LoginError(string message)
    {
        var errorId = Guid.NewGuid().ToString();
        _cache.Set(errorId, message, TimeSpan.FromMinutes(30));
        return Url.Content("~/login-error") + "?error_id=" + errorId;
    }

    private string LocalReturnUrl(string returnUrl) => !string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl) ? returnUrl : Url.Content("~/");

    private ContentResult Page(string title, string body) => Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title>" +
        "<style>body{font-family:sans-serif;max-width:22em;margin:4em auto}label,input,button{display:block;width:100%;margin:.4em 0}.error{color:#b00}</style>" +
        $"</head><body><h1>{title}</h1>{body}</body></html>", "text/html");
}
