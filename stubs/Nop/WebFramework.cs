// Stand-in for nopCommerce, the host program (not served by NuGet): the web framework's base
// classes for controllers, view components and validators.

using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Controllers
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }

    public abstract class BasePaymentController : Controller
    {
        /// <summary>The answer to a customer who lacks the permission a page asks for.</summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(StatusCodes.Status403Forbidden);
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Marks an admin action. The stand-in host has no admin sign-in; the actions check their own
    /// permission through IPermissionService.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel>
    {
    }

    public static class ValidatorExtensions
    {
        /// <summary>Uses the text of a localized resource lookup as the rule's message.</summary>
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(
            this IRuleBuilderOptions<T, TProperty> rule, Task<string> message) =>
            rule.WithMessage(_ => message.GetAwaiter().GetResult());
    }
}
