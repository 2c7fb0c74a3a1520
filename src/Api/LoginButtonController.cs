using MediaBrowser.Controller.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Registration.Branding;
using Registration.Flow;
using Registration.Localization;

namespace Registration.Api;

/// <summary>
/// The sign-up link on the server's login screen, gated to admins.
/// </summary>
[ApiController]
[Route("Registration")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LoginButtonController : ControllerBase
{
    private readonly IServerConfigurationManager _config;
    private readonly ILogger<LoginButtonController> _logger;

    public LoginButtonController(IServerConfigurationManager config, ILogger<LoginButtonController> logger)
    {
        this._config = config;
        this._logger = logger;
    }

    /// <summary>Adds or removes the link; Done is 1 when the login text changed.</summary>
    [HttpPost("LoginButton")]
    public ActionResult PostSetLoginButton([FromBody] SetLoginButton request)
    {
        request ??= new SetLoginButton();
        bool changed = LoginLink.Apply(this._config, request.Enable, RegistrationManager.Settings, english: Localizer.ServerLanguage == "en", this._logger);
        return new ActionResult { Done = changed ? 1 : 0 };
    }

    /// <summary>The sign-up page's address, in Text.</summary>
    [HttpGet("LoginButton")]
    public ActionResult GetGetLoginButton([FromQuery] GetLoginButton request)
    {
        return new ActionResult { Text = LoginLink.PageUrl(RegistrationManager.Settings, this.Request) };
    }
}
