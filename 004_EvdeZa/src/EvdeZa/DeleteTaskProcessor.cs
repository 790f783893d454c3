namespace EvdeZa
{
    internal static class DeleteTaskProcessor
    {
        /// <summary>
        /// The delete task of an execution item: every generation of its "{Id}_N.stat" backups in
        /// the control folder is removed, before ProcessExecution deletes the item's shortcuts
        /// and its "{Id}.*" control files.
        /// </summary>
        internal static void ProcessDeleteType(UserSettingExecutionData executionItem)
        {
            WorkspaceRefresher.DeleteBackupstatFilesGreaterThan(executionItem.Id, 0);
        }
    }
}
