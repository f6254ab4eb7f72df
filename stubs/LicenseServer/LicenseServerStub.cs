/*
 * Stand-in for the licence server, which cannot be had here. It listens on loopback and answers
 * /activate, /validate and /deactivate by refusing every request: status 403 with a plain-text
 * message. Any other path gets 404. It never issues a token. Run it as
 * "mono LicenseServer.exe http://127.0.0.1:8787/" and point AppState.ServerUrl at that address.
 */
using System.Net;
using System.Text;

namespace PhraseLooper;

public static class LicenseServerStub
{
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(() => Serve(listener));
        return listener;
    }

    private static async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            string path = context.Request.Url!.AbsolutePath;
            bool known = path is "/activate" or "/validate" or "/deactivate";
            context.Response.StatusCode = known ? 403 : 404;
            byte[] body = Encoding.UTF8.GetBytes(known
                ? $"Licence server stand-in: {path.TrimStart('/')} refused."
                : "Not found.");
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8787/";
        Start(prefix);
        Console.WriteLine("Licence server stand-in refusing every request at " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }
}
