// Stand-in for Microsoft SQL Server, which these machines cannot have; it is not SQL Server.
// It answers the part of TDS that SqlClient uses for the updater (PRELOGIN without TLS, LOGIN7
// with any SQL login, SQL batches, RPC calls of stored procedures with nvarchar parameters, the
// reset of a pooled connection) and runs the T-SQL that UpgradeEngine and its three stored
// procedures send (Sql.cs). Database X is the SQLite file DATA_FOLDER/X.mdf.
// Start: dotnet run --project stubs/SqlServer -- DATA_FOLDER [PORT]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServer
{
	internal static class Program
	{
		static void Main(string[] args)
		{
			string dataFolder = Path.GetFullPath(args[0]);
			int port = args.Length > 1 ? int.Parse(args[1]) : 1433;

			Directory.CreateDirectory(dataFolder);
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port} with data in {dataFolder}");

			while (true)
			{
				var session = new Session(listener.AcceptTcpClient(), dataFolder);
				new Thread(session.Run) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>
	/// One client connection: reads TDS messages and answers each with one reply message
	/// </summary>
	internal partial class Session
	{
		private static readonly List<Session> Sessions = new List<Session>();

		private readonly TcpClient client;
		private readonly NetworkStream stream;
		private readonly string dataFolder;
		private int packetSize = 4096;
		private string loginDatabase = "master";

		/// <summary>
		/// The current database, as set by the login and by "use"
		/// </summary>
		public string Database = "master";

		public Session(TcpClient client, string dataFolder)
		{
			this.client = client;
			this.dataFolder = dataFolder;
			stream = client.GetStream();
			lock (Sessions)
				Sessions.Add(this);
		}

		public void Run()
		{
			try
			{
				while (true)
				{
					var (type, status, data) = ReadMessage();
					var reply = new Reply();

					// A pooled connection that is handed out again comes back to its login database
					if ((status & 0x08) != 0)
						Database = loginDatabase;

					switch (type)
					{
						case 0x12:
							PreLogin(reply);
							break;
						case 0x10:
							Login(data, reply);
							break;
						case 0x01:
							int headers = BitConverter.ToInt32(data, 0);
							if (Execute(() => Run(Encoding.Unicode.GetString(data, headers, data.Length - headers), NewVariables(), reply, 0xFD), reply, 0xFD))
								reply.Done(0xFD, 0x00, 0);
							break;
						case 0x03:
							Rpc(data, reply);
							break;
						default:
							return;
					}

					Send(reply);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is EndOfStreamException)
			{
			}
			finally
			{
				lock (Sessions)
					Sessions.Remove(this);
				client.Close();
			}
		}

		/// <summary>
		/// Reads one message, which may span packets: its type, the status of its first packet and its data
		/// </summary>
		private (byte type, byte status, byte[] data) ReadMessage()
		{
			var data = new MemoryStream();
			var header = new byte[8];

			stream.ReadExactly(header);
			byte type = header[0], status = header[1];

			while (true)
			{
				var body = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(body);
				data.Write(body);

				if ((header[1] & 0x01) != 0)
					return (type, status, data.ToArray());

				stream.ReadExactly(header);
			}
		}

		/// <summary>
		/// Sends a reply as tabular result packets no larger than the login's packet size
		/// </summary>
		private void Send(Reply reply)
		{
			byte[] data = reply.ToArray();
			int at = 0;
			byte packetId = 1;

			do
			{
				int length = Math.Min(packetSize - 8, data.Length - at);
				bool last = at + length == data.Length;

				stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
				stream.Write(data, at, length);
				at += length;
			}
			while (at < data.Length);
		}

		/// <summary>
		/// Answers PRELOGIN: version, no encryption, no instance, no thread id, no MARS
		/// </summary>
		private static void PreLogin(Reply reply)
		{
			reply.Writer.Write(new byte[]
			{
				0x00, 0, 26, 0, 6,
				0x01, 0, 32, 0, 1,
				0x02, 0, 33, 0, 1,
				0x03, 0, 34, 0, 0,
				0x04, 0, 34, 0, 1,
				0xFF,
				16, 0, 0, 0, 0, 0,
				0x02,
				0x00,
				0x00
			});
		}

		/// <summary>
		/// Accepts any SQL login, opens its database and tells the client the database, collation and packet size
		/// </summary>
		private void Login(byte[] data, Reply reply)
		{
			// OptionFlags2 bit 0x80 asks for Windows authentication, which the stand-in does not offer
			if ((data[25] & 0x80) != 0)
			{
				reply.Message(0xAA, 18452, 14, "Login failed. Windows authentication is not offered; use a SQL login.");
				reply.Done(0xFD, 0x02, 0);
				return;
			}

			int databaseOffset = BitConverter.ToUInt16(data, 68), databaseLength = BitConverter.ToUInt16(data, 70);
			string database = Encoding.Unicode.GetString(data, databaseOffset, databaseLength * 2);

			if (!Execute(() => Use(database == "" ? "master" : database), reply, 0xFD))
				return;

			loginDatabase = Database;
			packetSize = BitConverter.ToInt32(data, 8);

			reply.EnvChange(1, Database, "master");
			reply.Token(0xE3, w =>
			{
				w.Write((byte)7);
				w.Write((byte)5);
				w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
				w.Write((byte)0);
			});
			reply.EnvChange(4, packetSize.ToString(), "4096");
			reply.Token(0xAD, w =>
			{
				w.Write((byte)1);
				w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
				Reply.BVarChar(w, "SQL Server stand-in");
				w.Write(new byte[] { 16, 0, 0, 0 });
			});
			reply.Done(0xFD, 0x00, 0);
		}

		/// <summary>
		/// Runs a stored procedure called by name, with its nvarchar and nvarchar(max) parameters
		/// </summary>
		private void Rpc(byte[] data, Reply reply)
		{
			int position = BitConverter.ToInt32(data, 0);
			int nameLength = BitConverter.ToUInt16(data, position);
			string name = Encoding.Unicode.GetString(data, position + 2, nameLength * 2);
			var arguments = NewVariables();

			// The name and the option flags come first, then each parameter
			position += 2 + nameLength * 2 + 2;

			while (position < data.Length)
			{
				string parameter = Encoding.Unicode.GetString(data, position + 1, data[position] * 2);
				position += 1 + data[position] * 2 + 1;

				if (data[position] != 0xE7)
				{
					reply.Message(0xAA, 8016, 16, $"The stand-in takes only nvarchar parameters, and {parameter} is not one.");
					reply.Done(0xFE, 0x02, 0);
					return;
				}

				int maxLength = BitConverter.ToUInt16(data, position + 1);
				position += 1 + 2 + 5;

				if (maxLength == 0xFFFF)
				{
					// nvarchar(max) comes as chunks after its total length, and ends on an empty chunk
					bool isNull = BitConverter.ToUInt64(data, position) == ulong.MaxValue;
					var text = new MemoryStream();
					position += 8;

					while (!isNull)
					{
						int chunk = BitConverter.ToInt32(data, position);
						text.Write(data, position + 4, chunk);
						position += 4 + chunk;
						if (chunk == 0)
							break;
					}

					arguments[parameter] = isNull ? null : Encoding.Unicode.GetString(text.ToArray());
				}
				else
				{
					int length = BitConverter.ToUInt16(data, position);
					arguments[parameter] = length == 0xFFFF ? null : Encoding.Unicode.GetString(data, position + 2, length);
					position += 2 + (length == 0xFFFF ? 0 : length);
				}
			}

			if (Execute(() => Exec(name, arguments, reply), reply, 0xFE))
			{
				reply.Writer.Write((byte)0x79);
				reply.Writer.Write(0);
				reply.Done(0xFE, 0x00, 0);
			}
		}

		/// <summary>
		/// Runs the work and ends the reply with an error when it fails
		/// </summary>
		/// <returns>True if the work succeeded, False if the reply now ends with the error</returns>
		private static bool Execute(Action work, Reply reply, byte doneToken)
		{
			try
			{
				work();
				return true;
			}
			catch (Exception ex)
			{
				reply.Message(0xAA, 50000, 16, ex.Message);
				reply.Done(doneToken, 0x02, 0);
				return false;
			}
		}
	}

	/// <summary>
	/// The tokens of one reply message
	/// </summary>
	internal class Reply
	{
		private readonly MemoryStream buffer = new MemoryStream();

		public readonly BinaryWriter Writer;

		public Reply()
		{
			Writer = new BinaryWriter(buffer, Encoding.Unicode);
		}

		public byte[] ToArray() => buffer.ToArray();

		public static void BVarChar(BinaryWriter writer, string text)
		{
			writer.Write((byte)text.Length);
			writer.Write(Encoding.Unicode.GetBytes(text));
		}

		/// <summary>
		/// Writes a token with the length of its body before the body
		/// </summary>
		public void Token(byte token, Action<BinaryWriter> body)
		{
			var inner = new MemoryStream();
			body(new BinaryWriter(inner));
			Writer.Write(token);
			Writer.Write((ushort)inner.Length);
			Writer.Write(inner.ToArray());
		}

		public void EnvChange(byte type, string newValue, string oldValue)
		{
			Token(0xE3, w =>
			{
				w.Write(type);
				BVarChar(w, newValue);
				BVarChar(w, oldValue);
			});
		}

		/// <summary>
		/// Writes DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF)
		/// </summary>
		public void Done(byte token, ushort status, long rowCount)
		{
			Writer.Write(token);
			Writer.Write(status);
			Writer.Write((ushort)0xC1);
			Writer.Write(rowCount);
		}

		/// <summary>
		/// Writes ERROR (0xAA) or INFO (0xAB)
		/// </summary>
		public void Message(byte token, int number, byte severity, string text)
		{
			Token(token, w =>
			{
				w.Write(number);
				w.Write((byte)1);
				w.Write(severity);
				w.Write((ushort)text.Length);
				w.Write(Encoding.Unicode.GetBytes(text));
				BVarChar(w, "SqlServer");
				BVarChar(w, "");
				w.Write(1);
			});
		}

		/// <summary>
		/// Writes a result set: integer columns as bigint, all others as nvarchar
		/// </summary>
		public void ResultSet(List<string> columns, List<object[]> rows, byte doneToken)
		{
			var integer = columns.Select((c, i) => rows.Any(r => r[i] is long) && rows.All(r => r[i] is long || r[i] is DBNull)).ToArray();

			Writer.Write((byte)0x81);
			Writer.Write((ushort)columns.Count);

			for (int i = 0; i < columns.Count; i++)
			{
				Writer.Write(0);
				Writer.Write((ushort)0x01);
				Writer.Write(integer[i] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
				BVarChar(Writer, columns[i]);
			}

			foreach (var row in rows)
			{
				Writer.Write((byte)0xD1);

				for (int i = 0; i < columns.Count; i++)
				{
					if (integer[i])
					{
						Writer.Write((byte)(row[i] is long ? 8 : 0));
						if (row[i] is long number)
							Writer.Write(number);
					}
					else if (row[i] is DBNull)
					{
						Writer.Write((ushort)0xFFFF);
					}
					else
					{
						byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
						Writer.Write((ushort)text.Length);
						Writer.Write(text);
					}
				}
			}

			Done(doneToken, 0x11, rows.Count);
		}
	}
}
