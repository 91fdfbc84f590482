using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Taxation.Gateway.Agent.Pages
{
    /// <summary>
    /// Runs the registered FluentValidation validator of each property that a page binds, so that
    /// its failures land in ModelState under the property's prefix. Nested models are left to the
    /// validator of the bound property, so each failure is added once.
    /// </summary>
    public class FluentValidationModelValidatorProvider : IModelValidatorProvider
    {
        public void CreateValidators(ModelValidatorProviderContext context)
        {
            Type containerType = context.ModelMetadata.ContainerType;
            if (containerType != null && !typeof(PageModel).IsAssignableFrom(containerType))
            {
                return;
            }

            context.Results.Add(new ValidatorItem
            {
                Validator = new FluentModelValidator(typeof(IValidator<>).MakeGenericType(context.ModelMetadata.ModelType)),
                IsReusable = true
            });
        }

        private class FluentModelValidator : IModelValidator
        {
            private readonly Type validatorType;

            public FluentModelValidator(Type validatorType)
            {
                this.validatorType = validatorType;
            }

            public IEnumerable<ModelValidationResult> Validate(ModelValidationContext context)
            {
                if (context.Model == null || !(context.ActionContext.HttpContext.RequestServices.GetService(this.validatorType) is IValidator validator))
                {
                    return Enumerable.Empty<ModelValidationResult>();
                }

                return validator.Validate(new ValidationContext<object>(context.Model)).Errors
                    .Select(failure => new ModelValidationResult(failure.PropertyName, failure.ErrorMessage))
                    .ToList();
            }
        }
    }
}
