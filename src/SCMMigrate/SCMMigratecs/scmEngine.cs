/*
 * Copies a source branch's repository tree and file history into a new mainline on the SCM server.
 * Execute logs in, finds the source root repository and walks the tree depth-first through
 * CheckChildRepos, which creates each matching target repository, migrates its files and then
 * recurses into its children. CheckFilesInRepo replays each file's history entries by fetching
 * versions into one local working folder and adding or checking them in on the target. Every API
 * call goes through one shared context whose branch and mainline SetContext switches between
 * source and target, so each call depends on the last switch made.
 */
using System;
using System.Linq;
using Seapine.SurroundSCM.API;

namespace SCMMigrate
{
    class scmEngine
    {

        /// <summary>
        /// Filled by login through Connect's out parameter; every later API call uses it and acts
        /// on whichever branch and mainline SetContext set last.
        /// </summary>
        public SSCMContext context;
        String scmUser = "";
        String scmPassword = "";
        String scmServer = "";
        uint scmPort = 0;
        /// <summary>
        /// Local folder that every fetched version is written to and read back from, so all files
        /// with the same name share one local path.
        /// </summary>
        String workDir = "C:\\migrate";

        /// <summary>
        /// Set by Execute and read by every other method to switch the context between the source
        /// (old branch and mainline) and the target (new mainline).
        /// </summary>
        String oldMainline = "";
        String oldBranch = "";
        String newMainline = "";

        public scmEngine(String pscmUser, String pscmPassword, String pscmServer, String pscmPort)
        {
            scmUser = pscmUser;
            scmPassword = pscmPassword;
            scmServer = pscmServer;
            // Convert.ToUInt16 limits the port to 0–65535: a non-numeric string throws
            // FormatException and a larger number OverflowException, and neither is caught here.
            scmPort = Convert.ToUInt16(pscmPort);
        }


        /// <summary>
        /// Stores the three names for the other methods, then stops at once if login fails. The
        /// root repository is looked up in the source context; a failed lookup is logged and ends
        /// the run with nothing migrated.
        /// </summary>
        public void Execute(String curBranch, String curMainline, String pnewMainline)
        {

           
            oldMainline = curMainline;
            oldBranch = curBranch;
            newMainline = pnewMainline;

            String rootRepo;

            if (login())
            {
               
                rootRepo = "";

                SetContext(oldBranch, oldMainline);
                Logger.WriteLine("Retrieving root repository of mainline");
                SSCMResult result = SSCMAPI.ListRootRepo(context, out rootRepo);

                if (result.IsOk())
                {
                    // Recursion starts at the source root, which ConvertRepoPath maps onto the new
                    // mainline itself.
                    CheckChildRepos(rootRepo);
                }
                else
                {
                    Logger.WriteLine("Unable to get root repository from branch.\n");
                    Logger.WriteLine("Error reported: \n");
                    Logger.WriteLine(SSCMAPI.GetLastError(result));
                }
            }

        }


        /// <summary>
        /// Calls pass either the old branch and mainline to address the source, or the new mainline
        /// as both arguments to address the target.
        /// </summary>
        private void SetContext(String branch, String Mainline)
        {
            context.SetBranch(branch);
            context.SetMainline(Mainline);
        }

        /// <summary>
        /// Returns true only when Connect reports success; an error result and a thrown exception
        /// are both logged and give false.
        /// </summary>
        private Boolean login()
        {
            Boolean success = false;
            
            Logger.WriteLine("Logging into Surround SCM");
           
            try
            {
                SSCMResult result = SSCMAPI.Connect(scmServer, scmPort, scmUser, scmPassword, out context);

                if (result.IsOk())
                {
                    success = true;
                }
                else
                {
                    Logger.WriteLine("Unable to log in.\n");
                    Logger.WriteLine("Error reported: \n");
                    Logger.WriteLine(SSCMAPI.GetLastError(result));
                }

            }
            catch (Exception e)
            {
                Logger.WriteLine("Unable to log in.\n");
                Logger.WriteLine("Error reported: \n");
                Logger.WriteLine(e.Message);
            }

            return success;
        }


        /// <summary>
        /// Maps a source repository path onto the target by swapping the source root prefix for the
        /// new mainline name. It looks up the source root again on each call, so it first sets the
        /// source context and leaves it set. Example: root "Main", path "Main/src/ui" and new
        /// mainline "Main2" give "Main2/src/ui", while path "Main" alone gives "Main2". The path
        /// must start with the root, since Substring keeps everything after the root's length.
        /// </summary>
        private String ConvertRepoPath(String repoPath)
        {
            String oldRepo = "";
           
            SetContext(oldBranch, oldMainline);
            SSCMAPI.ListRootRepo(context, out oldRepo);
            if (oldRepo == repoPath)
            {
                repoPath = newMainline;
            }

            else
            {
                repoPath = newMainline + repoPath.Substring(oldRepo.Length);
            }

            return repoPath;
        }


        /// <summary>
        /// Migrates one source repository and then, depth-first, every repository below it. A
        /// repository is created before its children are visited, so a child's parent path already
        /// exists on the target when the child's CreateRepo runs.
        /// </summary>
        private void CheckChildRepos(String curRepo)
        {
            uint version = 0;


            String newRepoPath = ConvertRepoPath(curRepo);

            if (newRepoPath.Contains("/"))
            {
                // is not root repo, so we need to create the repository.

                String parentRepoPath = newRepoPath.Substring(0, newRepoPath.LastIndexOf("/"));
                // Example: "Main2/src/ui" splits at the last slash into parent "Main2/src" and
                // name "ui"; the bare new mainline name has no slash, so the target root is never
                // created here.
                String newRepoName = newRepoPath.Substring(newRepoPath.LastIndexOf("/")+1);

               
                SetContext(newMainline, newMainline);
                SSCMResult result = SSCMAPI.CreateRepo(context, parentRepoPath, newRepoName, "repo added by API", version);
                // A failed create is only logged; the files and child repositories of this
                // repository are still processed.
                if (!result.IsOk())
                {
                    Logger.WriteLine("Unable to create repository " + newRepoName );
                    Logger.WriteLine("Error reported: \n");
                    Logger.WriteLine(SSCMAPI.GetLastError(result));
                }

                // Restores the source context, which ListFilesInRepo and ListSubRepos below depend
                // on.
                SetContext(oldBranch, oldMainline);
            }



            SSCMRepo[] curRepoList = new SSCMRepo[0];
            // Files are migrated before the children are listed, so each level's files reach the
            // target before any deeper level.
            CheckFilesInRepo(curRepo, newRepoPath);

            SSCMResult result2 = SSCMAPI.ListSubRepos(context, curRepo, out curRepoList);

            // A failed listing is logged and stops the descent below this repository only; the
            // caller's loop goes on with its siblings.
            if (result2.IsOk())
            {
                for (int i = 0; i < curRepoList.Length; i++)
                {
                    CheckChildRepos(curRepoList[i].GetRepository());
                }
            }
            else
            {
                Logger.WriteLine("Error getting child repositories from" + curRepo + ".\n");
                Logger.WriteLine("Error reported: \n");
                Logger.WriteLine(SSCMAPI.GetLastError(result2));
            }
            

        }

        /// <summary>
        /// Replays every history entry of every file in oldRepo onto newRepo. Add entries fetch
        /// that version into workDir and add it to the target; check-in and both promote entries
        /// check the target file out exclusively, overwrite the working copy with the source
        /// version and check it in with the source comment appended. Other actions are skipped.
        /// Entries are handled in the order FileHistory returns them, and a check-in can only work
        /// once the file exists in the target, which an earlier add entry provides.
        /// </summary>
        private void CheckFilesInRepo(String oldRepo, String newRepo)
        {
            SSCMFile[] files = new SSCMFile[0];
            SSCMResult resultFiles = SSCMAPI.ListFilesInRepo(context, oldRepo, out files);
            if (resultFiles.IsOk())
            {
                // An empty repository passes silently; only a failed listing is logged.
                if (files.Length > 0)
                {

                    
                    for (int fileI = 0; fileI < files.Length; fileI++)
                    {

                        FileHistoryItem[] fileHistory = new FileHistoryItem[0];
                        Logger.WriteLine(files[fileI].GetName());
                        // A failure here skips only this file; the loop moves on to the next file.
                        SSCMResult result = SSCMAPI.FileHistory(context, oldRepo, files[fileI].GetName(), false, false, FileAction.FileUndefined, out fileHistory);
                        if (result.IsOk())
                        {

                            // go thru all the file history looking for all check in.
                            for (int i = 0; i < fileHistory.Length; i++)
                            {
                                // The action is matched by its enum name as a string, so only the
                                // five spelled-out names below are migrated and any other falls to
                                // default.
                                String action = fileHistory[i].GetFileAction().ToString();
                                // This entry's version selects the revision GetFile fetches; it is
                                // passed by ref, so the call may change it, and a new value is
                                // read for each entry.
                                uint version = fileHistory[i].GetVersion();


                                // Option objects are rebuilt for every entry, and checkouts are
                                // requested as exclusive.
                                AddOptions addOptions = new AddOptions();
                                CheckoutOptions checkoutOptions = new CheckoutOptions();
                                checkoutOptions.SetExclusive(true);
                                CheckinOptions options = new CheckinOptions();

                                switch (action)
                                {

                                    // Fetches the source revision at this entry's version into
                                    // workDir, adds that local copy to newRepo in the target
                                    // context, then switches back to the source.
                                    case "AddToRepository":

                                        // get file from mainline


                                        SSCMResult result3 = SSCMAPI.GetFile(context, oldRepo, files[fileI].GetName(), workDir, TimestampType.AccessCurrent, ref version, false);
                                        if (result3.IsOk())
                                        {
                                            // checkin file to branch( or new mainline )
                                            SetContext(newMainline, newMainline);
                                            // The local path joins workDir and the file name,
                                            // which is where GetFile was told to write the file.
                                            result3 = SSCMAPI.AddFile(context, newRepo, workDir + "\\" + files[fileI].GetName(), "Added via API", addOptions, 0);
                                            if (!result3.IsOk())
                                            {
                                                Logger.WriteLine("Error adding files to " + newRepo + ".\n");
                                                Logger.WriteLine("Error reported: \n");
                                                Logger.WriteLine(SSCMAPI.GetLastError(result3));
                                            }
                                            
                                            SetContext(oldBranch, oldMainline);
                                        }
                                        else
                                        {
                                            Logger.WriteLine("Error getting files from" + oldRepo + ".\n");
                                            Logger.WriteLine("Error reported: \n");
                                            Logger.WriteLine(SSCMAPI.GetLastError(result3));
                                        }


                                        break;

                                    // Handled in the same way as AddToRepository.
                                    case "AddFromBranch":

                                        SSCMResult result2 = SSCMAPI.GetFile(context, oldRepo, files[fileI].GetName(), workDir, TimestampType.AccessCurrent, ref version, false);
                                        if (result2.IsOk())
                                        {
                                            // checkin file to branch( or new mainline )
                                            SetContext(newMainline, newMainline);
                                            result2 = SSCMAPI.AddFile(context, newRepo, workDir + "\\" + files[fileI].GetName(), "Added via API", addOptions, 0);
                                            if (!result2.IsOk())
                                            {
                                                Logger.WriteLine("Error adding files to " + newRepo + ".\n");
                                                Logger.WriteLine("Error reported: \n");
                                                Logger.WriteLine(SSCMAPI.GetLastError(result2));
                                            }
                                           
                                            SetContext(oldBranch, oldMainline);
                                        }
                                        else
                                        {
                                            Logger.WriteLine("Error getting files from" + oldRepo + ".\n");
                                            Logger.WriteLine("Error reported: \n");
                                            Logger.WriteLine(SSCMAPI.GetLastError(result2));
                                        }
                                        

                                        break;


                                    // Checkout is given the same workDir, so running GetFile after
                                    // it puts the source revision into the local file that Checkin
                                    // then reads.
                                    case "CheckIn":
                                
                                        // checkout file from new mainline
                                        SetContext(newMainline, newMainline);
                                        // If the checkout fails, GetFile and Checkin are skipped
                                        // for this entry, and only the context is reset.
                                        SSCMResult result4 = SSCMAPI.Checkout(context, newRepo, files[fileI].GetName(), workDir, "API CHECKOUT", checkoutOptions, 0);
                                        if (result4.IsOk())
                                        {
                                            SetContext(oldBranch, oldMainline);
                                            result3 = SSCMAPI.GetFile(context, oldRepo, files[fileI].GetName(), workDir, TimestampType.AccessCurrent, ref version, false);
                                            if (result3.IsOk())
                                            {
                                                SetContext(newMainline, newMainline);

                                                
                                                // The original history comment follows a fixed first
                                                // line, so each check-in on the target keeps the
                                                // source comment.
                                                result4 = SSCMAPI.Checkin(context, newRepo, workDir + "\\" + files[fileI].GetName(), "Check in by API\n" + fileHistory[i].GetComment(), options, 0);
                                                
                                                if (!result4.IsOk())
                                                {
                                                    Logger.WriteLine("Error checking in files to " + newRepo + ".\n");
                                                    Logger.WriteLine("Error reported: \n");
                                                    Logger.WriteLine(SSCMAPI.GetLastError(result4));
                                                }
                                            }
                                            else
                                            {
                                                Logger.WriteLine("Error getting files from" + oldRepo + ".\n");
                                                Logger.WriteLine("Error reported: \n");
                                                Logger.WriteLine(SSCMAPI.GetLastError(result3));
                                            }
                                        }
                                        else
                                        {
                                            Logger.WriteLine("Error checking out files from" + newRepo + ".\n");
                                            Logger.WriteLine("Error reported: \n");
                                            Logger.WriteLine(SSCMAPI.GetLastError(result4));
                                        }


                                        // reset context.
                                        SetContext(oldBranch, oldMainline);

                                        break;


                                    // Same steps as CheckIn: exclusive checkout on the target,
                                    // fetch of the source version, then check-in with the source
                                    // comment.
                                    case "PromoteFromBranchWithMerge":

                                        // checkout file from new mainline
                                        SetContext(newMainline, newMainline);
                                        result4 = SSCMAPI.Checkout(context, newRepo, files[fileI].GetName(), workDir, "API CHECKOUT", checkoutOptions, 0);
                                        if (result4.IsOk())
                                        {
                                            SetContext(oldBranch, oldMainline);
                                            result3 = SSCMAPI.GetFile(context, oldRepo, files[fileI].GetName(), workDir, TimestampType.AccessCurrent, ref version, false);
                                            if (result3.IsOk())
                                            {
                                                SetContext(newMainline, newMainline);

                                                result4 = SSCMAPI.Checkin(context, newRepo, workDir + "\\" + files[fileI].GetName(), "Check in by API\n" + fileHistory[i].GetComment(), options, 0);
                                                if (!result4.IsOk())
                                                {
                                                    Logger.WriteLine("Error checking in files to " + newRepo + ".\n");
                                                    Logger.WriteLine("Error reported: \n");
                                                    Logger.WriteLine(SSCMAPI.GetLastError(result4));
                                                }
                                            }
                                            else
                                            {
                                                Logger.WriteLine("Error getting files from" + oldRepo + ".\n");
                                                Logger.WriteLine("Error reported: \n");
                                                Logger.WriteLine(SSCMAPI.GetLastError(result3));
                                            }
                                        }
                                        else
                                        {
                                            Logger.WriteLine("Error checking out files from" + newRepo + ".\n");
                                            Logger.WriteLine("Error reported: \n");
                                            Logger.WriteLine(SSCMAPI.GetLastError(result4));
                                        }


                                        // reset context.
                                        SetContext(oldBranch, oldMainline);

                                        break;


                                    // Same steps as CheckIn as well.
                                    case "PromoteFromBranchWithoutMerge":

                                        // checkout file from new mainline
                                        SetContext(newMainline, newMainline);
                                        result4 = SSCMAPI.Checkout(context, newRepo, files[fileI].GetName(), workDir, "API CHECKOUT", checkoutOptions, 0);
                                        if (result4.IsOk())
                                        {
                                            SetContext(oldBranch, oldMainline);
                                            result3 = SSCMAPI.GetFile(context, oldRepo, files[fileI].GetName(), workDir, TimestampType.AccessCurrent, ref version, false);
                                            if (result3.IsOk())
                                            {
                                                SetContext(newMainline, newMainline);

                                                result4 = SSCMAPI.Checkin(context, newRepo, workDir + "\\" + files[fileI].GetName(), "Check in by API\n" + fileHistory[i].GetComment(), options, 0);
                                                if (!result4.IsOk())
                                                {
                                                    Logger.WriteLine("Error checking in files to " + newRepo + ".\n");
                                                    Logger.WriteLine("Error reported: \n");
                                                    Logger.WriteLine(SSCMAPI.GetLastError(result4));
                                                }
                                            }
                                            else
                                            {
                                                Logger.WriteLine("Error getting files from" + oldRepo + ".\n");
                                                Logger.WriteLine("Error reported: \n");
                                                Logger.WriteLine(SSCMAPI.GetLastError(result3));
                                            }
                                        }
                                        else
                                        {
                                            Logger.WriteLine("Error checking out files from" + newRepo + ".\n");
                                            Logger.WriteLine("Error reported: \n");
                                            Logger.WriteLine(SSCMAPI.GetLastError(result4));
                                        }


                                        // reset context.
                                        SetContext(oldBranch, oldMainline);

                                        break;

                                    // Any other history action is ignored and leaves nothing in
                                    // the target.
                                    default:
                                        break;

                                }

                            }


                        }
                        else
                        {
                            Logger.WriteLine("Unable to retrieve historic information from files.");
                            Logger.WriteLine("Error reported: \n");
                            Logger.WriteLine(SSCMAPI.GetLastError(result));
                        }



                    }


                }

            }
            else
            {
                // This return leaves the repository's files out of the target, while
                // CheckChildRepos still goes on into its children.
                Logger.WriteLine("Unable to retrieve files from repo");
                Logger.WriteLine("Error reported: \n");
                Logger.WriteLine(SSCMAPI.GetLastError(resultFiles));
            }



        }

    }
}
