// Stand-in for Seapine's Surround SCM .NET API and its server, which can't be had here.
// It holds only the types and members that scmEngine.cs calls. The server's data is the
// JSON store file <server>_<port>.json in the current directory, read at each call and
// written back after each change. Windows paths are taken with '\' as a folder separator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seapine.SurroundSCM.API
{
    public enum FileAction
    {
        FileUndefined,
        AddToRepository,
        AddFromBranch,
        CheckIn,
        PromoteFromBranchWithMerge,
        PromoteFromBranchWithoutMerge
    }

    public enum TimestampType
    {
        AccessCurrent
    }

    public class AddOptions
    {
    }

    public class CheckinOptions
    {
    }

    public class CheckoutOptions
    {
        internal Boolean exclusive = false;

        public void SetExclusive(Boolean pexclusive)
        {
            exclusive = pexclusive;
        }
    }

    public class SSCMResult
    {
        internal String error;

        internal SSCMResult(String perror)
        {
            error = perror;
        }

        public Boolean IsOk()
        {
            return error == null;
        }
    }

    public class SSCMContext
    {
        internal String storePath = "";
        internal String user = "";
        internal String branch = "";
        internal String mainline = "";

        public void SetBranch(String pbranch)
        {
            branch = pbranch;
        }

        public void SetMainline(String pmainline)
        {
            mainline = pmainline;
        }
    }

    public class SSCMRepo
    {
        private String repository;

        internal SSCMRepo(String prepository)
        {
            repository = prepository;
        }

        public String GetRepository()
        {
            return repository;
        }
    }

    public class SSCMFile
    {
        private String name;

        internal SSCMFile(String pname)
        {
            name = pname;
        }

        public String GetName()
        {
            return name;
        }
    }

    public class FileHistoryItem
    {
        private StoredVersion item;

        internal FileHistoryItem(StoredVersion pitem)
        {
            item = pitem;
        }

        public FileAction GetFileAction()
        {
            return item.Action;
        }

        public uint GetVersion()
        {
            return item.Version;
        }

        public String GetComment()
        {
            return item.Comment;
        }
    }

    class Store
    {
        public Dictionary<String, String> Users { get; set; } = new Dictionary<String, String>();
        public Dictionary<String, StoredBranch> Branches { get; set; } = new Dictionary<String, StoredBranch>();
    }

    class StoredBranch
    {
        public String Mainline { get; set; } = "";
        public String Root { get; set; } = "";
        public Dictionary<String, Dictionary<String, StoredFile>> Repos { get; set; } = new Dictionary<String, Dictionary<String, StoredFile>>();
    }

    class StoredFile
    {
        public String CheckedOutBy { get; set; } = "";
        public List<StoredVersion> History { get; set; } = new List<StoredVersion>();
    }

    class StoredVersion
    {
        public uint Version { get; set; }
        public FileAction Action { get; set; }
        public String Comment { get; set; } = "";
        public String Content { get; set; } = "";
    }

    public static class SSCMAPI
    {
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static SSCMResult Connect(String server, uint port, String user, String password, out SSCMContext context)
        {
            SSCMContext connected = null;
            SSCMResult result = Run(() =>
            {
                String storePath = server + "_" + port + ".json";
                if (!File.Exists(storePath))
                {
                    throw new InvalidOperationException("Unable to connect to " + server + ":" + port);
                }
                if (!Load(storePath).Users.TryGetValue(user, out String stored) || stored != password)
                {
                    throw new InvalidOperationException("Invalid user name or password");
                }
                connected = new SSCMContext { storePath = storePath, user = user };
            });
            context = connected;
            return result;
        }

        public static String GetLastError(SSCMResult result)
        {
            return result.error;
        }

        public static SSCMResult ListRootRepo(SSCMContext context, out String rootRepo)
        {
            String root = "";
            SSCMResult result = Run(() => root = Open(context, out _).Root);
            rootRepo = root;
            return result;
        }

        public static SSCMResult ListSubRepos(SSCMContext context, String repo, out SSCMRepo[] repos)
        {
            SSCMRepo[] found = new SSCMRepo[0];
            SSCMResult result = Run(() =>
            {
                StoredBranch branch = Open(context, out _);
                FindRepo(branch, repo);
                found = branch.Repos.Keys
                    .Where(path => path.StartsWith(repo + "/") && !path.Substring(repo.Length + 1).Contains("/"))
                    .Select(path => new SSCMRepo(path)).ToArray();
            });
            repos = found;
            return result;
        }

        public static SSCMResult ListFilesInRepo(SSCMContext context, String repo, out SSCMFile[] files)
        {
            SSCMFile[] found = new SSCMFile[0];
            SSCMResult result = Run(() => found = FindRepo(Open(context, out _), repo).Keys.Select(name => new SSCMFile(name)).ToArray());
            files = found;
            return result;
        }

        public static SSCMResult FileHistory(SSCMContext context, String repo, String file, Boolean unused1, Boolean unused2, FileAction action, out FileHistoryItem[] items)
        {
            FileHistoryItem[] found = new FileHistoryItem[0];
            SSCMResult result = Run(() => found = FindFile(Open(context, out _), repo, file).History.Select(item => new FileHistoryItem(item)).ToArray());
            items = found;
            return result;
        }

        public static SSCMResult GetFile(SSCMContext context, String repo, String file, String localDir, TimestampType timestamp, ref uint version, Boolean unused)
        {
            uint wanted = version;
            SSCMResult result = Run(() =>
            {
                StoredFile stored = FindFile(Open(context, out _), repo, file);
                StoredVersion item = wanted == 0 ? stored.History.Last() : stored.History.FirstOrDefault(v => v.Version == wanted);
                if (item == null)
                {
                    throw new InvalidOperationException("Version " + wanted + " of " + repo + "/" + file + " does not exist");
                }
                WriteLocal(localDir, file, item.Content);
                wanted = item.Version;
            });
            version = wanted;
            return result;
        }

        public static SSCMResult AddFile(SSCMContext context, String repo, String localPath, String comment, AddOptions options, uint unused)
        {
            return Run(() =>
            {
                StoredBranch branch = Open(context, out Store store);
                Dictionary<String, StoredFile> files = FindRepo(branch, repo);
                String name = Path.GetFileName(LocalPath(localPath));
                if (files.ContainsKey(name))
                {
                    throw new InvalidOperationException("File " + name + " already exists in " + repo);
                }
                StoredFile added = new StoredFile();
                added.History.Add(new StoredVersion { Version = 1, Action = FileAction.AddToRepository, Comment = comment, Content = File.ReadAllText(LocalPath(localPath)) });
                files[name] = added;
                Save(context, store);
            });
        }

        public static SSCMResult CreateRepo(SSCMContext context, String parent, String name, String comment, uint unused)
        {
            return Run(() =>
            {
                StoredBranch branch = Open(context, out Store store);
                FindRepo(branch, parent);
                if (branch.Repos.ContainsKey(parent + "/" + name))
                {
                    throw new InvalidOperationException("Repository " + parent + "/" + name + " already exists");
                }
                branch.Repos[parent + "/" + name] = new Dictionary<String, StoredFile>();
                Save(context, store);
            });
        }

        public static SSCMResult Checkout(SSCMContext context, String repo, String file, String localDir, String comment, CheckoutOptions options, uint unused)
        {
            return Run(() =>
            {
                StoredFile stored = FindFile(Open(context, out Store store), repo, file);
                if (options.exclusive && stored.CheckedOutBy != "" && stored.CheckedOutBy != context.user)
                {
                    throw new InvalidOperationException("File " + repo + "/" + file + " is checked out by " + stored.CheckedOutBy);
                }
                stored.CheckedOutBy = context.user;
                WriteLocal(localDir, file, stored.History.Last().Content);
                Save(context, store);
            });
        }

        public static SSCMResult Checkin(SSCMContext context, String repo, String localPath, String comment, CheckinOptions options, uint unused)
        {
            return Run(() =>
            {
                String file = Path.GetFileName(LocalPath(localPath));
                StoredFile stored = FindFile(Open(context, out Store store), repo, file);
                if (stored.CheckedOutBy != context.user)
                {
                    throw new InvalidOperationException("File " + repo + "/" + file + " is not checked out by " + context.user);
                }
                stored.History.Add(new StoredVersion { Version = stored.History.Last().Version + 1, Action = FileAction.CheckIn, Comment = comment, Content = File.ReadAllText(LocalPath(localPath)) });
                stored.CheckedOutBy = "";
                Save(context, store);
            });
        }

        private static SSCMResult Run(Action call)
        {
            try
            {
                call();
                return new SSCMResult(null);
            }
            catch (Exception e)
            {
                return new SSCMResult(e.Message);
            }
        }

        private static Store Load(String storePath)
        {
            return JsonSerializer.Deserialize<Store>(File.ReadAllText(storePath), jsonOptions);
        }

        private static void Save(SSCMContext context, Store store)
        {
            File.WriteAllText(context.storePath, JsonSerializer.Serialize(store, jsonOptions));
        }

        private static StoredBranch Open(SSCMContext context, out Store store)
        {
            store = Load(context.storePath);
            if (!store.Branches.TryGetValue(context.branch, out StoredBranch branch) || branch.Mainline != context.mainline)
            {
                throw new InvalidOperationException("Branch " + context.branch + " of mainline " + context.mainline + " does not exist");
            }
            return branch;
        }

        private static Dictionary<String, StoredFile> FindRepo(StoredBranch branch, String repo)
        {
            if (!branch.Repos.TryGetValue(repo, out Dictionary<String, StoredFile> files))
            {
                throw new InvalidOperationException("Repository " + repo + " does not exist");
            }
            return files;
        }

        private static StoredFile FindFile(StoredBranch branch, String repo, String file)
        {
            if (!FindRepo(branch, repo).TryGetValue(file, out StoredFile stored))
            {
                throw new InvalidOperationException("File " + repo + "/" + file + " does not exist");
            }
            return stored;
        }

        private static String LocalPath(String path)
        {
            return path.Replace('\\', '/');
        }

        private static void WriteLocal(String localDir, String file, String content)
        {
            Directory.CreateDirectory(LocalPath(localDir));
            File.WriteAllText(Path.Combine(LocalPath(localDir), file), content);
        }
    }
}
