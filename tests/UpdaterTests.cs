/*
 * xUnit tests that build SQLite files as a database and as a BAK, run the updater process on them
 * and check its exit code, its output and the database file left behind. xUnit makes a new
 * instance for each test, so every test gets its own temporary folder with backups and data
 * subfolders, and Dispose removes that folder. A test that needs the database calls StartServer
 * first, because that sets the port that RunUpdater puts in the connection string. Files are
 * written with MakeDatabase, and ReadDatabase reads the result back from data.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs the updater as "mono ProNextDbUpdateProcess.exe", against the SQL Server stand-in of
	/// stubs/SqlServer started on a free port with a new data folder. Exit codes reach Linux as their
	/// low byte, so -1 is read as 255.
	/// </summary>
	public class UpdaterTests : IDisposable
	{
		/// <summary>
		/// Walks up from the build folder, one parent at a time, until a directory holds
		/// ProNextDbUpdate.slnx.
		/// </summary>
		private static readonly string Root = FindRoot(AppContext.BaseDirectory);

		// The tests' own build folder is bin/<Configuration>/net10.0
		private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

		private readonly string folder = Directory.CreateTempSubdirectory().FullName;
		private readonly string backups;
		private readonly string data;
		/// <summary>
		/// Both stay unset until StartServer runs, so Dispose kills a server only when a test
		/// started one.
		/// </summary>
		private Process server;
		private int port;

		public UpdaterTests()
		{
			backups = Directory.CreateDirectory(Path.Combine(folder, "backups")).FullName;
			data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
		}

		public void Dispose()
		{
			if (server != null)
			{
				// Waiting for exit lets the server process end before the data folder it uses is
				// deleted.
				server.Kill();
				server.WaitForExit();
			}
			Directory.Delete(folder, true);
		}

		[Fact]
		public void BackupFolderMustHoldOneSupportedBak()
		{
			// This test starts no server, so port is 0 in the connection string; -1 & 0xFF is 255.
			Assert.Equal((-1 & 0xFF, "BAK files not found"), RunUpdater("X", backups));

			File.WriteAllText(Path.Combine(backups, "NEXT_OEE.BAK"), "");
			File.WriteAllText(Path.Combine(backups, "NEXT_NRG.BAK"), "");
			Assert.Equal((-2 & 0xFF, "There must be only one BAK file in the backup folder to start upgrade"), RunUpdater("X", backups));

			File.Delete(Path.Combine(backups, "NEXT_OEE.BAK"));
			// The single remaining file is now next_oee.BAK, which gives -3 (253), while
			// NEXT_OEE.BAK is accepted in the other tests.
			File.Move(Path.Combine(backups, "NEXT_NRG.BAK"), Path.Combine(backups, "next_oee.BAK"));
			Assert.Equal((-3 & 0xFF, "Unsupported database backup"), RunUpdater("X", backups));
		}

		[Fact]
		public void UpgradeKeepsTheRowsOfTheDatabaseAndTakesThePatchOfTheBak()
		{
			StartServer();
			// X is version 5, patch 1, with two machines; the BAK is version 5, patch 2, with
			// none, so the expected result is the BAK's patch with X's rows.
			MakeDatabase(Path.Combine(data, "X.mdf"), 5, 1, "Press", "Lathe");
			MakeDatabase(Path.Combine(backups, "NEXT_OEE.BAK"), 5, 2);

			var (exitCode, output) = RunUpdater("X", backups);

			Assert.Equal(0, exitCode);
			Assert.Contains("Migrating table tbMachine", output);
			Assert.Contains("Database upgrade completed successfully", output);
			Assert.Equal((5L, 2L, "Press,Lathe"), ReadDatabase("X"));
			Assert.False(File.Exists(Path.Combine(data, "X_Upgrading.mdf")));
		}

		/// <summary>
		/// A BAK of another version (6 against 5) or of a lower patch (0 against 1) must end with
		/// -4 and leave X at version 5, patch 1.
		/// </summary>
		[Theory]
		[InlineData(6, 2, "Upgrade possible only on same version of database")]
		[InlineData(5, 0, "Your database has a more recent patch version than the one you are trying to install, reverting the operation")]
		public void RefusedUpgradeRestoresTheDatabase(int bakVersion, int bakPatch, string message)
		{
			StartServer();
			MakeDatabase(Path.Combine(data, "X.mdf"), 5, 1, "Press");
			MakeDatabase(Path.Combine(backups, "NEXT_NRG.BAK"), bakVersion, bakPatch);

			var (exitCode, output) = RunUpdater("X", backups);

			Assert.Equal(-4 & 0xFF, exitCode);
			Assert.Contains(message, output);
			Assert.Equal((5L, 1L, "Press"), ReadDatabase("X"));
			Assert.False(File.Exists(Path.Combine(data, "X_Upgrading.mdf")));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)] // restored over X, then step 2 fails reading tbInfo
		public void FailedStep2LeavesTheDatabaseAsItWas(bool bakIsDatabaseWithoutTbInfo)
		{
			StartServer();
			MakeDatabase(Path.Combine(data, "X.mdf"), 5, 1, "Press");
			// A real SQLite file passes the restore's header check and fails later for lack of
			// tbInfo; plain text fails at the restore itself.
			if (bakIsDatabaseWithoutTbInfo)
			{
				using var connection = new SqliteConnection($"Data Source={Path.Combine(backups, "NEXT_OEE.BAK")};Pooling=False");
				connection.Open();
				new SqliteCommand("create table tbOther (Id int)", connection).ExecuteNonQuery();
			}
			else
				File.WriteAllText(Path.Combine(backups, "NEXT_OEE.BAK"), "not a backup");

			var (exitCode, output) = RunUpdater("X", backups);

			Assert.Equal(-5 & 0xFF, exitCode);
			Assert.Contains("Database upgrade has been aborted.", output);
			Assert.Equal((5L, 1L, "Press"), ReadDatabase("X"));
			Assert.False(File.Exists(Path.Combine(data, "X_Upgrading.mdf")));
		}

		[Fact]
		public void MissingDatabaseStopsInStep1()
		{
			StartServer();
			MakeDatabase(Path.Combine(backups, "NEXT_OEE.BAK"), 5, 2);

			// No Missing.mdf exists in the data folder, so the named database cannot be found.
			var (exitCode, output) = RunUpdater("Missing", backups);

			Assert.Equal(-6 & 0xFF, exitCode);
			Assert.Contains("Error occurred in step 1", output);
		}

		private static string FindRoot(string directory) => File.Exists(Path.Combine(directory, "ProNextDbUpdate.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/')));

		private void StartServer()
		{
			// Port 0 lets the system pick a free port, which is read and then released for the
			// server to bind.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			server = Process.Start(new ProcessStartInfo("dotnet")
			{
				ArgumentList = { Path.Combine(Root, "stubs", "SqlServer", "bin", Configuration, "net10.0", "SqlServer.dll"), data, port.ToString() },
				RedirectStandardOutput = true
			});
			// Waiting for the first output line keeps the updater from connecting before the
			// server listens.
			Assert.StartsWith("SQL Server stand-in listening", server.StandardOutput.ReadLine());
		}

		private (int exitCode, string output) RunUpdater(string database, string backupFolder)
		{
			var updater = Process.Start(new ProcessStartInfo("mono")
			{
				ArgumentList = { Path.Combine(Root, "src", "ProNextDbUpdate", "bin", Configuration, "net48", "ProNextDbUpdateProcess.exe"), $"Server=127.0.0.1,{port};User ID=sa;Password=sa", database, backupFolder },
				RedirectStandardOutput = true
			});
			// All output is read before WaitForExit so a full output pipe cannot block the child
			// process.
			string output = updater.StandardOutput.ReadToEnd();
			updater.WaitForExit();
			return (updater.ExitCode, output.Trim());
		}

		private static void MakeDatabase(string file, int version, int patch, params string[] machines)
		{
			// With pooling off, the file is closed when the connection is disposed, so it can be
			// copied or deleted afterwards.
			using var connection = new SqliteConnection($"Data Source={file};Pooling=False");
			connection.Open();
			var command = connection.CreateCommand();
			// InfoId 1 holds the version and InfoId 12 the patch, as ReadDatabase reads them.
			command.CommandText = "create table tbInfo (InfoId int primary key, IntValue int); insert into tbInfo values (1, @version), (12, @patch); create table tbMachine (MachineId integer primary key, Name text)";
			command.Parameters.AddWithValue("@version", version);
			command.Parameters.AddWithValue("@patch", patch);
			command.ExecuteNonQuery();

			foreach (string machine in machines)
			{
				command.CommandText = "insert into tbMachine (Name) values (@name)";
				command.Parameters.Clear();
				command.Parameters.AddWithValue("@name", machine);
				command.ExecuteNonQuery();
			}
		}

		private (long version, long patch, string machines) ReadDatabase(string database)
		{
			using var connection = new SqliteConnection($"Data Source={Path.Combine(data, database + ".mdf")};Pooling=False");
			connection.Open();
			var command = connection.CreateCommand();
			// Names are joined in MachineId order, so "Press,Lathe" follows insertion order; an
			// empty tbMachine gives null, read as "".
			command.CommandText = "select (select IntValue from tbInfo where InfoId = 1), (select IntValue from tbInfo where InfoId = 12), (select group_concat(Name, ',') from (select Name from tbMachine order by MachineId))";
			using var reader = command.ExecuteReader();
			reader.Read();
			return (reader.GetInt64(0), reader.GetInt64(1), reader.IsDBNull(2) ? "" : reader.GetString(2));
		}
	}
}
