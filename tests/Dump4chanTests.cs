using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace dump4chan.Tests {
    // Starts the stand-in board server (stubs/fourchan) on a free loopback port
    public class BoardServer : IDisposable {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        public static readonly string Board = Path.Combine(Root, "stubs/fourchan/board/b");
        public readonly int Port;
        private readonly Process server;

        public BoardServer() {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "run --project stubs/fourchan -- stubs/fourchan/board " + Port) {
                WorkingDirectory = Root, RedirectStandardOutput = true
            };
            server = Process.Start(start);
            // Waits until it listens
            while (server.StandardOutput.ReadLine() is string line && !line.StartsWith("Listening")) { }
        }

        public void Dispose() {
            server.Kill(true);
        }
    }

    // Runs dump4chan.exe under mono, as a user runs it, against the stand-ins
    public class Dump4chanTests : IClassFixture<BoardServer> {
        private const string Thread = "http://img.4chan.org/b/res/1001.html";
        private const string Page = "http://img.4chan.org/b/imgboard.html";
        private readonly BoardServer server;
        private readonly string work = Directory.CreateTempSubdirectory("dump4chan").FullName;

        public Dump4chanTests(BoardServer server) {
            this.server = server;
        }

        private (int code, string output) run(params string[] args) {
            ProcessStartInfo start = new ProcessStartInfo("mono") {
                WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.ArgumentList.Add(Path.Combine(BoardServer.Root, "src/bin/Debug/net48/dump4chan.exe"));
            foreach (string arg in args) {
                start.ArgumentList.Add(arg);
            }
            start.Environment["http_proxy"] = "http://127.0.0.1:" + server.Port;
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(BoardServer.Root, "stubs/user32");
            Process process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        // The names of the files in a folder of the work directory
        private string[] saved(string folder) {
            return Directory.GetFiles(Path.Combine(work, folder)).Select(Path.GetFileName).Order().ToArray();
        }

        // The names of the sample board's images in the given threads
        private static string[] images(params string[] threads) {
            return threads.SelectMany(t => Directory.GetFiles(Path.Combine(BoardServer.Board, t))).Select(Path.GetFileName).Order().ToArray();
        }

        [Fact]
        public void ArgumentErrorsExitWithTheirMessage() {
            Assert.Equal((255, "Error! Usage: dump4chan.exe [url] [folder] [replies|all|hide]\n"), run());
            Assert.Equal((255, "Error: Unknown console parameter: more\n"), run(Thread, "pictures", "more"));
            Assert.Equal((255, "Error! Parameter (-all) does not like parameter (-replies)!\n"), run(Page, "pictures", "all", "-replies"));
            Assert.Equal((255, "Error! Invalid 4chan.org url\n"), run("http://img.example.org/b/res/1001.html", "pictures"));
        }

        [Fact]
        public void ThreadImagesAreSavedByteForByte() {
            Assert.Equal(0, run(Thread, "pictures").code);
            Assert.Equal(images("1001"), saved("pictures"));
            foreach (string image in images("1001")) {
                Assert.Equal(File.ReadAllBytes(Path.Combine(BoardServer.Board, "1001", image)), File.ReadAllBytes(Path.Combine(work, "pictures", image)));
            }
        }

        [Fact]
        public void RepliesSavesEveryThreadOfOnePage() {
            Assert.Equal(0, run(Page, "pictures", "replies").code);
            Assert.Equal(images("1001", "1002", "1003"), saved("pictures"));
            // A host longer than img.4chan.org finds the same board
            Assert.Equal(0, run("http://boards.4chan.org/b/imgboard.html", "boards", "replies").code);
            Assert.Equal(images("1001", "1002", "1003"), saved("boards"));
        }

        [Fact]
        public void AllSavesEveryThreadOfElevenPages() {
            (int code, string output) = run(Page, "pictures", "all");
            Assert.Equal(0, code);
            Assert.Equal(11, output.Split('\n').Count(line => line.StartsWith("Downloading board index")));
            Assert.Equal(images("1001", "1002", "1003", "1004"), saved("pictures"));
        }

        [Fact]
        public void WithoutAFolderOneIsNamedFromTheDateAndBoard() {
            Assert.Equal(0, run(Thread).code);
            string folder = Path.GetFileName(Assert.Single(Directory.GetDirectories(work)));
            Assert.Matches("^[0-9]{12}_b$", folder);
            Assert.Equal(images("1001"), saved(folder));
        }

        [Fact]
        public void ImagesAlreadyThereAreSkipped() {
            run(Thread, "pictures");
            foreach (string image in images("1001")) {
                File.WriteAllText(Path.Combine(work, "pictures", image), "kept");
            }
            (int code, string output) = run(Thread, "pictures");
            Assert.Equal(0, code);
            Assert.Contains("Image 1 was already available.", output);
            Assert.Contains("Image 2 was already available.", output);
            Assert.All(images("1001"), image => Assert.Equal("kept", File.ReadAllText(Path.Combine(work, "pictures", image))));
        }

        [Fact]
        public void MissingThreadIsReportedAndMissingPageIsAnError() {
            (int code, string output) = run("http://img.4chan.org/b/res/1999.html", "pictures");
            Assert.Equal(0, code);
            Assert.Contains("Thread not found. (http://img.4chan.org/b/res/1999.html)", output);
            Assert.Empty(saved("pictures"));
            (code, output) = run("http://img.4chan.org/z/imgboard.html", "pictures", "replies");
            Assert.Equal(255, code);
            Assert.Contains("Error: ", output);
        }

        [Fact]
        public void HideHidesTheConsoleAndStillDownloads() {
            (int code, string output) = run(Thread, "pictures", "hide");
            Assert.Equal(0, code);
            Assert.Contains("console window hidden", output);
            Assert.Equal(images("1001"), saved("pictures"));
        }
    }
}
