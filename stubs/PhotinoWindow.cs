// Stand-in for Photino.NET's window, for machines where Photino.Native cannot load (it needs
// glibc 2.38). It serves the page on 127.0.0.1 and shows it in Debian's Chromium, giving the page
// the same window.external messages. Built with -p:UseStubs=true.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Photino.NET;

/// <summary>
/// In this stub, SetTitle, SetUseOsDefaultSize, Center and SetResizable only return this, and
/// SetSize only stores the size for Chromium's --window-size flag. Photino.NET applies each of
/// these to its native window.
/// </summary>
public class PhotinoWindow
{
    // Gives the page Photino's window.external: sendMessage posts, receiveMessage long-polls.
    private const string Bridge = """
        <script>
        window.external = {
          sendMessage: text => fetch('/send', { method: 'POST', body: text }),
          receiveMessage: async callback => {
            for (;;) {
              try {
                const r = await fetch('/receive');
                if (r.status === 200) callback(await r.text());
              } catch { await new Promise(done => setTimeout(done, 1000)); }
            }
          },
        };
        </script>
        """;

    private readonly BlockingCollection<string> _outbox = new();
    private readonly object _handlerLock = new();
    private EventHandler<string>? _onMessage;
    private string _page = "";
    private int _width = 800, _height = 600;

    public PhotinoWindow SetTitle(string title) => this;
    public PhotinoWindow SetUseOsDefaultSize(bool useOsDefaultSize) => this;
    public PhotinoWindow Center() => this;
    public PhotinoWindow SetResizable(bool resizable) => this;

    public PhotinoWindow SetSize(int width, int height)
    {
        (_width, _height) = (width, height);
        return this;
    }

    public PhotinoWindow RegisterWebMessageReceivedHandler(EventHandler<string> handler)
    {
        _onMessage += handler;
        return this;
    }

    public PhotinoWindow Load(string path)
    {
        _page = File.Exists(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
        return this;
    }

    public void SendWebMessage(string message) => _outbox.Add(message);

    public void WaitForClose()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(ctx));
            }
        });

        var profile = Directory.CreateTempSubdirectory("soundmod-chromium-");
        var psi = new ProcessStartInfo("chromium") { UseShellExecute = false };
        foreach (var a in new[]
                 {
                     $"--app=http://127.0.0.1:{port}/", $"--window-size={_width},{_height}",
                     $"--user-data-dir={profile.FullName}", "--no-sandbox", "--no-first-run",
                     "--disable-background-networking", "--disable-component-update", "--disable-sync",
                 })
            psi.ArgumentList.Add(a);
        using (var browser = Process.Start(psi)!)
            browser.WaitForExit();

        listener.Stop();
        try { profile.Delete(true); }
        catch { /* ignore */ }
    }

    private void Serve(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/send")
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var text = reader.ReadToEnd();
                // One message at a time, as a window's message loop would hand them on.
                lock (_handlerLock)
                    _onMessage?.Invoke(this, text);
                ctx.Response.StatusCode = 204;
            }
            else if (path == "/receive")
            {
                // The page asks again after an empty answer.
                if (_outbox.TryTake(out var message, TimeSpan.FromSeconds(25)))
                    Write(ctx, "text/plain", message);
                else
                    ctx.Response.StatusCode = 204;
            }
            else if (path == "/")
            {
                var html = File.ReadAllText(_page);
                var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                Write(ctx, "text/html", head < 0 ? Bridge + html : html.Insert(head + "<head>".Length, Bridge));
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[window] {ex.Message}");
        }
        finally
        {
            ctx.Response.Close();
        }
    }

    private static void Write(HttpListenerContext ctx, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.ContentType = type + "; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
