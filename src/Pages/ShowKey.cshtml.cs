/*
 * Displays a newly created data source's pairing key, taken from the id in the redirect from
 * Create.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.ComponentModel.DataAnnotations;

namespace Taxation.Gateway.Agent.Pages
{
    [BindProperties]
    public class ShowKeyModel : Microsoft.AspNetCore.Mvc.RazorPages.PageModel
    {
        [Display(Name = "Pairing Key")]
        public Guid PairingKey { get; set; }

        public IActionResult OnGet(Guid id)
        {
            PairingKey = id;
            return Page();
        }
    }
}
