using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;

namespace _4chan.org_Leecher {
    // This tool automatically downloads all the images of a 4chan.org thread/board/etc
    internal class Program {
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private static void showConsole(bool bVisible) {
            // The window is located by its title, so this depends on Console.Title being set
            // before the call. If another window has the same title, that window may be the one
            // found.
            IntPtr windowhandle = FindWindow(null, Console.Title);

            if (windowhandle != IntPtr.Zero) {
                if (bVisible) {
                    // 1 and 0 are the Win32 SW_SHOWNORMAL and SW_HIDE commands.
                    ShowWindow(windowhandle, 1);
                }
                else {
                    ShowWindow(windowhandle, 0);
                }
            }
        }
        // Finds all images in a given thread
        private static List<string> findThreadImages(string url) {
            // The result that is returned
            List<string> result = new List<string>();
            // Creates the web client
            WebClient webClient = new WebClient();
            string threadTxt = "";
            try {
                // Download the 4chan.org thread page.
                Console.WriteLine("Downloading thread index... (" + url + ")");
                // On failure threadTxt stays empty, so the regex finds nothing and an empty list
                // is returned. A missing thread never aborts a board-wide scan.
                threadTxt = webClient.DownloadString(url);
            }
            catch (WebException) {
                Console.WriteLine("Thread not found. (" + url + ")");
            }
            finally {
                webClient.Dispose();
            }

            // Find all image urls
            MatchCollection results = Regex.Matches(threadTxt, "File(?: : )?<a href=\"(.*?)\" target=\"_blank\">([\\d]+\\.[\\w]+)</a>");
            foreach (Match match in results) {
                result.Add(match.Groups[1].Value);
            }
            return result;
        }
        // Finds all thread images in a given board
        private static List<string> findBoardImages(string url) {
            // The result that is returned
            List<string> result = new List<string>();
            // Creates the web client
            WebClient webClient = new WebClient();
            string boardHTML = "";
            try {
                // Downloads the 4chan.org board index
                Console.WriteLine("Downloading board index... (" + url + ")");
                boardHTML = webClient.DownloadString(url);
            }
            catch (WebException e) {
                // A failed board index is passed up to Main, which reports it and exits with -1.
                throw e;
            }
            finally {
                webClient.Dispose();
            }
            // Determines the category, the first folder after 4chan.org/ whatever the host
            int lastSlash = url.IndexOf("/", url.IndexOf("4chan.org") + 10);
            if (lastSlash == -1) {
                throw new ArgumentException("Could not find category!");
            }
            string category = url.Substring(0, lastSlash + 1);

            // Find all posts(threads) 
            MatchCollection boardResult = Regex.Matches(boardHTML, "\\[<a href=\"(res/\\d+\\.html)\">Reply</a>]");
            Console.WriteLine("Total threads: " + boardResult.Count);
            // Find all images in all posts
            foreach (Match match in boardResult) {
                // Thread links are relative ("res/123.html") and resolve against the category
                // base. The same image may appear in more than one list. Any repeats are caught by
                // the File.Exists check.
                result.AddRange(findThreadImages(category + match.Groups[1]));
            }
            return result;
        }
        // Finds all images on all pages of a given board
        private static List<string> findAllImages(string url) {
            // The result that is returned
            List<string> result = new List<string>();
            // Determines the category
            int lastSlash = url.LastIndexOf("/");
            if (lastSlash == -1) {
                throw new ArgumentException("Could not find category!");
            }
            string category = url.Substring(0, lastSlash + 1);
            // Get all images from the main page as well
            result.AddRange(findBoardImages(category + "imgboard.html"));
            // Get images from all pages
            for (int i = 1; i < 11; i++) {
                result.AddRange(findBoardImages(category + i + ".html"));
            }
            return result;
        }
        private static int Main(string[] args) {
            Console.Title = "4chan.org Leecher/Dumper";
            // Obtains the parameters
            string url = "";
            string parentFolder = ""; // The folder where the files will be downloaded to
            bool hideWindow = false;
            bool downloadReplies = false;
            bool downloadAll = false;

            // Flags are read only when a folder is also given, because with one or two arguments
            // everything is positional.
            if (args.Length == 1) {
                url = args[0];
            }
            else if (args.Length == 2) {
                url = args[0];
                parentFolder = args[1];
            }
            else if (args.Length > 2) {
                url = args[0];
                parentFolder = args[1];
                for (int i = 2; i < args.Length; i++) {
                    if (args[i].ToLower() == "hide" || args[i].ToLower() == "-hide") {
                        hideWindow = true;
                    }
                    else if (args[i].ToLower() == "all" || args[i].ToLower() == "-all") {
                        downloadAll = true;
                    }
                    else if (args[i].ToLower() == "replies" || args[i].ToLower() == "-replies") {
                        downloadReplies = true;
                    }
                    else {
                        Console.WriteLine("Error: Unknown console parameter: " + args[i]);
                        return -1;
                    }
                }
            }
            else {
                Console.WriteLine("Error! Usage: dump4chan.exe [url] [folder] [replies|all|hide]");
                return -1;
            }
            // The replies and all modes pick different collectors and cannot be combined.
            if (downloadReplies && downloadAll) {
                Console.WriteLine("Error! Parameter (-all) does not like parameter (-replies)!");
                return -1;
            }
            // Checks if a 4chan.org URL was given
            if (url.IndexOf("4chan.org") == -1) {
                Console.WriteLine("Error! Invalid 4chan.org url");
                return -1;
            }
            // Hides the console window
            if (hideWindow) {
                showConsole(false);
            }
            // Determines the folder where the files will be downloaded to.
            if (parentFolder == string.Empty) {
                DateTime date = DateTime.Now;
                parentFolder = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
                parentFolder += date.ToString("ddMMyyHHmmss");
                Match m = Regex.Match(url, "http://[\\w]+\\.4chan\\.org/([\\w]+)/");
                if (m.Success)
                    parentFolder = parentFolder + "_" + m.Groups[1].Value;
                else
                    parentFolder += "_un";
            }
            // Creates the parent folder
            if (!Directory.Exists(parentFolder)) {
                Directory.CreateDirectory(parentFolder);
            }
            // Creates the downloader
            WebClient webClient = new WebClient();
            // Finds all image urls
            List<string> imageList;
            try {
                if (downloadReplies) {
                    imageList = findBoardImages(url);
                }
                else if (downloadAll) {
                    imageList = findAllImages(url);
                }
                else {
                    imageList = findThreadImages(url);
                }
            }
            catch (WebException e) {
                Console.WriteLine("Error: " + e.Message);
                return -1;
            }
            catch (ArgumentException e) {
                Console.WriteLine("Error: " + e.Message);
                return -1;
            }

            // Progress counters
            int imgNumTotal = imageList.Count;
            // The counter starts at 1 so the messages read "1 of N". It is incremented on every
            // path, including skips and failures.
            int imgNumNow = 1;
            // The actual downloading part
            foreach (string img in imageList) {
                Console.WriteLine("Downloading " + imgNumNow + " of " + imgNumTotal + "...");
                // The file name follows the last slash or backslash, so it can't leave the folder
                int lastSlash = img.LastIndexOfAny(new char[] { '/', '\\' });
                if (lastSlash == -1) {
                    Console.WriteLine("Error: Could not get filename");
                    imgNumNow++;
                    continue;
                }
                string fileName = img.Substring(lastSlash);
                // Checks if the image already exists
                if (File.Exists(parentFolder + Path.DirectorySeparatorChar + fileName)) {
                    Console.WriteLine("Image " + imgNumNow + " was already available.");
                    imgNumNow++;
                    continue;
                }
                try {
                    // Passes the URLs to the downloader             
                    webClient.DownloadFile(img, parentFolder + Path.DirectorySeparatorChar + fileName);
                }
                catch (WebException e) {
                    Console.WriteLine("Error: " + e.Message);
                }
                imgNumNow++;
            }
            return 0;
        }
    }
}
