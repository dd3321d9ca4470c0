/*
 * Declares the two background task queues and the task and broadcast type names that
 * VaultApplication uses. The sequential queue carries the recurring license check, and the
 * concurrent queue, limited to ten tasks at once, carries configuration and authentication
 * broadcasts between servers.
 */
using MFilesAPI;

namespace AdobeSignVaultApp
{
    partial class VaultApplication
    {
        [MFiles.VAF.AppTasks.TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential)]
        public const string AdobeSignBackgroundOperationTaskQueueId = "MFiles.AdobeSign.SequentialTasksQueue";

        [MFiles.VAF.AppTasks.TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent, MaxConcurrency = 10)]
        public const string AdobeSignConcurrentBackgroundOperationTaskQueueId = "MFiles.AdobeSign.ConcurrentTasksQueue";
        public const string TaskTypeRecurringLicenseCheckTask = "TaskType.RecurringLicenseCheckTask";
        public const string BroadcastTaskUpdateConfiguration = "BroadcastTask.UpdateConfiguration";
        public const string BroadcastTaskUpdateAuthenticationData = "BroadcastTask.UpdateAuthenticationData";
    }
}
