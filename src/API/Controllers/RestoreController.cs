/*
 * Serves the v1.0/restore endpoints through a single RestoreManager that the controller constructs
 * itself. The endpoints list, add and delete a restore's inclusion and exclusion files, fetch a
 * restore or its completed report, and accept a report. ActionRequested starts or cancels a
 * restore, while the queued, preparing and inprogress routes each record one RestoreState. Every
 * action requires a valid login ticket.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using API.Controllers;

using log4net;

using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Services.Errors;
using Dorrevio.Net.ViewModels.Restore;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Dorrevio.Net.Managers.Authorization;
using System.Reflection.Metadata;

using ObjectResult = api.Results.ObjectResult;

namespace api.Controllers
{
   [Route("v1.0/restore")]
   [ApiController]
   public class RestoreController : DorrevioControllerBase
   {
      private readonly ILog _log;

      /// <summary>
      /// Created in the constructor, so each controller instance gets its own RestoreManager rather
      /// than one supplied by dependency injection.
      /// </summary>
      private readonly RestoreManager _mgr;

      public RestoreController()
      {
         _log = LogManager.GetLogger(typeof(RestoreController));
         _mgr = new RestoreManager();
      }

      [RequiresValidLoginTicket(true)]
      [HttpPut("files")]
      public ActionResult CreateRestoreFile(RestoreFileViewModel rfvm)
      {
         using (new ScopeLog())
         {
            RestoreFile rf = (RestoreFile)rfvm;
            _mgr.CreateRestoreFile(rf);
            // The reply is the full file list of the parent restore, not only the file that was
            // just created.
            return GetRestoreFiles(rfvm.ParentId);
         }
      }

      [RequiresValidLoginTicket(true)]
      [HttpGet("files/{restoreId}")]
      public ActionResult GetRestoreFiles(int restoreId)
      {
         using (new ScopeLog())
         {
            List<RestoreFile> files = _mgr.GetRestoreFilesForRestore(restoreId, FileEnum.InclusionFile);
            List<RestoreFile> exclusions = _mgr.GetRestoreFilesForRestore(restoreId, FileEnum.ExclusionFile);
            // Inclusions come first, then exclusions. A null result from either query is skipped,
            // so a restore with no files returns an empty list.
            List<RestoreFile> restoreFiles = new List<RestoreFile>();
            if (files != null) restoreFiles.AddRange(files);
            if (exclusions != null) restoreFiles.AddRange(exclusions);
            return new ObjectResult(restoreFiles);
         }
      }

      [RequiresValidLoginTicket(true)]
      [HttpDelete("files/{restoreFileID}")]
      public ActionResult DeleteRestoreFile(int restoreFileID)
      {
         _mgr.DeleteRestoreFile(restoreFileID);
         return NoContent();
      }

      [RequiresValidLoginTicket(true)]
      [HttpPut("report")]
      public ActionResult AddRestoreReport(RestoreReportViewModel rsvm)
      {
         // Only RestoreReportDetails is passed on, and the second argument is always null here.
         _mgr.CompleteRestore(rsvm.RestoreReportDetails, null);
         return NoContent();
      }

      [RequiresValidLoginTicket(true)]
      [HttpGet("report/{restoreId}")]
      public ActionResult GetCompletedRestoreReport(int restoreId)
      {
         RestoreReport report = _mgr.GetCompletedRestoreReport(restoreId);
         if (report != null)
         {
            return new ObjectResult((ShowRestoreReportViewModel)report);
         }
         else
         {
            // A missing report is answered with 403 rather than 404.
            return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.FORBIDDEN);
         }
      }

      [RequiresValidLoginTicket(true)]
      [HttpGet("{restoreId}")]
      public ActionResult GetRestore(int restoreID)
      {
         // isRemote is true when the restore's source datacenter differs from the datacenter this
         // service runs in. The restore is then fetched as remote.
         bool isRemote = (_mgr.GetRestoreSourceDatacenter(restoreID) != DorrevioUtil.GetWhereAmI());
         Restore restore = _mgr.GetRestore(restoreID, isRemote);

         return new ObjectResult((RestoreViewModel)restore); 
      }

      [RequiresValidLoginTicket(true)]
      [HttpPost("action-requested")]
      public ActionResult ActionRequested([FromForm] RestoreActionRequestViewModel viewModel)
      {
         if (!ModelState.IsValid)
         {
            return Return400WithValidationMessages();
         }

         // Enum.Parse matches names case-sensitively and also accepts numeric strings. For
         // example, "Start" maps to RestoreAction.Start. A number that matches neither case below
         // falls through to the final 400.
         RestoreAction action = (RestoreAction)Enum.Parse(typeof(RestoreAction), viewModel.Action);

         switch (action)
         {
            case RestoreAction.Start:
               try
               {
                  _mgr.StartRestore(viewModel.Id, viewModel.EncryptedPassword);
               }
               catch (DorrevioException ex)
               {
                  return Return400WithValidationMessages(ex.Message);
               }

               return NoContent();
            case RestoreAction.Cancel:
               _mgr.StopRestore(viewModel.Id);
               return NoContent();
         }

         return StatusCode((int)HttpStatusCode.BadRequest, APIErrors.BAD_REQUEST);
      }

      [RequiresValidLoginTicket(true)]
      [HttpPost("queued")]
      public ActionResult Queued(RestoreViewModel viewModel)
      {
         // This route and the two below differ only in the state they record. Only RestoreId is
         // read from the body.
         _mgr.UpdateRestoreState(viewModel.RestoreId, RestoreState.Queued);
         return NoContent();
      }

      [RequiresValidLoginTicket(true)]
      [HttpPost("preparing")]
      public ActionResult Preparing(RestoreViewModel viewModel)
      {
         _mgr.UpdateRestoreState(viewModel.RestoreId, RestoreState.Preparing);
         return NoContent();
      }

      [RequiresValidLoginTicket(true)]
      [HttpPost("inprogress")]
      public ActionResult InProgress(RestoreViewModel viewModel)
      {
         _mgr.UpdateRestoreState(viewModel.RestoreId, RestoreState.InProgress);
         return NoContent();
      }
   }
}
