/*
 * Carries the application name and requested scope for an authorization view, with Display
 * attributes giving their labels.
 */
using System;
using System.ComponentModel.DataAnnotations;

using static OpenIddict.Abstractions.OpenIddictConstants;

namespace BranoLin.Client.ViewModels.Authorization;

public class AuthorizeViewModel
{
        [Display(Name = "Application")]
        public String? ApplicationName { get; set; }

        [Display(Name = "Scope")]
        public String? Scope { get; set; }
}
