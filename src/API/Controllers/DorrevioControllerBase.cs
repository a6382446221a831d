/*
 * Base controller whose helpers turn validation errors into a 400 response with the messages in
 * its body. Return400WithValidationResults joins the result messages and passes them to the string
 * overload. That overload falls back to the parameterless one when the text is null or empty. The
 * parameterless overload reads ModelState through GetValidationMessages and gives
 * HttpStatusCodeWithBodyResult the prefixed text as both body message and reason phrase.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using Dorrevio.Net.Models;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Validation;
using API.Results;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace API.Controllers
{
    [LogWebRequest(true)]
    [HandleJsonException]
    public abstract class DorrevioControllerBase : Controller
    {
        /// <summary>
        /// Get validation messages
        /// </summary>
        /// <returns>Returns messages</returns>
        public string GetValidationMessages()
        {
            // Collects messages from every ModelState entry, skipping null ones, joined by a bare
            // comma; returns an empty string when there are none.
            return string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
        }

        /// <summary>
        /// Return BadRequest with validation messages.
        /// </summary>
        /// <returns>Action result.</returns>
        public ActionResult Return400WithValidationMessages()
        {
            using(var scopedTrack = new ScopeLog())
            {
                // The same prefixed text is used both as the JSON body message and as the reason
                // phrase.
                return new HttpStatusCodeWithBodyResult(400, ValidationMessages.ValidationErrorMessageResult + GetValidationMessages(), ValidationMessages.ValidationErrorMessageResult + GetValidationMessages());
            }

        }

        public ActionResult Return400WithValidationMessages(string validationMessage)
        {
            using (var scopedTrack = new ScopeLog())
            {
                // A null or empty message falls back to the ModelState messages.
                if (!String.IsNullOrEmpty(validationMessage))
                {
                    return new HttpStatusCodeWithBodyResult(400, validationMessage, validationMessage);
                }
                else
                {
                    return Return400WithValidationMessages();
                }
            }
        }


        public ActionResult Return400WithValidationResults(ICollection<System.ComponentModel.DataAnnotations.ValidationResult> results)
        {
            if (results.Count() > 0)
            {
                // Two results "A is required" and "B too long" give "A is required,B too long"; a
                // single result with a null message gives an empty string, which then falls back
                // to ModelState.
                string errorMessage = string.Join(",", results.Select(x => x.ErrorMessage).ToList());
                return Return400WithValidationMessages(errorMessage);
            }
            else
            {
                return Return400WithValidationMessages();
            }
        }
    }
}
