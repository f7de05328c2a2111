// A stand-in for the image board's web server at 4chan.org, for machines with no internet.
// dump4chan reaches it as its http_proxy. It serves a folder laid out as
// <folder>/<board>/<thread number>/<image files> in the old markup that dump4chan parses.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace fourchan {
    internal class Program {
        // Usage: fourchan <folder> <port>
        private static void Main(string[] args) {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[1]);
            while (true) {
                using (TcpClient client = listener.AcceptTcpClient()) {
                    serve(client.GetStream(), args[0]);
                }
            }
        }
        // Answers one request and closes the connection
        private static void serve(NetworkStream stream, string root) {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string[] request = (reader.ReadLine() ?? "").Split(' ');
            string host = "";
            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) {
                if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) {
                    host = line.Substring(5).Trim();
                }
            }
            // Through a proxy the request line holds the whole URL
            string path = request.Length > 1 ? request[1] : "/";
            if (path.StartsWith("http://")) {
                Uri uri = new Uri(path);
                host = uri.Authority;
                path = uri.AbsolutePath;
            }
            byte[] body = find(root, host, path.Split('/', StringSplitOptions.RemoveEmptyEntries));
            string status = body == null ? "404 Not Found" : "200 OK";
            body = body ?? new byte[0];
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n"));
            stream.Write(body);
        }
        // Returns what a path holds, or null where there is nothing
        private static byte[] find(string root, string host, string[] parts) {
            string board = Path.Combine(root, parts.Length > 0 ? parts[0] : "");
            if (parts.Length < 2 || !Directory.Exists(board)) {
                return null;
            }
            string[] threads = Directory.GetDirectories(board).OrderBy(t => long.Parse(Path.GetFileName(t))).ToArray();
            string html = "";
            // A board page: imgboard.html is page 0, 1.html to 10.html follow, three threads a page
            Match page = Regex.Match(parts[1], "^(imgboard|[1-9]|10)\\.html$");
            if (parts.Length == 2 && page.Success) {
                int number = page.Groups[1].Value == "imgboard" ? 0 : int.Parse(page.Groups[1].Value);
                foreach (string thread in threads.Skip(number * 3).Take(3)) {
                    html += "[<a href=\"res/" + Path.GetFileName(thread) + ".html\">Reply</a>]\n";
                }
                return Encoding.UTF8.GetBytes(html);
            }
            if (parts.Length != 3) {
                return null;
            }
            // A thread page links each file of the thread
            string threadFolder = Path.Combine(board, Path.GetFileNameWithoutExtension(parts[2]));
            if (parts[1] == "res" && parts[2].EndsWith(".html") && Directory.Exists(threadFolder)) {
                foreach (string file in Directory.GetFiles(threadFolder).Select(Path.GetFileName).Order()) {
                    html += "File : <a href=\"http://" + host + "/" + parts[0] + "/src/" + file + "\" target=\"_blank\">" + file + "</a>\n";
                }
                return Encoding.UTF8.GetBytes(html);
            }
            // An image, from whichever thread folder holds it
            string image = threads.Select(t => Path.Combine(t, parts[2])).FirstOrDefault(File.Exists);
            return parts[1] == "src" && image != null ? File.ReadAllBytes(image) : null;
        }
    }
}
