/*
 * Adapts an HL7ServerHost listener to HL7HostInterface. The constructor forwards the host's
 * HL7Received and Received events with this object as sender, and it turns client disconnects into
 * Disconnected status events. Start and StopAsync wrap the host's calls with status notifications,
 * and sending is not offered in this server mode. The file also defines the shared interface, the
 * status enum and the two event argument types.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CaltetiaCtrls;

namespace ObneRen
{
    /// <summary>
    /// TcpListener ベースのサーバー。HL7ServerHost の受信・切断イベントを中継する。
    /// </summary>
    public sealed class HL7Server : HL7HostInterface
    {
        private readonly HL7ServerHost _server;

        /// <summary>
        /// Initialised with an empty delegate, so raising the event needs no null check even when
        /// nothing is subscribed.
        /// </summary>
        public event EventHandler<HostStatusEventArgs> StatusChanged = delegate { };
        public event EventHandler<HL7RecvEventArgs> HL7Received = delegate { };
        public event EventHandler<byte[]> Received = delegate { };

        public HL7Server(IPAddress ip, int port)
        {
            _server = new HL7ServerHost(ip, port);

            _server.HL7Received += (s, e) => {
                HL7Received(this, e); // ← ここに集約
            };
            _server.Received += (s, data) => {
                Received(this, data);
            };

            _server.ClientDisconnected += (s, remote) =>
                StatusChanged(this, new HostStatusEventArgs(HostStatus.Disconnected, "Client disconnected: " + remote));
        }

        public void Start()
        {
            _server.Start();
            // Connected is reported as soon as the host's Start returns, before any client has
            // connected.
            StatusChanged(this, new HostStatusEventArgs(HostStatus.Connected, "Server listening"));
        }

        public async Task StopAsync()
        {
            // Stopped is raised twice, before and after the host finishes stopping; the message
            // text tells the two apart.
            StatusChanged(this, new HostStatusEventArgs(HostStatus.Stopped, $"Server stopping..."));
            await _server.StopAsync().ConfigureAwait(false);
            StatusChanged(this, new HostStatusEventArgs(HostStatus.Stopped, $"Server stopped"));
        }

        public Task SendHL7Async(string hl7)
        {
            throw new NotSupportedException("SendHl7Async is supported only in client mode.");
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    public interface HL7HostInterface : IDisposable
    {
        event EventHandler<HostStatusEventArgs> StatusChanged;
        event EventHandler<HL7RecvEventArgs> HL7Received;
        event EventHandler<byte[]> Received;

        void Start();
        Task StopAsync();

        /// <summary>
        /// 単一HL7メッセージを送信（Client時はTCPで送信、Server時は未対応）
        /// </summary>
        Task SendHL7Async(string hl7);
    }

	public enum HostStatus
	{
		Stopped,
		Connecting,
		Connected,
		Retrying,
		Disconnected,
		Faulted
	}

    public sealed class HostStatusEventArgs : EventArgs
    {
        public HostStatus Status { get; }
        public string Message { get; }

        public HostStatusEventArgs(HostStatus status, string message)
        {
            Status = status;
            Message = message;
        }
    }

    /// <summary>
    /// HL7受信イベント（モニタ/ログ用）
    /// </summary>
    public sealed class HL7RecvEventArgs : EventArgs
    {
        public string HL7Text { get; }
        /// <summary>
        /// The session that received the text, so a handler can reply on the same connection, as
        /// the ACK sending does.
        /// </summary>
        public HL7Session HL7session { get; }
        public HL7RecvEventArgs(string hl7, HL7Session session)
        {
            HL7Text = hl7;
            HL7session = session;
        }
    }
}
