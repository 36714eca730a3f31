/*
 * Holds an error code and its description for display, each labelled through Display.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BranoLin.Client.ViewModels.Shared;

public class ErrorViewModel
{
	[Display(Name = "Error")]
	public String? Error { get; set; }

	[Display(Name = "Description")]
	public String? ErrorDescription { get; set; }
}
