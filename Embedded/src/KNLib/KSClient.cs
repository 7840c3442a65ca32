/*
 * Runs a client for a chat protocol over TCP in which each packet is a list of NUL-separated
 * fields. Connect opens the socket, optionally through a proxy, and starts a thread in ReceiveLoop
 * that reads length-prefixed packets, decodes them through the applet and turns known packet types
 * into events. Send does the reverse: it encodes a token through the applet and frames it with
 * AddLengthPrefix under a lock. A key packet sets cipherKey, which ReadPacket XORs over the start
 * of later packets, and sessionKey, which Send appends to login tokens. A login requested before
 * that packet is held in the pending fields and replayed when the key arrives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Embedded;

namespace KNLib
{
	public sealed class KSClient
	{
		/// <summary>
		/// The applet transforms bytes in both directions, mode 1 before sending and mode 2 after
		/// receiving, so it is used on every packet.
		/// </summary>
		public KSClient(Applet applet)
		{
			this.applet = applet;
		}

		/// <summary>
		/// Each event's add and remove run a compare-exchange loop: the new delegate is stored only
		/// if the field still holds the value that was read, otherwise the loop retries with the
		/// newer value, so concurrent subscriptions are not lost and no lock is taken.
		/// </summary>
		public event KSClient.ChannelJoinHandler OnChannelJoin
		{
			add
			{
				KSClient.ChannelJoinHandler channelJoinHandler = this.channelJoinHandler;
				KSClient.ChannelJoinHandler channelJoinHandler2;
				do
				{
					channelJoinHandler2 = channelJoinHandler;
					KSClient.ChannelJoinHandler value2 = (KSClient.ChannelJoinHandler)Delegate.Combine(channelJoinHandler2, value);
					channelJoinHandler = Interlocked.CompareExchange<KSClient.ChannelJoinHandler>(ref this.channelJoinHandler, value2, channelJoinHandler2);
				}
				while (channelJoinHandler != channelJoinHandler2);
			}
			remove
			{
				KSClient.ChannelJoinHandler channelJoinHandler = this.channelJoinHandler;
				KSClient.ChannelJoinHandler channelJoinHandler2;
				do
				{
					channelJoinHandler2 = channelJoinHandler;
					KSClient.ChannelJoinHandler value2 = (KSClient.ChannelJoinHandler)Delegate.Remove(channelJoinHandler2, value);
					channelJoinHandler = Interlocked.CompareExchange<KSClient.ChannelJoinHandler>(ref this.channelJoinHandler, value2, channelJoinHandler2);
				}
				while (channelJoinHandler != channelJoinHandler2);
			}
		}

		public event KSClient.UserListReceiveHandler OnUserListReceive
		{
			add
			{
				KSClient.UserListReceiveHandler userListReceiveHandler = this.userListReceiveHandler;
				KSClient.UserListReceiveHandler userListReceiveHandler2;
				do
				{
					userListReceiveHandler2 = userListReceiveHandler;
					KSClient.UserListReceiveHandler value2 = (KSClient.UserListReceiveHandler)Delegate.Combine(userListReceiveHandler2, value);
					userListReceiveHandler = Interlocked.CompareExchange<KSClient.UserListReceiveHandler>(ref this.userListReceiveHandler, value2, userListReceiveHandler2);
				}
				while (userListReceiveHandler != userListReceiveHandler2);
			}
			remove
			{
				KSClient.UserListReceiveHandler userListReceiveHandler = this.userListReceiveHandler;
				KSClient.UserListReceiveHandler userListReceiveHandler2;
				do
				{
					userListReceiveHandler2 = userListReceiveHandler;
					KSClient.UserListReceiveHandler value2 = (KSClient.UserListReceiveHandler)Delegate.Remove(userListReceiveHandler2, value);
					userListReceiveHandler = Interlocked.CompareExchange<KSClient.UserListReceiveHandler>(ref this.userListReceiveHandler, value2, userListReceiveHandler2);
				}
				while (userListReceiveHandler != userListReceiveHandler2);
			}
		}

		public event KSClient.ChannelLeaveHandler OnChannelLeave
		{
			add
			{
				KSClient.ChannelLeaveHandler channelLeaveHandler = this.channelLeaveHandler;
				KSClient.ChannelLeaveHandler channelLeaveHandler2;
				do
				{
					channelLeaveHandler2 = channelLeaveHandler;
					KSClient.ChannelLeaveHandler value2 = (KSClient.ChannelLeaveHandler)Delegate.Combine(channelLeaveHandler2, value);
					channelLeaveHandler = Interlocked.CompareExchange<KSClient.ChannelLeaveHandler>(ref this.channelLeaveHandler, value2, channelLeaveHandler2);
				}
				while (channelLeaveHandler != channelLeaveHandler2);
			}
			remove
			{
				KSClient.ChannelLeaveHandler channelLeaveHandler = this.channelLeaveHandler;
				KSClient.ChannelLeaveHandler channelLeaveHandler2;
				do
				{
					channelLeaveHandler2 = channelLeaveHandler;
					KSClient.ChannelLeaveHandler value2 = (KSClient.ChannelLeaveHandler)Delegate.Remove(channelLeaveHandler2, value);
					channelLeaveHandler = Interlocked.CompareExchange<KSClient.ChannelLeaveHandler>(ref this.channelLeaveHandler, value2, channelLeaveHandler2);
				}
				while (channelLeaveHandler != channelLeaveHandler2);
			}
		}

		public event KSClient.PingHandler OnPing
		{
			add
			{
				KSClient.PingHandler pingHandler = this.pingHandler;
				KSClient.PingHandler pingHandler2;
				do
				{
					pingHandler2 = pingHandler;
					KSClient.PingHandler value2 = (KSClient.PingHandler)Delegate.Combine(pingHandler2, value);
					pingHandler = Interlocked.CompareExchange<KSClient.PingHandler>(ref this.pingHandler, value2, pingHandler2);
				}
				while (pingHandler != pingHandler2);
			}
			remove
			{
				KSClient.PingHandler pingHandler = this.pingHandler;
				KSClient.PingHandler pingHandler2;
				do
				{
					pingHandler2 = pingHandler;
					KSClient.PingHandler value2 = (KSClient.PingHandler)Delegate.Remove(pingHandler2, value);
					pingHandler = Interlocked.CompareExchange<KSClient.PingHandler>(ref this.pingHandler, value2, pingHandler2);
				}
				while (pingHandler != pingHandler2);
			}
		}

		public event KSClient.PopupHandler OnPopup
		{
			add
			{
				KSClient.PopupHandler popupHandler = this.popupHandler;
				KSClient.PopupHandler popupHandler2;
				do
				{
					popupHandler2 = popupHandler;
					KSClient.PopupHandler value2 = (KSClient.PopupHandler)Delegate.Combine(popupHandler2, value);
					popupHandler = Interlocked.CompareExchange<KSClient.PopupHandler>(ref this.popupHandler, value2, popupHandler2);
				}
				while (popupHandler != popupHandler2);
			}
			remove
			{
				KSClient.PopupHandler popupHandler = this.popupHandler;
				KSClient.PopupHandler popupHandler2;
				do
				{
					popupHandler2 = popupHandler;
					KSClient.PopupHandler value2 = (KSClient.PopupHandler)Delegate.Remove(popupHandler2, value);
					popupHandler = Interlocked.CompareExchange<KSClient.PopupHandler>(ref this.popupHandler, value2, popupHandler2);
				}
				while (popupHandler != popupHandler2);
			}
		}

		public event KSClient.ReceivedHandler OnTokenReceived
		{
			add
			{
				KSClient.ReceivedHandler receivedHandler = this.receivedHandler;
				KSClient.ReceivedHandler receivedHandler2;
				do
				{
					receivedHandler2 = receivedHandler;
					KSClient.ReceivedHandler value2 = (KSClient.ReceivedHandler)Delegate.Combine(receivedHandler2, value);
					receivedHandler = Interlocked.CompareExchange<KSClient.ReceivedHandler>(ref this.receivedHandler, value2, receivedHandler2);
				}
				while (receivedHandler != receivedHandler2);
			}
			remove
			{
				KSClient.ReceivedHandler receivedHandler = this.receivedHandler;
				KSClient.ReceivedHandler receivedHandler2;
				do
				{
					receivedHandler2 = receivedHandler;
					KSClient.ReceivedHandler value2 = (KSClient.ReceivedHandler)Delegate.Remove(receivedHandler2, value);
					receivedHandler = Interlocked.CompareExchange<KSClient.ReceivedHandler>(ref this.receivedHandler, value2, receivedHandler2);
				}
				while (receivedHandler != receivedHandler2);
			}
		}

		public event KSClient.PublicMessageHandler OnPublicMessage
		{
			add
			{
				KSClient.PublicMessageHandler publicMessageHandler = this.publicMessageHandler;
				KSClient.PublicMessageHandler publicMessageHandler2;
				do
				{
					publicMessageHandler2 = publicMessageHandler;
					KSClient.PublicMessageHandler value2 = (KSClient.PublicMessageHandler)Delegate.Combine(publicMessageHandler2, value);
					publicMessageHandler = Interlocked.CompareExchange<KSClient.PublicMessageHandler>(ref this.publicMessageHandler, value2, publicMessageHandler2);
				}
				while (publicMessageHandler != publicMessageHandler2);
			}
			remove
			{
				KSClient.PublicMessageHandler publicMessageHandler = this.publicMessageHandler;
				KSClient.PublicMessageHandler publicMessageHandler2;
				do
				{
					publicMessageHandler2 = publicMessageHandler;
					KSClient.PublicMessageHandler value2 = (KSClient.PublicMessageHandler)Delegate.Remove(publicMessageHandler2, value);
					publicMessageHandler = Interlocked.CompareExchange<KSClient.PublicMessageHandler>(ref this.publicMessageHandler, value2, publicMessageHandler2);
				}
				while (publicMessageHandler != publicMessageHandler2);
			}
		}

		public event KSClient.PrivateMessageHandler OnPrivateMessage
		{
			add
			{
				KSClient.PrivateMessageHandler privateMessageHandler = this.privateMessageHandler;
				KSClient.PrivateMessageHandler privateMessageHandler2;
				do
				{
					privateMessageHandler2 = privateMessageHandler;
					KSClient.PrivateMessageHandler value2 = (KSClient.PrivateMessageHandler)Delegate.Combine(privateMessageHandler2, value);
					privateMessageHandler = Interlocked.CompareExchange<KSClient.PrivateMessageHandler>(ref this.privateMessageHandler, value2, privateMessageHandler2);
				}
				while (privateMessageHandler != privateMessageHandler2);
			}
			remove
			{
				KSClient.PrivateMessageHandler privateMessageHandler = this.privateMessageHandler;
				KSClient.PrivateMessageHandler privateMessageHandler2;
				do
				{
					privateMessageHandler2 = privateMessageHandler;
					KSClient.PrivateMessageHandler value2 = (KSClient.PrivateMessageHandler)Delegate.Remove(privateMessageHandler2, value);
					privateMessageHandler = Interlocked.CompareExchange<KSClient.PrivateMessageHandler>(ref this.privateMessageHandler, value2, privateMessageHandler2);
				}
				while (privateMessageHandler != privateMessageHandler2);
			}
		}

		public event KSClient.ActionHandler OnAction
		{
			add
			{
				KSClient.ActionHandler actionHandler = this.actionHandler;
				KSClient.ActionHandler actionHandler2;
				do
				{
					actionHandler2 = actionHandler;
					KSClient.ActionHandler value2 = (KSClient.ActionHandler)Delegate.Combine(actionHandler2, value);
					actionHandler = Interlocked.CompareExchange<KSClient.ActionHandler>(ref this.actionHandler, value2, actionHandler2);
				}
				while (actionHandler != actionHandler2);
			}
			remove
			{
				KSClient.ActionHandler actionHandler = this.actionHandler;
				KSClient.ActionHandler actionHandler2;
				do
				{
					actionHandler2 = actionHandler;
					KSClient.ActionHandler value2 = (KSClient.ActionHandler)Delegate.Remove(actionHandler2, value);
					actionHandler = Interlocked.CompareExchange<KSClient.ActionHandler>(ref this.actionHandler, value2, actionHandler2);
				}
				while (actionHandler != actionHandler2);
			}
		}

		public event KSClient.DisconnectHandler OnDisconnect
		{
			add
			{
				KSClient.DisconnectHandler disconnectHandler = this.disconnectHandler;
				KSClient.DisconnectHandler disconnectHandler2;
				do
				{
					disconnectHandler2 = disconnectHandler;
					KSClient.DisconnectHandler value2 = (KSClient.DisconnectHandler)Delegate.Combine(disconnectHandler2, value);
					disconnectHandler = Interlocked.CompareExchange<KSClient.DisconnectHandler>(ref this.disconnectHandler, value2, disconnectHandler2);
				}
				while (disconnectHandler != disconnectHandler2);
			}
			remove
			{
				KSClient.DisconnectHandler disconnectHandler = this.disconnectHandler;
				KSClient.DisconnectHandler disconnectHandler2;
				do
				{
					disconnectHandler2 = disconnectHandler;
					KSClient.DisconnectHandler value2 = (KSClient.DisconnectHandler)Delegate.Remove(disconnectHandler2, value);
					disconnectHandler = Interlocked.CompareExchange<KSClient.DisconnectHandler>(ref this.disconnectHandler, value2, disconnectHandler2);
				}
				while (disconnectHandler != disconnectHandler2);
			}
		}

		/// <summary>
		/// Each Raise method copies the handler field into a local first, so an unsubscribe on
		/// another thread between the null check and the call cannot leave a null delegate to
		/// invoke; when called from ReceiveLoop, handlers run on the receive thread.
		/// </summary>
		internal void RaisePopup(string message, string[] tokens)
		{
			KSClient.PopupHandler handler = popupHandler;
			if (handler != null)
			{
				handler(this, message, tokens);
			}
		}

		internal void RaisePing(string nick, string key)
		{
			KSClient.PingHandler handler = pingHandler;
			if (handler != null)
			{
				handler(this, nick, key);
			}
		}

		internal void RaiseChannelLeave(User user)
		{
			KSClient.ChannelLeaveHandler handler = channelLeaveHandler;
			if (handler != null)
			{
				handler(this, user);
			}
		}

		internal void RaiseUserListReceive(List<User> userList)
		{
			KSClient.UserListReceiveHandler handler = userListReceiveHandler;
			if (handler != null)
			{
				handler(this, userList);
			}
		}

		internal void RaiseChannelJoin(User user)
		{
			KSClient.ChannelJoinHandler handler = channelJoinHandler;
			if (handler != null)
			{
				handler(this, user);
			}
		}

		/// <summary>
		/// Takes the client explicitly instead of using this; ReceiveLoop passes itself.
		/// </summary>
		internal void RaiseTokenReceived(KSClient client, string token)
		{
			KSClient.ReceivedHandler handler = receivedHandler;
			if (handler != null)
			{
				handler(client, token);
			}
		}

		internal void RaisePublicMessage(string nick, string message)
		{
			KSClient.PublicMessageHandler handler = publicMessageHandler;
			if (handler != null)
			{
				handler(this, nick, message);
			}
		}

		internal void RaisePrivateMessage(string fromNick, string toNick, string message)
		{
			KSClient.PrivateMessageHandler handler = privateMessageHandler;
			if (handler != null)
			{
				handler(this, fromNick, toNick, message);
			}
		}

		internal void RaiseAction(string nick, string message)
		{
			KSClient.ActionHandler handler = actionHandler;
			if (handler != null)
			{
				handler(this, nick, message);
			}
		}

		internal void RaiseDisconnect(KSClient client)
		{
			KSClient.DisconnectHandler handler = disconnectHandler;
			if (handler != null)
			{
				handler(client);
			}
		}

		public string Autor
		{
			get
			{
				return author;
			}
			set
			{
				author = value;
			}
		}

		public string Version
		{
			get
			{
				return version;
			}
			set
			{
				version = value;
			}
		}

		public string Channel
		{
			get
			{
				return channel;
			}
			set
			{
				channel = value;
			}
		}

		public string Butler
		{
			get
			{
				return butler;
			}
			set
			{
				butler = value;
			}
		}

		public string Nickname
		{
			get
			{
				return nickname;
			}
			set
			{
				nickname = value;
			}
		}

		/// <summary>
		/// True only while a TcpClient exists and reports itself connected; Disconnect nulls the
		/// field, so this turns false right after it.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				if (tcpClient != null && tcpClient.Connected)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Set to true when a user-list packet arrives and cleared by Disconnect; the public setter
		/// lets callers override it.
		/// </summary>
		public bool isLoggedIn
		{
			get
			{
				return loggedIn;
			}
			set
			{
				loggedIn = value;
			}
		}

		/// <summary>
		/// COM has its own host; every other value, including unlisted ones, shares the other host.
		/// </summary>
		private string GetHost(ChatSystem system)
		{
			if (system == ChatSystem.COM)
			{
				return StringTable.Get(47);
			}
			return StringTable.Get(72);
		}

		/// <summary>
		/// Any unlisted value falls back to 2710, the same port as DE.
		/// </summary>
		private int GetPort(ChatSystem system)
		{
			switch (system)
			{
				case ChatSystem.DE:
					return 2710;
				case ChatSystem.AT:
					return 2711;
				case ChatSystem.CH:
					return 2712;
				case ChatSystem.COM:
					return 2713;
				case ChatSystem.MFC:
					return 4242;
				case ChatSystem.TEST:
					return 2720;
				default:
					return 2710;
			}
		}

		/// <summary>
		/// Drops any previous connection and keys first, so a reconnect never reuses an old session
		/// key or replays a login queued for the old socket. The TcpClient constructor connects
		/// synchronously and throws on failure before any thread starts.
		/// </summary>
		public void Connect(ChatSystem ChatSystem)
		{
			Disconnect();
			cipherKey = null;
			sessionKey = null;
			pendingNickname = null;
			tcpClient = new TcpClient(GetHost(ChatSystem), GetPort(ChatSystem));
			StartReceiving();
		}

		/// <summary>
		/// The socket is opened to the proxy, and ProxyConnector then tunnels it to the chat host
		/// and port; only after that does the receive thread start writing protocol bytes.
		/// </summary>
		public void Connect(ChatSystem ChatSystem, string proxyHost, int proxyPort)
		{
			Disconnect();
			cipherKey = null;
			sessionKey = null;
			pendingNickname = null;
			tcpClient = new TcpClient(proxyHost, proxyPort);
			ProxyConnector.Connect(tcpClient, GetHost(ChatSystem), GetPort(ChatSystem));
			StartReceiving();
		}

		/// <summary>
		/// Acts only while a socket exists, so repeated calls do nothing. Nulling tcpClient makes
		/// IsConnected false, which turns Send into a no-op.
		/// </summary>
		public void Disconnect()
		{
			if (tcpClient != null)
			{
				tcpClient.Close();
				tcpClient = null;
				loggedIn = false;
				receiveThread.Abort();
			}
		}

		/// <summary>
		/// Tokens are dropped silently while not connected.
		/// </summary>
		public void Send(string token)
		{
			if (!IsConnected)
			{
				return;
			}
			// Tokens starting with the prefix Login writes need the session key from a key packet.
			if (token.StartsWith(StringTable.Get(97)))
			{
				// Before the key packet arrives, the login is not sent. Splitting on NUL, fields
				// 1, 2 and 3 are kept as channel, nickname and password, the order Login writes
				// them, and case 3 of ReceiveLoop replays Login once the key is known. A token
				// with fewer than four fields throws here.
				if (sessionKey == null)
				{
					string[] fields = token.Split(new char[]
					{
						'\0'
					});
					pendingChannel = fields[1];
					pendingNickname = fields[2];
					pendingPassword = fields[3];
					return;
				}
				// With a key, the session key is appended as a final field.
				token = token + StringTable.Get(102) + sessionKey;
			}
			// Both the caller's thread and the receive thread (ping replies, replayed logins) call
			// Send, so the lock keeps their framed packets from interleaving on the stream.
			lock (sendLock)
			{
				// The order matters: UTF-8 bytes first, then the applet transform in mode 1, then
				// the length prefix over the transformed bytes.
				byte[] packet = AddLengthPrefix(applet.Parse(1, Encoding.UTF8.GetBytes(token)));
				tcpClient.GetStream().Write(packet, 0, packet.Length);
			}
		}

		/// <summary>
		/// Addresses the message to the current Channel, which a user-list packet sets; before that
		/// packet it is empty.
		/// </summary>
		public void SendMessage(string Message)
		{
			Send(StringTable.Get(105) + Channel + StringTable.Get(102) + Message);
		}

		/// <summary>
		/// Goes through Send, which holds the login until a session key exists.
		/// </summary>
		public void Login(string nickname, string passwort, string channel)
		{
			Send(StringTable.Get(97) + channel + StringTable.Get(102) + nickname + StringTable.Get(102) + passwort + StringTable.Get(110));
		}

		/// <summary>
		/// Keys are cleared again so the new thread starts with unmasked reads; ReadPacket applies
		/// no XOR while cipherKey is null.
		/// </summary>
		private void StartReceiving()
		{
			cipherKey = null;
			sessionKey = null;
			pendingNickname = null;
			receiveThread = new Thread(new ThreadStart(ReceiveLoop));
			receiveThread.Start();
		}

		/// <summary>
		/// Runs on its own thread for the life of one socket. It ends when a read fails with
		/// IOException or ObjectDisposedException, which raises OnDisconnect before Disconnect
		/// cleans up; other exceptions are not caught here.
		/// </summary>
		private void ReceiveLoop()
		{
			NetworkStream stream = tcpClient.GetStream();
			// A single zero byte is written raw, outside the length-prefixed framing, before the
			// first token.
			stream.WriteByte(0);
			// The first framed token goes out from this thread through the same lock that callers
			// use.
			Send(StringTable.Get(115));
			try
			{
				for (; ; )
				{
					// Every packet is decoded the same way: read the framed bytes, XOR their start
					// with cipherKey, apply applet mode 2, decode UTF-8, then split on NUL; field
					// 0 selects the case.
					string text = Encoding.UTF8.GetString(applet.Parse(2, ReadPacket(stream)));
					string[] array = text.Split(new char[]
					{
						'\0'
					});
					string typeName = array[0];
					if (typeName != null)
					{
						// The type table is built once, on first use, and kept in the static
						// LookupTable, so all clients share it. Unknown types skip dispatch but
						// still reach OnTokenReceived below.
						if (LookupTable.Lookup == null)
						{
							Dictionary<string, int> lookup = new Dictionary<string, int>(11);
							lookup.Add(StringTable.Get(120), 0);
							lookup.Add(StringTable.Get(123), 1);
							lookup.Add(StringTable.Get(126), 2);
							lookup.Add(StringTable.Get(129), 3);
							lookup.Add(StringTable.Get(132), 4);
							lookup.Add(StringTable.Get(135), 5);
							lookup.Add(StringTable.Get(138), 6);
							lookup.Add(StringTable.Get(141), 7);
							lookup.Add(StringTable.Get(144), 8);
							lookup.Add(StringTable.Get(147), 9);
							lookup.Add(StringTable.Get(150), 10);
							LookupTable.Lookup = lookup;
						}
						int tokenType;
						if (LookupTable.Lookup.TryGetValue(typeName, out tokenType))
						{
							switch (tokenType)
							{
								// Case numbers match the values stored in the table above. Each
								// case except 1 first checks a minimum field count and silently
								// drops shorter packets.
								case 0:
									if (array.Length < 3)
									{
										break;
									}
									// Field 2 becomes the client's nickname.
									nickname = array[2];
									break;
								// The reply goes out before the ping event is raised. A
								// one-character packet gets a fixed reply; otherwise the reply
								// carries the raw text minus its first two characters.
								case 1:
									if (text.Length == 1)
									{
										Send(StringTable.Get(153));
									}
									else
									{
										Send(StringTable.Get(160) + text.Substring(2));
									}
									// Field 1 is expected as nick|key. A packet without field 1 or
									// without a '|' throws, and the catch drops the event without
									// affecting the reply already sent.
									try
									{
										string nick = array[1].Split(new char[]
										{
											'|'
										})[0];
										string key = array[1].Split(new char[]
										{
											'|'
										})[1];
										RaisePing(nick, key);
									}
									catch (Exception)
									{
										break;
									}
									break;
								case 2:
									if (array.Length < 2)
									{
										break;
									}
									// Field 1 is stored as the Butler value.
									butler = array[1];
									break;
								case 3:
									{
										if (array.Length < 4)
										{
											break;
										}
										// Field 3 carries the key; a blank key is ignored and
										// leaves any earlier keys in place.
										string key = array[3].Trim();
										if (key.Length == 0)
										{
											break;
										}
										// From here on, ReadPacket XORs the first key-length bytes
										// of each packet with these bytes.
										cipherKey = Encoding.UTF8.GetBytes(key);
										// The session key is field 1 followed by the key without
										// its first character; for field 1 "ab" and key "xyz" it
										// is "abyz".
										sessionKey = array[1] + key.Substring(1);
										// A login queued by Send is replayed now; because
										// sessionKey is set, Send appends it and writes the token.
										// Clearing pendingNickname keeps it from being replayed on
										// a later key packet.
										if (pendingNickname != null)
										{
											Login(pendingNickname, pendingPassword, pendingChannel);
											pendingNickname = null;
										}
										break;
									}
								case 4:
									{
										if (array.Length < 2)
										{
											break;
										}
										// Utility parses the whole field array into entries, which
										// are then mapped to User objects.
										ChatFormat[] entries = Utility.ParseUserList(array);
										List<User> list = new List<User>();
										for (int i = 0; i < entries.Length; i++)
										{
											User user = new User();
											// Age is compared as text against a marker string; a
											// match is stored as 0.
											if (entries[i].Age.ToString() != StringTable.Get(165))
											{
												user.Age = entries[i].Age;
											}
											else
											{
												user.Age = 0;
											}
											user.Color = entries[i].TextColor;
											// IsEnabled picks between two sex strings; when it is
											// neither true nor false, Sex keeps its default.
											if (entries[i].IsEnabled == true)
											{
												user.Sex = StringTable.Get(170);
											}
											else if (entries[i].IsEnabled == false)
											{
												user.Sex = StringTable.Get(179);
											}
											user.Name = entries[i].Text;
											list.Add(user);
										}
										// Handlers run before loggedIn and channel are updated, so
										// they still see the previous values.
										RaiseUserListReceive(list);
										loggedIn = true;
										// Field 1 of the user-list packet names the channel that
										// SendMessage will address.
										channel = array[1];
										break;
									}
								case 5:
									if (array.Length < 4)
									{
										break;
									}
									// Field 1 is the nick and field 3 the message; field 2 is not
									// passed on.
									RaisePublicMessage(array[1], array[3]);
									break;
								case 6:
									if (array.Length < 5)
									{
										break;
									}
									// Fields 1 and 2 are sender and recipient, and field 4 is the
									// message.
									RaisePrivateMessage(array[1], array[2], array[4]);
									break;
								case 7:
									if (array.Length < 4)
									{
										break;
									}
									// Field 1 is the nick and field 3 the text.
									RaiseAction(array[1], array[3]);
									break;
								// Join packets are parsed in four attempts, each falling back when
								// an exception is thrown: a full parse, then one without color,
								// then field 2 as the whole name, then field 2 with no color.
								// Fields 4, 5 and 10 lie past the length check and are guarded
								// only by these catches.
								case 8:
									if (array.Length < 3)
									{
										break;
									}
									currentUser = new User();
									try
									{
										try
										{
											// Field 2 holds the name and age separated by a
											// newline, e.g. "nick\n23"; a missing or non-numeric
											// age throws into the next attempt.
											currentUser.Name = array[2].Split(new char[] { '\n' })[0];
											currentUser.Age = int.Parse(array[2].Split(new char[] { '\n' })[1]);
											// Field 4 is an r,g,b color read by ParseColor.
											currentUser.Color = ParseColor(array[4]);
											// Field 10 becomes the channel unless it equals a
											// marker string, in which case Channel keeps its
											// default.
											if (array[10] != StringTable.Get(192))
											{
												currentUser.Channel = array[10];
											}
											// Field 5 is checked for the two sex markers in order;
											// when it contains neither, Sex gets the third marker
											// value.
											if (array[5].Contains(StringTable.Get(179)))
											{
												currentUser.Sex = StringTable.Get(179);
											}
											else if (array[5].Contains(StringTable.Get(170)))
											{
												currentUser.Sex = StringTable.Get(170);
											}
											else
											{
												currentUser.Sex = StringTable.Get(192);
											}
											RaiseChannelJoin(currentUser);
										}
										catch (Exception)
										{
											currentUser.Name = array[2].Split(new char[] { '\n' })[0];
											currentUser.Age = int.Parse(array[2].Split(new char[] { '\n' })[1]);
											currentUser.Color = Color.Empty;
											if (array[10] != StringTable.Get(192))
											{
												currentUser.Channel = array[10];
											}
											if (array[5].Contains(StringTable.Get(179)))
											{
												currentUser.Sex = StringTable.Get(179);
											}
											else if (array[5].Contains(StringTable.Get(170)))
											{
												currentUser.Sex = StringTable.Get(170);
											}
											else
											{
												currentUser.Sex = StringTable.Get(192);
											}
											RaiseChannelJoin(currentUser);
										}
									}
									catch (Exception)
									{
										try
										{
											// The outer fallbacks reuse the same currentUser and
											// do not set Age, so it keeps any value an earlier
											// attempt assigned.
											currentUser.Name = array[2];
											currentUser.Color = ParseColor(array[4]);
											currentUser.Channel = string.Empty;
											currentUser.Sex = StringTable.Get(192);
											RaiseChannelJoin(currentUser);
										}
										catch (Exception)
										{
											currentUser.Name = array[2];
											currentUser.Color = Color.Empty;
											currentUser.Channel = string.Empty;
											currentUser.Sex = StringTable.Get(192);
											RaiseChannelJoin(currentUser);
										}
									}
									break;
								case 9:
									if (array.Length < 2)
									{
										break;
									}
									// Leave packets take the nick from field 1 and the channel
									// from field 4; without field 4, the catch raises the event
									// with an empty channel.
									currentUser = new User();
									try
									{
										currentUser.Name = array[1];
										currentUser.Age = 0;
										currentUser.Channel = array[4];
										currentUser.Color = Color.Empty;
										currentUser.Sex = string.Empty;
										RaiseChannelLeave(currentUser);
									}
									catch (Exception)
									{
										currentUser.Name = array[1];
										currentUser.Age = 0;
										currentUser.Color = Color.Empty;
										currentUser.Channel = string.Empty;
										currentUser.Sex = string.Empty;
										RaiseChannelLeave(currentUser);
									}
									break;
								case 10:
									if (array.Length < 2)
									{
										break;
									}
									try
									{
										// Field 7 is used as the message when present; a shorter
										// packet throws and falls back to field 1. The whole field
										// array is passed along either way.
										RaisePopup(array[7], array);
									}
									catch
									{
										RaisePopup(array[1], array);
									}
									break;
							}
						}
					}
					// Every decoded packet is also raised raw, after any type-specific event,
					// including types not in the table.
					RaiseTokenReceived(this, text);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
			{
				// End of stream (the IOException from ReadPacket) or a closed socket lands here.
				RaiseDisconnect(this);
			}
			// Cleans up the socket after the loop; if Disconnect was already called from outside,
			// tcpClient is null and this does nothing.
			Disconnect();
		}

		/// <summary>
		/// Parses "r,g,b", such as "255,0,128", into an opaque color. Fewer than three parts or
		/// non-numeric parts throw, and components outside 0–255 make Color.FromArgb throw.
		/// </summary>
		internal static Color ParseColor(string value)
		{
			int red = int.Parse(value.Split(new char[] { ',' })[0]);
			int green = int.Parse(value.Split(new char[] { ',' })[1]);
			int blue = int.Parse(value.Split(new char[] { ',' })[2]);
			return Color.FromArgb(red, green, blue);
		}

		/// <summary>
		/// Frames a payload with its length minus one. Below 128 the prefix is a single byte.
		/// Otherwise the first byte sets bit 7, holds the extra-byte count in bits 5–6 and the low
		/// 5 bits of the value, and each extra byte holds the next 8 bits. For 300 bytes the value
		/// is 299, the first byte is 128|32|11 = 171, and the next is 299&gt;&gt;5 = 9; ReadPacket
		/// rebuilds 11+1+9*32 = 300.
		/// </summary>
		private byte[] AddLengthPrefix(byte[] data)
		{
			int lengthField = data.Length - 1;
			byte[] prefix;
			if (lengthField < 128)
			{
				prefix = new byte[]
				{
					(byte) lengthField
				};
			}
			else
			{
				int extraBytes = 0;
				// Counts the extra bytes needed. Since 32 << 8 = 8192, values up to 8191 take one
				// extra byte and values below 32 << 16 take two.
				while (32 << (extraBytes + 1 << 3) <= lengthField)
				{
					extraBytes++;
				}
				extraBytes++;
				prefix = new byte[extraBytes + 1];
				prefix[0] = (byte)(extraBytes << 5 | 128 | (lengthField & 31));
				int i = 1;
				while (i < prefix.Length)
				{
					// Extra byte i carries the value shifted right by 8(i-1)+5 bits; the cast
					// keeps the low 8 of them.
					prefix[i] = (byte)(lengthField >> 8 * (i - 1) + 5);
					i++;
				}
			}
			byte[] packet = new byte[prefix.Length + data.Length];
			prefix.CopyTo(packet, 0);
			data.CopyTo(packet, prefix.Length);
			return packet;
		}

		/// <summary>
		/// Reads one framed packet byte by byte and removes the cipher mask; end of stream at any
		/// point throws IOException, which ends ReceiveLoop.
		/// </summary>
		private byte[] ReadPacket(Stream stream)
		{
			// Read as a signed value, bit 7 becomes the sign, so a non-negative first byte means
			// the one-byte form.
			sbyte first = (sbyte)stream.ReadByte();
			if (first == -1)
			{
				throw new IOException(StringTable.Get(195));
			}
			int length;
			if (first >= 0)
			{
				length = first + 1;
			}
			else
			{
				// In the long form, the low 5 bits plus one give the base length, bits 5–6 give up
				// to three extra bytes, and each extra byte adds its value shifted left by 5, 13
				// or 21 bits.
				length = (first & 31) + 1;
				int extraBytes = (first & 96) >> 5;
				int j = 0;
				while (j < extraBytes)
				{
					int next = stream.ReadByte();
					if (next == -1)
					{
						throw new IOException(StringTable.Get(195));
					}
					length += next << (j << 3) + 5;
					j++;
				}
			}
			MemoryStream buffer = new MemoryStream();
			for (int i = 0; i < length; i++)
			{
				int read = stream.ReadByte();
				if (read == -1)
				{
					throw new IOException(StringTable.Get(195));
				}
				byte value = (byte)read;
				// Only the first cipherKey.Length bytes are XORed with the key; later bytes, and
				// every byte while no key is set, pass through unchanged.
				int mask = (cipherKey != null && i < cipherKey.Length) ? cipherKey[i] : 0;
				buffer.WriteByte((byte)(value ^ mask));
			}
			return buffer.ToArray();
		}

		/// <summary>
		/// Holds the User for join and leave events; it is replaced by a new User for each such
		/// packet.
		/// </summary>
		private User currentUser = new User();
		private string author = StringTable.Get(222);
		private string version = StringTable.Get(265);
		private string channel = string.Empty;
		private string butler = string.Empty;
		private string nickname = string.Empty;
		private Applet applet;
		private TcpClient tcpClient;
		private Thread receiveThread;
		/// <summary>
		/// Serializes writes from the caller's thread and the receive thread.
		/// </summary>
		private object sendLock = new object();
		/// <summary>
		/// Set by a key packet and read only by ReadPacket; null means no masking.
		/// </summary>
		private byte[] cipherKey;
		/// <summary>
		/// Appended to login tokens; it stays null until a key packet arrives, and while it is null
		/// Send holds logins.
		/// </summary>
		private string sessionKey;
		/// <summary>
		/// Login held by Send until a session key exists; a non-null pendingNickname marks that one
		/// is waiting.
		/// </summary>
		private string pendingNickname;
		private string pendingPassword;
		private string pendingChannel;
		private KSClient.ChannelJoinHandler channelJoinHandler;
		private KSClient.UserListReceiveHandler userListReceiveHandler;
		private KSClient.ChannelLeaveHandler channelLeaveHandler;
		private KSClient.PingHandler pingHandler;
		private KSClient.PopupHandler popupHandler;
		private KSClient.ReceivedHandler receivedHandler;
		private KSClient.PublicMessageHandler publicMessageHandler;
		private KSClient.PrivateMessageHandler privateMessageHandler;
		private KSClient.ActionHandler actionHandler;
		private KSClient.DisconnectHandler disconnectHandler;
		private bool loggedIn;

		public delegate void ActionHandler(object sender, string Nick, string Message);

		public delegate void ChannelJoinHandler(object sender, User User);

		public delegate void ChannelLeaveHandler(object sender, User User);

		public delegate void DisconnectHandler(KSClient KSC);

		public delegate void PingHandler(object sender, string Nick, string Key);

		public delegate void PopupHandler(object sender, string Message, string[] token);

		public delegate void PrivateMessageHandler(object sender, string fromNick, string toNick, string Message);

		public delegate void PublicMessageHandler(object sender, string Nick, string Message);

		public delegate void ReceivedHandler(KSClient KSC, string token);

		public delegate void UserListReceiveHandler(object sender, List<User> UserList);
	}
}
