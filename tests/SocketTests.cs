/*
 * Acts as the browser extension, using one shared WebSocket to send JSON messages to the socket
 * part's own server. The tests then ask the host for the document or status of a process. Messages
 * are handled asynchronously, so reads poll until the document appears. The fixture, and with it
 * the part's stored documents, is shared by every test in the class, which is why each test uses
 * its own process ids.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using Xunit;

namespace Tests;

/// <summary>The part loaded by the host, and the browser extension's socket, kept open as the extension keeps it.</summary>
public sealed class SocketHostFixture : IDisposable
{
    /// <summary>
    /// The host starts before the client connects, so the part's server is already listening on its
    /// fixed port.
    /// </summary>
    public TestHost Host { get; } = new TestHost(typeof(SocketDocumentRetreiver)).Start();
    public ClientWebSocket Client { get; } = new();

    public SocketHostFixture()
    {
        Client.ConnectAsync(new Uri($"ws://127.0.0.1:{DocumentSocketServer.PORT}/"), CancellationToken.None).Wait();
        // The served websocket-sharp build fails a session whose first message arrives before it has
        // finished opening (it uses delegate BeginInvoke, which .NET does not support).
        Thread.Sleep(500);
    }

    public void Dispose()
    {
        Client.Dispose();
        Host.Dispose();
    }
}

/// <summary>The browser extension's side: JSON messages over a WebSocket to the part's own server.</summary>
public class SocketTests : IClassFixture<SocketHostFixture>
{
    private readonly TestHost _host;
    private readonly ClientWebSocket _client;

    public SocketTests(SocketHostFixture fixture) => (_host, _client) = (fixture.Host, fixture.Client);

    private void Send(string json)
    {
        // ClientWebSocket allows only one send at a time, so sends are serialized on the client
        // object.
        lock (_client)
            _client.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
    }

    private DocumentInfo WaitForDocument(string process, int? pid)
    {
        // Polls every 50 ms for up to 10 seconds, and returns null if no document arrived by then.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        DocumentInfo document;
        while ((document = _host.Track(process, "", pid)) == null && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        return document;
    }

    private ApplicationStatus? Status(string process, int? pid) =>
        _host.Host.GetStatus(new ActiveProcess { ProcessName = process, ProcessId = pid });

    [Fact]
    public void A_browser_tab_is_the_document_of_its_process()
    {
        Send("{\"ProcessName\":\"firefox\",\"ProcessId\":4101,\"Title\":\"News\",\"Url\":\"https://news.example.org/today?x=1\"}");

        var document = WaitForDocument("firefox", 4101);
        Assert.Equal(("news.example.org", "https://news.example.org/today?x=1", "Url", "News"),
            (document.DocumentGroupName, document.DocumentName, document.DocumentType, document.Title));

        // This message has no ProcessId, yet a brave process with an unseen id still gets its
        // document, while notepad gets none.
        Send("{\"ProcessName\":\"chrome\",\"Title\":\"Mail\",\"Url\":\"https://mail.example.org/\"}");
        Assert.Equal("mail.example.org", WaitForDocument("brave", 4102).DocumentGroupName);
        Assert.Null(_host.Track("notepad", "", 4103));
    }

    [Fact]
    public void Private_window_status_follows_the_message()
    {
        // IsPrivate sets the status per process id. An id the extension never sent has no status
        // at all.
        Send("{\"ProcessName\":\"firefox\",\"ProcessId\":4201,\"IsPrivate\":true,\"Url\":\"https://a.example.org/\"}");
        Send("{\"ProcessName\":\"firefox\",\"ProcessId\":4202,\"IsPrivate\":false,\"Url\":\"https://b.example.org/\"}");
        WaitForDocument("firefox", 4201);
        WaitForDocument("firefox", 4202);

        Assert.Equal(ApplicationStatus.ActiveButPrivate, Status("firefox", 4201));
        Assert.Equal(ApplicationStatus.Active, Status("firefox", 4202));
        Assert.Null(Status("firefox", 4203));
    }

    [Fact]
    public void Documents_given_by_the_extension_and_unparsable_urls()
    {
        Send("{\"ProcessName\":\"edge\",\"ProcessId\":4301,\"DocumentType\":\"Pdf\",\"Document\":\"/docs/a.pdf\",\"DocumentName\":\"A\",\"DocumentGroup\":\"Docs\"}");
        // A UrlServer document is grouped by the last path segment of its name, here plan.dwg.
        Send("{\"ProcessName\":\"edge\",\"ProcessId\":4302,\"DocumentType\":\"UrlServer\",\"DocumentName\":\"https://files.example.org/share/plan.dwg\"}");
        Send("{\"ProcessName\":\"edge\",\"ProcessId\":4303,\"Url\":\"not a url\"}");
        // This message is sent last so that, once it is tracked, the earlier messages on the same
        // socket have been handled too. The unparsable URL before it leaves its process with no
        // document.
        Send("{\"ProcessName\":\"edge\",\"ProcessId\":4304,\"Url\":\"https://done.example.org/\"}");
        WaitForDocument("edge", 4304);

        var given = _host.Track("edge", "", 4301);
        Assert.Equal(("Docs", "A", "Pdf"), (given.DocumentGroupName, given.DocumentName, given.DocumentType));
        Assert.Equal("plan.dwg", _host.Track("edge", "", 4302).DocumentGroupName);
        Assert.Null(_host.Track("edge", "", 4303));
    }
}
