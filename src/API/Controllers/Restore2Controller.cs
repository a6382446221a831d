/*
 * Creates a restore from a posted Restore2ViewModel. It looks up the named backup and copies the
 * backup's source machine and configuration onto the request. IRestore2Manager then sets the
 * restore up and persists it with optional file inclusions and exclusions. A failure at any of
 * these stages returns a 400 built from GetValidationMessages. On success the created restore is
 * returned as a view model, filled in with details taken from the backup.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using log4net;
using API.Controllers;

using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.ViewModels.Restore;
using Dorrevio.Net.ViewModels.BackupsAndRestores;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models.BackupsAndRestores;

using ObjectResult = api.Results.ObjectResult;

namespace api.Controllers
{
   [Route("v1.0/restore2")]
   [ApiController]
   public class Restore2Controller : DorrevioControllerBase
   {
      private static readonly ILog _log = LogManager.GetLogger(typeof(Restore2Controller));
      private readonly IRestore2Manager _restoreManager;
      private readonly IAuthorizationManager _authorizationManager;

      public Restore2Controller(IRestore2Manager restoreManager, IAuthorizationManager authorizationManager)
      {
         _restoreManager = restoreManager;
         _authorizationManager = authorizationManager;
      }

      [RequiresValidLoginTicket(true)]
      [HttpPost]
      public ActionResult CreateRestore(Restore2ViewModel restore)
      {
         using (new ScopeLog())
         {
            if (!ModelState.IsValid)
               return Return400WithValidationMessages(GetValidationMessages());

            // A new BackupManager is built for each request around the injected authorization
            // manager. The lookup on the next line uses BackupDatacenter as posted, before the
            // null default further down is applied.
            BackupManager backupMgr = new BackupManager(_authorizationManager);
            Backup backup = backupMgr.GetBackup(restore.BackupId, restore.BackupDatacenter);
            if (backup == null)
            {
               ValidationContext ctxt = new ValidationContext(restore);
               // The result of Validate is discarded, and the 400 is built from
               // GetValidationMessages alone.
               restore.Validate(ctxt);
               return Return400WithValidationMessages(GetValidationMessages());               
            }

            // These ids are taken from the backup and replace whatever values the client posted.
            restore.BackupMachineId = backup.SourceMachine.ID;
            restore.BackupConfigurationId = backup.BackupConfigurationId;

            if (!ModelState.IsValid)
               return Return400WithValidationMessages(GetValidationMessages());

            // A missing datacenter defaults to the current location, and that value is what
            // CreateRestore receives.
            if (restore.BackupDatacenter == null)
            {
               restore.BackupDatacenter = DorrevioUtil.GetWhereAmI();
            }
 
            Restore rs = _restoreManager.SetupRestore((Restore)restore, restore.BackupMachineId, restore.DestinationMachineId, backup.SourceMachine);
            rs.BackupConfigurationName = backup.BackupConfigurationName;

            // Empty lists are used when inclusions or exclusions are absent, so the manager never
            // receives null. Select is lazy, so each cast runs only when the manager enumerates
            // the sequence.
            IEnumerable<BackupRestoreFile> inclusions = new List<BackupRestoreFile>();
            IEnumerable<BackupRestoreFile> exclusions = new List<BackupRestoreFile>();
            if (restore.Inclusions != null) inclusions = restore.Inclusions.Select(f => (BackupRestoreFile)f);
            if (restore.Exclusions != null) exclusions = restore.Exclusions.Select(f => (BackupRestoreFile)f);

            rs = _restoreManager.CreateRestore(rs, inclusions, exclusions, restore.BackupDatacenter);
            if (rs == null)
            {
               return Return400WithValidationMessages(GetValidationMessages());
            }

            // rs now holds the object that CreateRestore returned, so the configuration name is
            // set again. The source datacenter and machine name are also filled in from the
            // backup.
            rs.BackupConfigurationName = backup.BackupConfigurationName;
            rs.SourceDatacenter = backup.SourceMachine.Datacenter;
            rs.SourceMachine.MachineName = backup.SourceMachine.MachineName;
            return new ObjectResult((Restore2ViewModel)rs);

         }
      }
   }
}
