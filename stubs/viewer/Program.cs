// Stand-in for the remote-desktop viewer that the engine starts; it draws no remote screen.
// Arguments: --host HOST:PORT --title TITLE --width W --height H; a password, when there is one,
// is the first line of standard input. It connects to HOST:PORT over TCP, prints "connected",
// prints "first_frame" when the first bytes arrive, and exits 0 when the server closes; a refused
// connection prints the error on standard error and exits 1.
using System;
using System.Net.Sockets;

internal static class Viewer
{
    private static int Main(string[] args)
    {
        string host = Array.IndexOf(args, "--host") >= 0 ? args[Array.IndexOf(args, "--host") + 1] : string.Empty;
        int colon = host.LastIndexOf(':');
        try
        {
            using (TcpClient client = new TcpClient(host.Substring(0, colon), int.Parse(host.Substring(colon + 1))))
            {
                Console.WriteLine("connected");
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[8192];
                bool firstFrame = true;
                while (stream.Read(buffer, 0, buffer.Length) > 0)
                {
                    if (firstFrame) Console.WriteLine("first_frame");
                    firstFrame = false;
                }
                return 0;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
