/*
 * Removes target folders in two stages. DeferDelete hides a folder and asks Windows to rename it
 * with a .delete suffix at the next reboot; FinishDeletes later finds such folders beside the
 * current targets and deletes them one at a time on thread-pool threads, each FinishDeleteTarget
 * call scheduling the next and DeleteCompleteCallback ending every asynchronous invocation.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Messaging;
using Common.FileSystemUtilities;

namespace SimTargetManagement.Core
{
    public delegate void FinishDeleteTargetDelegate(int index, DirectoryInfo[] directories);

    public class SimTargetDeferDelete
    {
        /// <summary>
        /// ANSI entry point with ThrowOnUnmappableChar, so a path with characters outside the
        /// system code page throws instead of being mapped to lookalike characters.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "MoveFileExA", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int MoveFileExA(string lpExistingFileName, string lpNewFileName, int dwFlags);

        private const string delDirSuffix = ".delete";

        public static string GetDeleteDirectoryExtension()
        {
            return delDirSuffix;
        }

        public static void DeferDelete(string targetDirectory)
        {
            DirectoryInfo di = new DirectoryInfo(targetDirectory);

           if (di.Exists)
           {
               // Assigning the attribute set replaces any existing flags with Hidden alone.
               di.Attributes = FileAttributes.Hidden;
               int flags = 4 | 1;  //  MOVEFILE_DELAY_UNTIL_REBOOT|MOVEFILE_REPLACE_EXISTING

               // With the delayed flag nothing moves now; e.g. Targets\T1 becomes
               // Targets\T1.delete only when the system restarts.
               MoveFileExA(targetDirectory, targetDirectory + delDirSuffix, flags);
           }

        }


        /// <summary>
        /// Delete all existing target directories ending with .delete
        /// </summary>
        public void FinishDeletes()
        {
            SimTarget[] targets = SimTargetManager.GetTargets();
            // With no targets there is no folder to search, so nothing is cleaned up.
            if (targets.Length == 0)
            {
                return;
            }

            try
            {
                
                // The parent of the first target's folder is taken as the folder holding every
                // target and every .delete folder.
                DirectoryInfo parentDir = Directory.GetParent(targets[0].DirectoryPath);

                DirectoryInfo[] delDirectories = parentDir.GetDirectories("*" + delDirSuffix);


                if (delDirectories.Length > 0)
                {
                    FinishDeleteTargetDelegate finishDeleteTargetDelegate = new FinishDeleteTargetDelegate(FinishDeleteTarget);
                    // Starts the chain at index 0 on a thread-pool thread and returns at once;
                    // FinishDeletes does not wait for any deletion.
                    finishDeleteTargetDelegate.BeginInvoke(0, delDirectories, new AsyncCallback(DeleteCompleteCallback), null);
                }
            }
            catch (IOException)
            { }
            catch (UnauthorizedAccessException)
            { }
            catch (ArgumentException)
            { }
            catch (System.Security.SecurityException)
            { }
        }

        /// <summary>
        /// Asynchronously delete an existing target directory ending with .delete
        /// Always calls FinishDeleteTargetDelegate.EndInvoke to complete the delegate and clean up
        /// </summary>
        private void FinishDeleteTarget(int index, DirectoryInfo[] directories)
        {

            // An IOException or SecurityException skips that folder; the finally block runs in
            // every case, so the next index is scheduled even when a deletion fails.
            try
            {
                if (index < directories.Length)
                {
                    DirectoryInfo d = directories[index];

                    FileSystem.DeleteDirectory(d.FullName, null /* saveName */);
                }
            }
            catch (IOException)
            { }
            catch (System.Security.SecurityException)
            { }
            finally
            {
                index++;

                // Delete the next target            
                if (index < directories.Length)
                {
                    FinishDeleteTargetDelegate finishDeleteTargetDelegate = new FinishDeleteTargetDelegate(FinishDeleteTarget);
                    finishDeleteTargetDelegate.BeginInvoke(index, directories, new AsyncCallback(DeleteCompleteCallback), null);
                }
                else
                {
                    index = -1;
                    directories = null;
                }
            }
        }

        public static void DeleteCompleteCallback(IAsyncResult iaResult)
        {
            // Casting to AsyncResult exposes the delegate that was invoked, and EndInvoke on it
            // completes the call and rethrows any exception that escaped FinishDeleteTarget.
            AsyncResult ar = (AsyncResult)iaResult;
            FinishDeleteTargetDelegate finishDeleteTargetDelegate = (FinishDeleteTargetDelegate)ar.AsyncDelegate;
            finishDeleteTargetDelegate.EndInvoke(ar);
        }
    }
}
