/*
 * Drives the compiled migration tool end to end through the dotnet host and judges it only by what
 * it prints and by the JSON store file it leaves behind. Each test instance gets its own temporary
 * folder and store copy, set up in the constructor and deleted in Dispose. One test checks a full
 * migration and then a rerun over the same store, and the theory checks that bad runs report an
 * error and change nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace SCMMigrate.Tests
{
    // Runs the built program as a user does, in a scratch folder holding a copy of the sample store.
    public class MigrationTests : IDisposable
    {
        private readonly String workDir = Directory.CreateTempSubdirectory("scmmigrate").FullName;

        public MigrationTests()
        {
            // The sample store must sit beside the test assembly, and its name matches the
            // localhost and 4900 arguments the tests pass.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "localhost_4900.json"), StorePath);
        }

        public void Dispose()
        {
            Directory.Delete(workDir, true);
        }

        private String StorePath => Path.Combine(workDir, "localhost_4900.json");

        private String Run(params String[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SCMMigrate.dll"));
            foreach (String arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            // Output is read to the end before waiting, so a full pipe cannot stall the child
            // process; the exit code is never checked.
            String output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void MigratesEveryRepositoryAndFileHistoryIntoNewMainline()
        {
            String output = Run("Fix1", "Main", "NewMain", "admin", "secret", "localhost", "4900");

            Assert.DoesNotContain("Error", output);
            // On Windows, Path.Combine returns the rooted second path as it is, so this reads
            // C:\SSCMMigrate.log; elsewhere that name is not rooted and means a file with that
            // literal name inside workDir.
            Assert.Equal(output, File.ReadAllText(Path.Combine(workDir, "C:\\SSCMMigrate.log")));
            JsonElement branches = JsonDocument.Parse(File.ReadAllText(StorePath)).RootElement.GetProperty("Branches");
            JsonElement newRepos = branches.GetProperty("NewMain").GetProperty("Repos");
            Assert.Equal(new[] { "NewMain", "NewMain/src", "NewMain/src/lib", "NewMain/Maintenance" }, newRepos.EnumerateObject().Select(repo => repo.Name));
            foreach (JsonProperty repo in branches.GetProperty("Fix1").GetProperty("Repos").EnumerateObject())
            {
                // Maps each Fix1 repository onto its new mainline twin by replacing the leading
                // Main, so Main/src/lib becomes NewMain/src/lib.
                JsonElement newFiles = newRepos.GetProperty("NewMain" + repo.Name.Substring("Main".Length));
                foreach (JsonProperty file in repo.Value.EnumerateObject())
                {
                    Assert.Contains(file.Name + "\n", output);
                    JsonElement[] history = file.Value.GetProperty("History").EnumerateArray().ToArray();
                    JsonElement[] replayed = newFiles.GetProperty(file.Name).GetProperty("History").EnumerateArray().ToArray();
                    Assert.Equal(history.Length, replayed.Length);
                    for (int i = 0; i < history.Length; i++)
                    {
                        // Both Add actions expect the fixed text Added via API, and every other
                        // action expects the check-in prefix followed by the source comment.
                        String comment = history[i].GetProperty("Action").GetString().StartsWith("Add") ? "Added via API" : "Check in by API\n" + history[i].GetProperty("Comment").GetString();
                        Assert.Equal(i + 1, replayed[i].GetProperty("Version").GetInt32());
                        Assert.Equal(history[i].GetProperty("Content").GetString(), replayed[i].GetProperty("Content").GetString());
                        Assert.Equal(comment, replayed[i].GetProperty("Comment").GetString());
                    }
                }
            }

            String rerun = Run("Fix1", "Main", "NewMain", "admin", "secret", "localhost", "4900");
            // On the second run each file is already present, so adding fails once for each
            // repository.
            Assert.Contains("Error adding files to NewMain.\n", rerun);
            Assert.Contains("Error adding files to NewMain/src.\n", rerun);
        }

        /// <summary>
        /// The cases are six arguments with the port missing, a wrong password, and branch Fix2,
        /// which must fail at the root repository lookup.
        /// </summary>
        [Theory]
        [InlineData("Unable to start as there are missing arguments!", "Fix1", "Main", "NewMain", "admin", "secret", "localhost")]
        [InlineData("Unable to log in.", "Fix1", "Main", "NewMain", "admin", "wrong", "localhost", "4900")]
        [InlineData("Unable to get root repository from branch.", "Fix2", "Main", "NewMain", "admin", "secret", "localhost", "4900")]
        public void ReportsErrorAndLeavesStoreUnchanged(String message, params String[] args)
        {
            String before = File.ReadAllText(StorePath);

            Assert.Contains(message, Run(args));
            // Exact text equality shows that the tool wrote nothing to the store.
            Assert.Equal(before, File.ReadAllText(StorePath));
        }
    }
}
