/*
 * Wraps an HL7ClientHost built from the host and port, and forwards Start, StopAsync, SendHL7Async
 * and Dispose to it. Event subscriptions pass straight through to the host's own events, so
 * handlers receive the HL7ClientHost, not this wrapper, as sender.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ObneRen
{
    /// <summary>
    /// TcpClient ベースのクライアント（リトライ & 切断検知）
    /// </summary>
    public sealed class HL7Client : HL7HostInterface
    {
        private readonly HL7ClientHost _client;
        /// <summary>
        /// These add/remove accessors keep no delegates of their own. Subscribing or unsubscribing,
        /// before or after Start, acts directly on the wrapped host's event.
        /// </summary>
        public event EventHandler<HostStatusEventArgs> StatusChanged
        {
            add { _client.StatusChanged += value; }
            remove { _client.StatusChanged -= value; }
        }
        public event EventHandler<HL7RecvEventArgs> HL7Received
        {
            add { _client.HL7Received += value; }
            remove { _client.HL7Received -= value; }
        }
        public event EventHandler<byte[]> Received
        {
            add { _client.Received += value; }
            remove { _client.Received -= value; }
        }

        public HL7Client(string host, int port)
        {
            _client = new HL7ClientHost(host, port);
        }

        public void Start()
        {
            _client.Start();
        }

        public Task StopAsync()
        {
            return _client.StopAsync();
        }

        /// <summary>
        /// 接続中に HL7 メッセージ（文字列）を送る
        /// </summary>
        public Task SendHL7Async(string hl7)
        {
            return _client.SendHL7Async(hl7);
        }

		public void Dispose()
		{
			_client.Dispose();
		}
	}
}
