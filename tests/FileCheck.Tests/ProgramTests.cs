/*
 * Integration tests that build a served tree and a game tree in a fresh temp directory, run the
 * checker through the stubs/start script, then check the exit code, the output and the files.
 * Game.exe matches, a.pak differs and m1.map is absent from the game tree, so each run should
 * report one missing and one damaged file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FileCheck.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Resolved once and shared by all tests, because every Run call needs the stub paths.
        /// </summary>
        static readonly string Root = FindRoot();
        readonly string served;
        readonly string game;

        public ProgramTests()
        {
            // xUnit builds a new instance per test, so each test gets its own random directory and
            // cannot see another test's repairs.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            served = Path.Combine(dir, "served");
            game = Path.Combine(dir, "game");
            Directory.CreateDirectory(Path.Combine(served, "data/maps"));
            Directory.CreateDirectory(Path.Combine(game, "data"));
            File.WriteAllText(Path.Combine(served, "Game.exe"), "game v2");
            File.WriteAllText(Path.Combine(game, "Game.exe"), "game v2");
            File.WriteAllText(Path.Combine(served, "data/a.pak"), "pak v2");
            File.WriteAllText(Path.Combine(game, "data/a.pak"), "pak v1");
            File.WriteAllText(Path.Combine(served, "data/maps/m1.map"), "map v2");
        }

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the build output until stubs/start exists; at the filesystem root, dir
            // becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "stubs/start")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        (int code, string output, string error) Run(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { WorkingDirectory = game, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["http_proxy"] = "http://127.0.0.1:1";
            info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/win32");
            using var process = Process.Start(info);
            // Both pipes are drained at the same time before WaitForExit, so a child that fills
            // one pipe cannot block while waiting for the other to be read.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            return (process.ExitCode, output.Result, error.Result);
        }

        (int code, string output, string error) Start(params string[] args)
        {
            // The served and game paths always come first, with any mode argument after them.
            return Run(Path.Combine(Root, "stubs/start"), [served, game, .. args]);
        }

        void AssertRepaired()
        {
            foreach (string name in new[] { "Game.exe", "data/a.pak", "data/maps/m1.map" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(served, name)), File.ReadAllBytes(Path.Combine(game, name)));
        }

        [Fact]
        public void CheckRepairsMissingAndDamagedFiles()
        {
            var (code, output, _) = Start();

            Assert.Equal(0, code);
            Assert.Contains("File OK", output);
            Assert.Contains("Files missing: 1 , files damaged (OLD): 1", output);
            AssertRepaired();
        }

        [Fact]
        public void CheckReadsAFileThatIsOpenElsewhere()
        {
            // The held handle only shares reading, so the check must read Game.exe without asking
            // for write access and still count it as good.
            using (File.Open(Path.Combine(game, "Game.exe"), FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Contains("Files missing: 1 , files damaged (OLD): 1", Start().output);
        }

        [Fact]
        public void LogModeWritesEachRepairToTheLog()
        {
            Assert.Equal(0, Start("log").code);

            string log = File.ReadAllText(Path.Combine(game, "data/temp/filecheck/FileCheck.log"));
            Assert.Matches("Missing File: .*/data/maps/m1.map", log);
            Assert.Matches("Wrong CRC File: .*/data/a.pak", log);
            Assert.Contains("File updated: /data/maps/m1.map", log);
            Assert.Contains("Files missing: 1 , files damaged (OLD): 1", log);
        }

        [Fact]
        public void BackgroundModeHidesTheWindowAndRepairs()
        {
            var (code, output, error) = Start("bg");

            Assert.Equal(0, code);
            Assert.Matches(@"ShowWindow\(0x[0-9a-f]+, 0\)", error);
            Assert.DoesNotContain("File OK", output);
            AssertRepaired();
        }

        [Fact]
        public void NoServerExitsWithError()
        {
            // The first run repairs the game tree; the DLL then runs with no tree arguments and
            // must fail with exit code 1.
            Start();
            var (code, output, _) = Run("dotnet", Path.Combine(Root, "src/filecheck/bin/Debug/net10.0/FileCheck.dll"));

            Assert.Equal(1, code);
            Assert.Contains("Cant download file from server", output);
        }
    }
}
