/*
 * Runs a background reader that pulls packets from a GXProtocol until it is stopped or the
 * protocol disconnects. Each packet goes to the handler subscribed for its endpoint and command if
 * one exists, and otherwise to ProcessMessage, which by default raises OnReceive. Start must be
 * called to begin reading, and all handlers run on the reader thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace LibGX2
{
	public class GxProtocolManager
	{
		private GXProtocol _Protocol;
		private Thread _ReaderThread;
		public delegate void PacketHandler(GXPacket packet, GxProtocolManager manager);
		public event PacketHandler OnReceive;
		public event EventHandler OnDisconnect;

		private Dictionary<UInt32, PacketHandler> _Subscriptions = new Dictionary<UInt32, PacketHandler>();

		private void FireOnReceive(GXPacket packet)
		{
			PacketHandler handler = this.OnReceive;
			if (handler != null)
			{
				if (packet != null)
				{
					handler(packet, this);
				}
			}
		}
		private void FireOnDisconnect()
		{
			EventHandler handler = this.OnDisconnect;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			} 
		}

		public void SubscribeToEvent(UInt16 endPoint, UInt16 command, PacketHandler handler)
		{
			// The endpoint fills the high 16 bits and the command the low 16, so endpoint 2 with
			// command 5 gives 0x00020005. Repeated subscriptions to one key are chained into a
			// single multicast delegate.
			UInt32 index = ((uint)endPoint << 16) | command;
			lock (_Subscriptions)
			{
				if (_Subscriptions.ContainsKey(index))
				{
					_Subscriptions[index] += handler;
				}
				else
				{
					_Subscriptions[index] = handler;
				}
			}
		}

		public GxProtocolManager(GXProtocol protocol)
		{
			this._Protocol = protocol;
			this._ReaderThread = new Thread(ReaderThread);
		}

		public GxProtocolManager(Stream stream)
		{
			this._Protocol = new GXProtocol(stream);
			this._ReaderThread = new Thread(ReaderThread);
		}

		private bool CheckSubscription(GXPacket packet)
		{
			UInt32 index;
			// Packets missing either code skip subscriptions and fall through to ProcessMessage.
			if (packet.EndPoint != null && packet.Command != null)
			{
				index = ((uint)packet.EndPoint << 16) | (uint)packet.Command;
				lock (_Subscriptions)
				{
					if (_Subscriptions.ContainsKey(index))
					{
						// The handler runs while the lock is held, so SubscribeToEvent calls from
						// other threads wait until it returns.
						_Subscriptions[index](packet, this);
						return true;
					}
				}
			}
			return false;
		}
		private volatile bool _Running = true;
		private void ReaderThread()
		{
			while (_Running && !this._Protocol.Disconnected)
			{

				GXPacket p = this._Protocol.ReadPacket();
				if (p != null)
				{
					if (!CheckSubscription(p))
					{
						ProcessMessage(p);	
					}
				}
			}
			// OnDisconnect fires only when the protocol reports disconnection, not when Stop ended
			// the loop.
			if (_Protocol.Disconnected)
			{
				
				this.FireOnDisconnect();
				Console.WriteLine("Disconnected...");
			}
				Console.WriteLine("End of reader thread");
		}

		public string Name
		{
			get { return this._ReaderThread.Name; }
			set { this._ReaderThread.Name = value; }
		}



		public void Start()
		{
			this._ReaderThread.Start();
		}

		public void Stop()
		{
			this._Running = false;
			// The running flag is checked only between ReadPacket calls, so this waits up to 2.5
			// seconds for the loop to notice before aborting the thread.
			if (this._ReaderThread.IsAlive && !this._ReaderThread.Join(2500))
				this._ReaderThread.Abort();
		}

		public void WritePacket(GXPacket packet)
		{
			this._Protocol.WritePacket(packet);
		}

		protected virtual void ProcessMessage(GXPacket packet)
		{
			FireOnReceive(packet);
		}

	}
}
