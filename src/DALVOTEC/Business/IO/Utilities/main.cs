/*
 * Deletes files and folders under a directory named on the command line, controlled by slash
 * options. Main logs the version, resets the counters, normalises the raw arguments through
 * checkCL and splitCommand, maps each recognised option to an Action, and takes the first existing
 * directory as the target. navigate then deletes either the whole target (/b) or its files and,
 * with /s, each of its subfolders. With /i it only logs what it would delete. The deletion helpers
 * share static state with Main: the verbose and ignore-errors flags set during parsing, and four
 * counters that logCounters prints at the end, so resetCounters must run before any deletion.
 */
using Microsoft.VisualBasic.CompilerServices;

namespace DALVOTEC.Business.IO.Utilities
{
    [Microsoft.VisualBasic.CompilerServices.StandardModule]
    internal sealed class main
    {
        /// <summary>
        /// Records which options appeared on the command line; navigate and the finally block in
        /// Main test this list, while Verbose and IgnoreErrors are also copied into static flags
        /// because the deletion helpers never receive the list.
        /// </summary>
        private enum Action
        {
            RemoveSubDirectories,
            RemoveBase,
            Verbose,
            Quiet,
            Simulate,
            Help,
            Wait,
            IgnoreErrors
        }
        /// <summary>
        /// Option tokens are compared with each argument after both are trimmed and lower-cased, so
        /// "/S" and " /s " match removeSubDirectories just like "/s".
        /// </summary>
        const string removeSubDirectories = "/s";
        const string removeBase = "/b";
        const string verbose = "/v";
        const string simulate = "/i";
        const string help = "/?";
        const string Wait = "/w";
        const string quiet = "/q";
        const string ignoreErrors = "/g";
        const string separator = "-----------------------------------------------------------";

        /// <summary>
        /// Set only while Main parses arguments and read by deleteFiles_sub and deleteFolder, which
        /// decide from them whether to log each file and whether to rethrow a deletion error.
        /// </summary>
        private static bool _ignoreErrors = false;
        private static bool _verbose = false;
        /// <summary>
        /// Running totals that are increased once per file or folder deleted or failed; logCounters
        /// reports them and resetCounters zeroes them.
        /// </summary>
        private static long _countDeletedFiles = 0L;
        private static long _countDeletedFolders = 0L;
        private static long _countNotDeletedFiles = 0L;
        private static long _countNotDeletedFolders = 0L;

        [System.STAThread()]
        public static void Main()
        {

            // Declared outside the try so the finally block can still see whether /w was given,
            // even when parsing or deletion throws.
            System.Collections.Generic.List<Action> actions = new System.Collections.Generic.List<Action>();
            try
            {
                logVersion();
                resetCounters();
                string path = string.Empty;
                // Arguments are normalised first, so a combined token such as "/s/v" arrives here
                // as the two entries "/s" and "/v".
                System.Collections.Generic.List<string> list = checkCL(My.MyProject.Application.CommandLineArgs);
                foreach (string arg in list)
                {

                    // Help stops the scan at once, so options and paths after "/?" are ignored,
                    // and the branch after the loop then returns without deleting anything.
                    if (Operators.CompareString(arg.Trim().ToLower(), help.Trim().ToLower(), false) == 0)
                    {
                        actions.Add(Action.Help);
                        doHelp();
                        break;
                    }
                    else if (Operators.CompareString(arg.Trim().ToLower(), removeSubDirectories.Trim().ToLower(), false) == 0)
                    {
                        actions.Add(Action.RemoveSubDirectories);
                    }
                    else if (Operators.CompareString(arg.Trim().ToLower(), removeBase.Trim().ToLower(), false) == 0)
                    {
                        actions.Add(Action.RemoveBase);
                    }
                    else if (Operators.CompareString(arg.Trim().ToLower(), verbose.Trim().ToLower(), false) == 0)
                    {
                        actions.Add(Action.Verbose);
                        _verbose = true;
                    }
                    else if (Operators.CompareString(arg.Trim().ToLower(), quiet.Trim().ToLower(), false) == 0)
                    {
                        actions.Add(Action.Quiet);
                    }
                    else if (Operators.CompareString(arg.Trim().ToLower(), simulate.Trim().ToLower(), false) == 0)
                    {
                        actions.Add(Action.Simulate);
                    }
                    else if (Operators.CompareString(arg.Trim().ToLower(), Wait.Trim().ToLower(), false) == 0)
                    {
                        actions.Add(Action.Wait);
                    }
                    else if (Operators.CompareString(arg.Trim().ToLower(), ignoreErrors.Trim().ToLower(), false) == 0)
                    {
                        actions.Add(Action.IgnoreErrors);
                        _ignoreErrors = true;
                    }
                    else if (My.MyProject.Computer.FileSystem.DirectoryExists(arg.Trim().ToLower()) && path.Trim().Length == 0)
                    {
                        path = arg.Trim().ToLower();
                    };
                }
                if (!actions.Contains(Action.Help))
                {
                    // An empty path here means no argument named an existing directory.
                    if (path.Trim().Length == 0)
                    {
                        log("Path not passed as command line parameter: use /? for help", true);
                        // Each early return still passes through the finally block, so /w waits
                        // for a key even after an error message or the help text.
                        return;
                    }
                    else if (!My.MyProject.Computer.FileSystem.DirectoryExists(path))
                    {
                        log("Path not existing", true);
                        return;
                    }
                }
                else
                {
                    return;
                }

                // Reached only with a non-empty path to an existing directory, which preparePath
                // relies on.
                navigate(path, actions);

                logCounters();

            }

            catch (System.Exception exc)
            {
                // Any exception rethrown from the deletion helpers ends the run here, so the
                // counters are not printed in that case.
                log("Error " + exc.Message, true);
            }
            finally
            {
                if (actions.Contains(Action.Wait))
                {
                    log("Press a key to exit...", false);
                    System.Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// Check command line and return a list of command line strings.
        /// Double quotes are replaced by spaces; a quoted argument without '/' is kept as a single string,
        /// every other argument is split on the command line options (beginning with '/').
        /// </summary>
        /// <param name="CommandLineArgs"> the command line arguments to check </param>
        private static System.Collections.Generic.List<string> checkCL(System.Collections.ObjectModel.ReadOnlyCollection<string> CommandLineArgs)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            try
            {
                foreach (string param in CommandLineArgs)
                {
                    // A quoted argument with no slash is kept whole, with its quotes turned into
                    // spaces, so a path containing spaces is not split; Main trims the padding
                    // later.
                    if (param.Contains("\""))
                    {
                        if (!param.Replace('"', ' ').Contains("/"))
                        {
                            list.Add(param.Replace('"', ' '));
                        }
                        else
                        {
                            list = splitCommand(param.Replace('"', ' '), list);
                        }
                    }
                    else
                    {
                        list = splitCommand(param, list);
                    }
                }

            }
            catch (System.Exception exc)
            {
                throw exc;
            }
            return list;
        }

        /// <summary>
        /// accepts  a command as a string to add to the collection which adds every string in the
        /// parameter "command" to the list, splitting all command line options (beginning with '/')
        /// </summary>
        /// <param name="command"> the command to split </param>
        /// <param name="appendTo"> the collection where to add the strings in command to split on</param>
        private static System.Collections.Generic.List<string> splitCommand(string command, System.Collections.Generic.List<string> appendTo)
        {
            string param;

            try
            {
                // Splits on every slash, for example "/s/b" becomes "", "s", "b"; the empty part
                // is dropped and the two letters are re-prefixed, giving "/s" and "/b".
                foreach (string part in command.Split('/'))
                {
                    param = part.Trim();
                    // A single-character part is assumed to be an option and gets its slash back,
                    // while longer parts such as "C:\temp" are kept as plain text.
                    if (param.Length == 1)
                    {
                        appendTo.Add("/" + param);
                    }
                    else if (param.Length > 0)
                    {
                        appendTo.Add(param);
                    };
                }
            }
            catch (System.Exception exc)
            {
                throw exc;
            }

            return appendTo;
        }

        /// <summary>
        /// reset counts of deleted files and folders.
        /// see <see cref= "logCounters" />
        /// </summary>
        private static void resetCounters()
        {
            _countDeletedFolders = 0L;
            _countDeletedFiles = 0L;
            _countNotDeletedFolders = 0L;
            _countNotDeletedFiles = 0L;
        }

        /// <summary>
        /// log counters of deleted folders or files
        /// </summary>
        private static void logCounters()
        {
            // Nothing is printed when all four counters are zero, which is the case in simulate
            // mode or when the target was already empty.
            if (_countDeletedFiles > 0L || _countDeletedFolders > 0L || _countNotDeletedFiles > 0L || _countNotDeletedFolders > 0L)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("\r\n");
                sb.AppendLine(separator);

                if (_countDeletedFiles > 0L)
                {
                    sb.AppendLine("Deleted " + _countDeletedFiles + " file(s)");
                }
                if (_countDeletedFolders > 0L)
                {
                    sb.AppendLine("Deleted " + _countDeletedFolders + " folder(s)");
                }
                if (_countNotDeletedFiles > 0L)
                {
                    sb.AppendLine("Not deleted (because of errors) " + _countNotDeletedFiles + " file(s)");
                }
                if (_countNotDeletedFolders > 0L)
                {
                    sb.AppendLine("Not deleted (because of errors) " + _countNotDeletedFolders + " folder(s)");
                }
                sb.AppendLine(separator);
                log(sb.ToString(), false);
            }
        }

        private static void navigate(string basePath, System.Collections.Generic.List<Action> actions)
        {
            try
            {
                // The trailing backslash keeps the logged folder names consistent with the names
                // logged for subfolders.
                basePath = preparePath(basePath);
                // With /b the whole tree is removed in a single recursive call, so /s has no
                // additional effect.
                if (actions.Contains(Action.RemoveBase))
                {
                    if (actions.Contains(Action.Verbose) || actions.Contains(Action.Simulate))
                    {
                        log("Now deleting folder " + prepareName(basePath), true);
                    };

                    if (!actions.Contains(Action.Simulate))
                    {
                        deleteFolder(basePath);
                    };
                }
                else
                {
                    if (actions.Contains(Action.Verbose) || actions.Contains(Action.Simulate))
                    {
                        log("Now deleting all files in folder " + prepareName(basePath), true);
                    };
                    if (!actions.Contains(Action.Simulate))
                    {
                        deleteFiles(basePath);
                    };
                    if (actions.Contains(Action.RemoveSubDirectories))
                    {

                        // Only the immediate subfolders are listed; each one is removed
                        // recursively by deleteFolder, which counts it as one folder regardless of
                        // how many folders it contains.
                        foreach (string subdirectory in My.MyProject.Computer.FileSystem.GetDirectories(basePath))
                        {
                            if (actions.Contains(Action.Verbose) || actions.Contains(Action.Simulate))
                            {
                                log("Now deleting subfolder " + prepareName(preparePath(subdirectory)), true);
                            };

                            if (!actions.Contains(Action.Simulate))
                            {
                                // Files are deleted first, so each one is counted, and logged with /v. The
                                // remaining tree is then removed in one call.
                                deleteFiles(subdirectory);
                                deleteFolder(subdirectory);
                            };
                        }
                    };
                }
            }
            catch (System.Exception exc)
            {
                throw exc;
            }
        }

        private static string prepareName(string name)
        {
            return "\"" + name + "\"";
        }

        private static string preparePath(string path)
        {
            // Requires a non-empty string, because Substring with a start of Length - 1 throws on
            // an empty one; Main guarantees this by rejecting an empty path.
            if (Operators.CompareString(path.Substring(path.Length - 1), "\\", false) != 0)
            {
                path += @"\";
            };
            return path;
        }

        private static void deleteFiles(string path)
        {
            System.Collections.Generic.List<string> filesToDelete;
            try
            {
                filesToDelete = new System.Collections.Generic.List<string>();
                // Only the files directly in this folder are collected; files in subfolders are
                // left to deleteFolder.
                foreach (string file in My.MyProject.Computer.FileSystem.GetFiles(path))
                {
                    filesToDelete.Add(file);
                };

                // Every pass removes at least one name from the list, so the loop ends. For
                // example, with files a, b and c where b fails under /g, pass one deletes a and
                // returns [c], and pass two deletes c and returns an empty list.
                while (true)
                {
                    filesToDelete = deleteFiles_sub(path, filesToDelete);
                    if (filesToDelete.Count == 0)
                    {
                        break;
                    }
                }
            }
            catch (System.Exception exc)
            {
                throw exc;
            }
        }

        private static System.Collections.Generic.List<string> deleteFiles_sub(string path, System.Collections.Generic.List<string> filesToDelete)
        {
            // Starts as a copy of the whole list; names are removed as they are tried, so after a
            // failure it holds exactly the files not yet attempted.
            System.Collections.Generic.List<string> undeletedFiles = new System.Collections.Generic.List<string>();
            string file2Delete = string.Empty;
            foreach (string file in filesToDelete)
            {
                undeletedFiles.Add(file);
            }

            try
            {
                foreach (string file in filesToDelete)
                {
                    file2Delete = file;
                    // The name is removed before the delete attempt, so a file that fails is not
                    // retried on the next pass.
                    undeletedFiles.Remove(file);
                    // A file that disappeared after it was listed is skipped without counting it
                    // as deleted or failed.
                    if (My.MyProject.Computer.FileSystem.FileExists(file))
                    {
                        if (_verbose)
                        {
                            log("Now deleting file " + prepareName(file), true);
                        };
                        My.MyProject.Computer.FileSystem.DeleteFile(file);
                        _countDeletedFiles += 1L;
                    };
                }
            }
            catch (System.Exception exc)
            {
                // A single failure ends this pass; without /g it is rethrown up to Main, and with
                // /g the remaining names are returned for the next pass.
                _countNotDeletedFiles += 1L;
                log("Error deleting file " + prepareName(file2Delete) + " : " + exc.Message, true);
                if (_ignoreErrors == false)
                {
                    throw exc;
                }
                else
                {
                    // Resets the Visual Basic runtime error state, since the exception is being
                    // swallowed.
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
            }
            return undeletedFiles;
        }

        private static void deleteFolder(string path)
        {
            string folder2Delete = string.Empty;
            try
            {
                // folder2Delete is set only after the existence check, so a folder that is already
                // missing is neither counted nor reported.
                if (My.MyProject.Computer.FileSystem.DirectoryExists(path))
                {
                    folder2Delete = path;
                    // Removes the folder with all of its contents in one call, so a failure deep
                    // inside the tree is reported against this top-level folder.
                    My.MyProject.Computer.FileSystem.DeleteDirectory(path, Microsoft.VisualBasic.FileIO.DeleteDirectoryOption.DeleteAllContents);
                    _countDeletedFolders += 1L;
                }
            }
            catch (System.Exception exc)
            {
                _countNotDeletedFolders += 1L;
                log("Error deleting folder " + prepareName(folder2Delete) + " : " + exc.Message, true);
                if (_ignoreErrors == false)
                {
                    throw exc;
                }
                else
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
            }
        }

        private static void log(string message, bool logTimeStamp)
        {
            string logWhat = string.Empty;
            if (logTimeStamp)
            {
                // The prefix uses the current local time in the default string format for the
                // current culture.
                logWhat = Microsoft.VisualBasic.DateAndTime.Now.ToString() + " : ";
            };
            // The message is trimmed, so leading or trailing line breaks that callers build into
            // it are not printed.
            logWhat += message.Trim();
            System.Console.WriteLine(logWhat);
        }

        private static void doHelp()
        {
            // Built as a single string so the whole help text goes through log in one write,
            // without a timestamp.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Removes (deletes) a folder with all files inside and eventually sub folders, usage:");
            sb.AppendLine(separator);
            sb.AppendLine("del3 [/s] [/b] [/v] [/q] [/i] [/w] [drive:]path");
            sb.AppendLine("  /s   Removes all directories and files in the specified directory.");
            sb.AppendLine("  /b   Like option /s but removes also the directory itself. Used to remove a directory tree.");
            sb.AppendLine("  /i   Simulates actions. This option activates option /v");
            sb.AppendLine("  /v   Send a log to command line");
            sb.AppendLine("  /w   Wait for a key press at end of all stuff");
            log(sb.ToString(), false);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static void logVersion()
        {
            // The version shown is taken from the application's assembly information at run time.
            log("del3 v. " + My.MyProject.Application.Info.Version.ToString() + " - www.dalvotec.example", false);
        }
    }
}
