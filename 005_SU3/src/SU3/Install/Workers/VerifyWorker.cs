/*
 * Produces the verify result for an item after its install step. Items still at the Process stage,
 * or already in Error, pass straight through. Others move to the Verify stage, get a verify result
 * and a condition result from their ItemInfo, and always end with status Reboot and Success.
 */
using SU3.Data;
using SU3.Information;
using SU3.Install;
using SU3.Utils;
using SU3.Utils.Handlers;
using SU3.Worker;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Serilog;

namespace SU3.Install.Workers
{
    internal class VerifyWorker : AWorkerBase
    {
        public override event WorkerProgressEventHandler Progress;
        public override event WorkerEndEventHandler WorkEnd;

        public override async Task RunAsync(InstallItemInfo itemInfo)
        {
            InstallItem item = itemInfo as InstallItem;

            // Items still at the Process stage skip verification and are reported as success.
            if (item.Stage == InstallStage.Process)
            {
                WorkEnd?.Invoke(item, ErrorMessageType.Success);
                return;
            }
            var vrItempath = Path.Combine(ConfigManager.Instance.DataDir, item.Guid.ToString());

            // A failed install is passed on without verifying. The error code is read back from
            // Percentage, which therefore holds an ErrorMessageType value when the status is
            // Error.
            if (itemInfo.Status == InstallStatus.Error)
            {
                WorkEnd.Invoke(item, (ErrorMessageType)itemInfo.Percentage);

                return;
            }

            VerifyHandler vrHandler = new VerifyHandler();
            ConditionHandler ptHandler = new ConditionHandler();

            ItemInfo wrItem = DataSourceManager.Instance.getItemInfo(item.Guid);
            InstallItemInfo iteminfo = new InstallItemInfo();

            iteminfo.Guid = item.Guid;

            item.Stage = InstallStage.Verify;
            item.Status = InstallStatus.InProgress;
            Progress?.Invoke(item, 0);

            string crtVersion = wrItem.CurrentVersion;
            // NoVerify items count as having the current version installed, without asking the
            // verify handler.
            item.VR = wrItem.VerifyType == CheckType.NoVerify ?
                VerifyResult.CURRENT_VERSION_INSTALLED :
                vrHandler.GetResult(wrItem, ref crtVersion);
            // A condition result of CONDITION_NOT_AVAILABLE is reported as CONDITION_ALREADY_DONE;
            // any other result comes from a second call to the handler.
            item.CR = ptHandler.GetResult(wrItem) == ConditionResult.CONDITION_NOT_AVAILABLE ?
                ConditionResult.CONDITION_ALREADY_DONE :
                ptHandler.GetResult(wrItem);
            Log.Information("{0} Verify Result : {1}", item.Guid, item.VR);

            // Status is Reboot whatever VR holds; the verify outcome travels only in item.VR.
            item.Status = InstallStatus.Reboot;
            WorkEnd?.Invoke(item, ErrorMessageType.Success);
        }
    }
}
