/*
 * Runs one TCP connection or listener on its own worker thread, exchanging packets framed as one
 * header byte, a four-byte length and that many data bytes. The worker loop, per pass, either
 * receives and parses incoming bytes and then sends queued packets, or accepts pending clients,
 * then sleeps for the Performance interval. Other threads queue packets with Send and end the loop
 * with Stop; the queues, the running flag and the interval are shared under syncRoot. Events are
 * raised on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.DirectoryServices;

namespace Automation
{
	public class SocketThread
	{
		public delegate void ClientConnectedDelegate(object sender,SocketThread socket);
		public event ClientConnectedDelegate ClientConnected;
		
		public delegate void PacketReceivedDelegate(object sender,Packet packet);
		public event PacketReceivedDelegate PacketReceived;
		
		public delegate void SocketErrorDelegate(object sender,System.Exception exception);
		public event SocketErrorDelegate SocketError;
		
		
		/// <summary>
		/// Received bytes not yet consumed as a complete packet; touched only by the worker thread.
		/// </summary>
		List<byte> reading=new List<byte>();
		/// <summary>
		/// Parallel queues: entry i of sendQueueHeaders goes with entry i of sendQueueData, and
		/// both change only under syncRoot.
		/// </summary>
		List<byte> sendQueueHeaders=new List<byte>();
		List<byte[]> sendQueueData=new List<byte[]>();
		
		const int BufferSize=1024;
		const int HeaderSize=5;//Byte-Version-UInt32
		
		Socket sock;
		TcpListener listener;
		
		Thread thread;
		/// <summary>
		/// Milliseconds slept between loop passes; larger values mean fewer passes and slower
		/// reaction to traffic.
		/// </summary>
		int _wait=10;
		bool running;
		/// <summary>
		/// Payload length of the packet at the head of reading, or 0 until its header has been
		/// parsed.
		/// </summary>
		UInt32 dataSize=0;
		
		object syncRoot=new object();
		
		DateTime lastReceive;
		
		public struct Packet
		{
			public SocketThread Source;
			public DateTime Received;
			public byte Header;
			public byte[] Data;
		}
		
		public Socket GetSocket()
		{
			return sock;
		}
		
		public bool Running
		{
			get
			{
				return running;
			}
		}
		public IPEndPoint RemoteEndPoint
		{
			get
			{
				return (IPEndPoint)sock.RemoteEndPoint;
			}
		}
		public DateTime LastReceive
		{
			get
			{
				return lastReceive;
			}
		}
		public int SendQueueCount
		{
			get
			{
				int count=0;
				lock(syncRoot)
				{
					count=sendQueueHeaders.Count;
				}
				return count;
			}
		}
		public object Tag{get;set;}
		
		public int Performance
		{
			get
			{
				int performance=0;
				lock(syncRoot)
				{
					performance=_wait;
				}
				return performance;
			}
			set
			{
				lock(syncRoot)
				{
					_wait=value;
				}
			}
		}
		
		
		public SocketThread(Socket socket)
		{
			sock=socket;
		}
		
		public SocketThread(TcpListener listener)
		{
			this.listener=listener;
		}
		
		/// <summary>
		/// Connects before returning, then starts the worker thread at once.
		/// </summary>
		public static SocketThread NewConnect(string hostname,int port)
		{
			TcpClient tc=new TcpClient();
			tc.Connect(hostname,port);
			SocketThread st=new SocketThread(tc.Client);
			st.Run();
			return st;
		}
		
		/// <summary>
		/// Listens on every local address; accepted clients arrive through ClientConnected.
		/// </summary>
		public static SocketThread NewListen(int port)
		{
			TcpListener tcpl=new TcpListener(IPAddress.Any,port);
			tcpl.Start();
			SocketThread st=new SocketThread(tcpl);
			st.Run();
			return st;
		}
		public static SocketThread NewListen(int port,IPAddress ip)
		{
			TcpListener tcpl=new TcpListener(ip,port);
			tcpl.Start();
			SocketThread st=new SocketThread(tcpl);
			st.Run();
			return st;
		}
		
		public void Run()
		{
			// A second Run while the flag is set throws; after Stop clears it, Run starts a new
			// thread.
			if(!running)
			{
				running=true;
				thread=new Thread(new ThreadStart(_main_loop));
				thread.Start();
			}else
			throw new System.InvalidOperationException("SocketThread is already running!");
		}
		/// <summary>
		/// Only clears the flag; the worker exits after finishing its current pass and sleep.
		/// </summary>
		public void Stop()
		{
			lock(syncRoot)
			{
				if(!running)
					return;
				running=false;
			}
		}
		/// <summary>
		/// Does not end the worker; with both sock and listener null the loop just sleeps each pass
		/// until Stop.
		/// </summary>
		public void Close()
		{
			if(sock!=null)
			{
				sock.Close();
				sock=null;
			}
			if(listener!=null)
			{
				listener.Stop();
				listener=null;
			}
		}
		
		public void StopAndClose()
		{
			try{Stop();}catch{}
			try{Close();}catch{}
		}
		
		void _main_loop()
		{
			bool exit=false;
			while(!exit)
			{
				if(sock!=null)
				{
					_Receive();
					_Send();
				}else if(listener!=null)
				{
					_Listen();
				}
				lock(syncRoot)
				{
					if(!running)
					{
						exit=true;//We should not close the socket here since _main_loop() is a different thread from the thread that created the socket.
					}
					// A socket that reports not connected ends the loop on the next check.
					if(sock!=null && !sock.Connected)
					{
						running=false;
					}
					// The sleep runs inside the lock, so Send, Stop and Performance callers can
					// wait up to _wait ms.
					Thread.Sleep(_wait);
				}
			}
		}
		
		void _Listen()
		{
			// With no handler, pending connections are left waiting rather than accepted.
			if(ClientConnected!=null)
			{
				while(listener.Pending())
				{
					// The new SocketThread is not started here; the handler must call Run on it.
					SocketThread st=new SocketThread(listener.AcceptSocket());
					ClientConnected(this,st);
				}
			}
		}
		
		void _Receive()
		{
			try{
				int avail=sock.Available;
				//readable with nothing waiting means the peer has closed, and the receive reads 0
				if(avail>0 || sock.Poll(0,SelectMode.SelectRead))
				{
					// Reads at most 1024 bytes per pass: with 3000 available it reads 1024 now and
					// the rest in later passes; with 0 available but readable it asks for 1 byte.
					byte[] data=new byte[avail>BufferSize?BufferSize:Math.Max(avail,1)];
					int read=sock.Receive(data,data.Length,SocketFlags.None);
					if(read>0)
					{
						byte[] received=new byte[read];
						Array.Copy(data,received,read);
						reading.AddRange(received);
						RaisePacket();
					}
					else throw new SocketException((int)System.Net.Sockets.SocketError.Disconnecting);
				}
			}catch(System.Exception ex)
			{
				try{Stop();}catch{}
				try{Close();}catch{}
				if(SocketError!=null)
				{
					SocketError(this,ex);
				}
			}
		}
		public void Send(byte Header,byte[] Data)
		{
			lock(syncRoot)
			{
				sendQueueHeaders.Add(Header);
				sendQueueData.Add(Data);
			}
		}
		void _Send()
		{
			// Works only through the count taken at the start, so packets queued meanwhile wait
			// for the next pass; each item is dequeued under the lock but sent outside it.
			int count_requests=0;
			byte tryheader;
			byte[] trydata;
			lock(syncRoot)
			{
				count_requests=sendQueueHeaders.Count;
			}
			while(count_requests > 0)
			{
				count_requests--;
				lock(syncRoot)
				{
					if(sendQueueHeaders.Count==0)
						break;
					tryheader=sendQueueHeaders[0];
					trydata=sendQueueData[0];
					sendQueueHeaders.RemoveAt(0);
					sendQueueData.RemoveAt(0);
				}
				try{
					_Send(tryheader,trydata);
				}catch(Exception ex)
				{
					// A failed send drops that packet and reports it, then continues with the
					// rest; unlike receive errors it does not close the socket.
					if(SocketError!=null)
					{
						SocketError(this,ex);
					}
				}
			}
		}
		void _Send(byte Header,byte[] Data)
		{
			byte[] body=new byte[HeaderSize+Data.Length];
			body[0]=Header;
			// Example: header 7 with 3 data bytes gives 8 bytes: 07, the length in the machine's
			// byte order (03 00 00 00 on little-endian), then the data.
			Array.Copy(BitConverter.GetBytes((UInt32)Data.Length),0,body,1,4);
			Array.Copy(Data,0,body,HeaderSize,Data.Length);
			sock.Send(body,body.Length,SocketFlags.None);
		}
		void RaisePacket()
		{
			// Without a PacketReceived handler nothing is parsed and bytes keep accumulating in
			// reading.
			bool go_on=(PacketReceived==null?false:true);
			while(go_on)
			{
				if(dataSize==0 && reading.Count >= HeaderSize)
				{
					// Reads the length from bytes 1 to 4 of the buffered header.
					dataSize=BitConverter.ToUInt32(reading.GetRange(0,HeaderSize).ToArray(),1);
				}
				//an empty packet keeps dataSize at 0, and is complete with its header alone
				if(reading.Count >= dataSize+HeaderSize)
				{
					Packet pkt=new Packet();
					pkt.Source=this;
					pkt.Received=DateTime.Now;
					pkt.Data=reading.GetRange(HeaderSize,(int)dataSize).ToArray();
					pkt.Header=reading[0];
					lastReceive=DateTime.Now;
					// Drops the consumed frame and loops, so several packets arriving in one read
					// are raised one after another.
					reading.RemoveRange(0,(int)dataSize+HeaderSize);
					dataSize=0;
					if(PacketReceived!=null)
					{
						PacketReceived(this,pkt);
					}
				}else{
					go_on=false;
				}
			}
		}
	}
}
