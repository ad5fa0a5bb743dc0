using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Sync service (installed as 凉茶同步服务.exe): the launcher starts it in the background with
// --port 7788 and asks GET /api/status for its version before it starts another one.
internal class LiangChaSync
{
    const int SYNC_VERSION = 75;

    static void Main(string[] args)
    {
        int port = 7788;
        for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--port") port = int.Parse(args[i + 1]);
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // Requests are answered one at a time until the process is ended.
        while (true)
        {
            using (TcpClient c = listener.AcceptTcpClient())
            {
                c.ReceiveTimeout = 5000;
                try { Answer(c.GetStream()); } catch {}
            }
        }
    }

    static void Answer(NetworkStream ns)
    {
        StreamReader reader = new StreamReader(ns, Encoding.ASCII);
        // Request line, for example "GET /api/status HTTP/1.1"; the headers are read and skipped.
        string[] request = (reader.ReadLine() ?? "").Split(' ');
        for (string h = reader.ReadLine(); !string.IsNullOrEmpty(h); h = reader.ReadLine()) {}
        bool status = request.Length > 1 && request[0] == "GET" && request[1] == "/api/status";
        byte[] body = Encoding.UTF8.GetBytes(status ? "{\"version\": " + SYNC_VERSION + "}" : "not found");
        string head = "HTTP/1.1 " + (status ? "200 OK" : "404 Not Found") + "\r\nContent-Type: " + (status ? "application/json" : "text/plain")
            + "; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
        byte[] headBytes = Encoding.ASCII.GetBytes(head);
        ns.Write(headBytes, 0, headBytes.Length);
        ns.Write(body, 0, body.Length);
    }
}
