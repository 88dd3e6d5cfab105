/*
 * Prepends the given prefix and a slash to every attribute route template on a controller's
 * selectors; selectors without an attribute route are left without one.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace PrintSharp.Conventions;

public class ApiRoutePrefixConvention(string prefix) : IControllerModelConvention
{
    private readonly string _prefix = prefix;

    public void Apply(ControllerModel controller)
    {
        foreach (SelectorModel selector in controller.Selectors)
        {
            if (selector.AttributeRouteModel is not null)
            {
                // For example, prefix "api" and template "print" give "api/print".
                selector.AttributeRouteModel = new AttributeRouteModel
                {
                    Template = _prefix + "/" + selector.AttributeRouteModel.Template,
                };
            }
        }
    }
}
