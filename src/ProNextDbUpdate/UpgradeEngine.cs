/*
 * Runs the SQL Server side of the upgrade from one shared connection-string builder, opening a new
 * connection in each public method. UpgradeDatabaseStart installs the start and prepare procedures
 * from embedded scripts into the target database, reads its version and patch from tbInfo and runs
 * the start procedure to get a temporary database name. UpgradeDatabasePrepare runs the prepare
 * procedure inside that database with the backup path and reads the versions of the database it
 * names, and UpgradeDatabaseMigrate installs, runs and removes the migration procedure.
 * RestoreDatabase and DeleteDatabase undo that work, and every method prints exceptions and
 * reports failure through its return value.
 */
using NextPluginDBUpdate.Properties;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace ProNextDbUpdate
{
	public static class UpgradeEngine
	{
		/// <summary>
		/// Write-only; the value replaces the builder's whole connection string, so the
		/// integrated-security, timeout and name values set below are lost unless the new string
		/// contains them.
		/// </summary>
		public static string SQLServerInstance
		{
			set { builder.ConnectionString = value; }
		}

		/// <summary>
		/// Shared by every method, each of which builds a new SqlConnection from its current
		/// string, so a change through SQLServerInstance applies to all later calls.
		/// </summary>
		private static SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
		{
			IntegratedSecurity = true,
			ConnectTimeout = Settings.Default.ConnectTimeout,
			ApplicationName = "Next Plugin Database Upgrade"
		};

		/// <summary>
		/// Escape a name to be placed between square brackets
		/// </summary>
		private static string QuoteName(string name)
		{
			// Doubling ']' keeps the name inside one bracketed identifier: a]b becomes [a]]b]. A
			// null name stays null and so yields empty brackets.
			return name?.Replace("]", "]]");
		}

		/// <summary>
		/// Delete database
		/// </summary>
		/// <param name="databaseName">The name of the database</param>
		/// <returns>True if the operation was successful, False otherwise</returns>
		public static bool DeleteDatabase(string databaseName)
		{
			if (builder.DataSource == null)
			{
				Console.WriteLine("Engine uninitialized");
				return false;
			}

			using (var connection = new SqlConnection(builder.ConnectionString))
			{
				SqlCommand command = null;

				try
				{
					connection.Open();

					// Switches to master first because SQL Server refuses to drop a database that
					// is the current database of the session issuing the drop.
					command = new SqlCommand($"use master; drop database [{QuoteName(databaseName)}];", connection);
					command.CommandType = CommandType.Text;
					command.CommandTimeout = Settings.Default.CommandTimeout;
					command.ExecuteNonQuery();
					// Disposed and cleared here so the finally block only disposes a command left
					// behind when an exception skipped this line; the other methods close the same
					// way.
					command.Dispose();
					command = null;

					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine($"\r\nException occurred: {ex.Message}");
					return false;
				}
				finally
				{
					if (command != null)
						command.Dispose();

					if (connection.State == ConnectionState.Open)
						connection.Close();
				}
			}

			return true;
		}

		/// <summary>
		/// Restore database
		/// </summary>
		/// <param name="databaseName">The name of the database to be restored</param>
		/// <returns>True if the operation was successful, False otherwise</returns>
		public static bool RestoreDatabase(string databaseName)
		{
			if (builder.ConnectionString == null)
			{
				Console.WriteLine("Engine uninitialized");
				return false;
			}

			using (var connection = new SqlConnection(builder.ConnectionString))
			{
				SqlCommand command = null;

				try
				{
					connection.Open();

					// Restores over the existing database (replace) from the first backup set
					// (file = 1) of the disk file <databaseName>.BAK, a path the server resolves;
					// a quote is doubled for the string literal, so a'b reads from 'a''b.BAK'.
					command = new SqlCommand($"use master; restore database [{QuoteName(databaseName)}] from disk = '{(databaseName + ".BAK").Replace("'", "''")}' with file = 1, replace", connection);
					command.CommandType = CommandType.Text;
					command.CommandTimeout = Settings.Default.CommandTimeout;
					command.ExecuteNonQuery();
					command.Dispose();
					command = null;

					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine($"\r\nException occurred: {ex.Message}");
					return false;
				}
				finally
				{
					if (command != null)
						command.Dispose();

					if (connection.State == ConnectionState.Open)
						connection.Close();
				}
			}

			return true;
		}

		/// <summary>
		/// Start the upgrade process - step 1
		/// </summary>
		/// <param name="databaseName">The name of the database</param>
		/// <returns>A tuple with:
		///	- Item1: operation result
		///	- Item2: name of the temporary database that keeps the original data
		///	- Item3: database version (as defined on tbInfo table)
		///	- Item4: database patch version (as defined on tbInfo table)</returns>
		public static (bool resultSuccess, string upgradingDatabaseName, int? databaseVersion, int? databasePatchVersion) UpgradeDatabaseStart(string databaseName)
		{
			int? databaseVersion = null;
			int? databasePatchVersion = null;

			string upgradingDatabaseName = null;

			if (builder.ConnectionString == null)
			{
				Console.WriteLine("Engine uninitialized");
				return (false, null, null, null);
			}

			using (var connection = new SqlConnection(builder.ConnectionString))
			{
				// All three commands share one connection, so a use statement run by any of them
				// changes the current database for the others; the scripts and procedure calls
				// below therefore act inside databaseName. The middle command sends script batches
				// as plain text.
				SqlCommand commandNoData = new SqlCommand(string.Empty, connection);
				commandNoData.CommandType = CommandType.Text;

				SqlCommand commandNoDataStoredProc = new SqlCommand(string.Empty, connection);
				commandNoDataStoredProc.CommandType = CommandType.Text;

				SqlCommand commandWithData = new SqlCommand(string.Empty, connection);
				commandWithData.CommandType = CommandType.StoredProcedure;

				try
				{
					connection.Open();
					Console.WriteLine($"\r\n\r\nConnection to server [{builder.DataSource}] established");

					commandNoData.CommandText = $"use [{QuoteName(databaseName)}]";
					commandNoData.ExecuteNonQuery();
					Console.WriteLine($"\r\nDatabase [{databaseName}] successfully open");

					// object_id yields NULL when the procedure is absent, which ExecuteScalar
					// returns as DBNull; an existing copy is dropped so the scripts below run
					// against a database without it.
					commandNoData.CommandText = "select object_id('Sys_UpgradeDatabaseStart')";

					object objValue = commandNoData.ExecuteScalar();

					if (objValue != null && objValue != DBNull.Value)
					{
						commandNoData.CommandText = "drop procedure dbo.Sys_UpgradeDatabaseStart";
						commandNoData.ExecuteNonQuery();
					}

					commandNoData.CommandText = "select object_id('Sys_UpgradeDatabasePrepare')";

					objValue = commandNoData.ExecuteScalar();

					if (objValue != null && objValue != DBNull.Value)
					{
						commandNoData.CommandText = "drop procedure dbo.Sys_UpgradeDatabasePrepare";
						commandNoData.ExecuteNonQuery();
					}

					// Splits the script into batches at GO lines in any letter case, because GO is
					// a client-side separator the server does not accept, and sends each batch on
					// its own. The separators include Environment.NewLine, so the script's line
					// endings must match it; for example A\r\nGO\r\nB\r\nGO on Windows yields A
					// and B, the trailing empty piece being removed.
					string[] splittedSP = Resources.Sys_UpgradeDatabaseStart.Split(new[] { Environment.NewLine + "GO" + Environment.NewLine, Environment.NewLine + "Go" + Environment.NewLine, Environment.NewLine + "gO" + Environment.NewLine, Environment.NewLine + "go" + Environment.NewLine, Environment.NewLine + "GO" }, StringSplitOptions.RemoveEmptyEntries);

					foreach (var row in splittedSP)
					{
						commandNoDataStoredProc.CommandText = row;
						commandNoDataStoredProc.ExecuteNonQuery();
					}

					splittedSP = Resources.Sys_UpgradeDatabasePrepare.Split(new[] { Environment.NewLine + "GO" + Environment.NewLine, Environment.NewLine + "Go" + Environment.NewLine, Environment.NewLine + "gO" + Environment.NewLine, Environment.NewLine + "go" + Environment.NewLine, Environment.NewLine + "GO" }, StringSplitOptions.RemoveEmptyEntries);

					foreach (var row in splittedSP)
					{
						commandNoDataStoredProc.CommandText = row;
						commandNoDataStoredProc.ExecuteNonQuery();
					}

					// tbInfo row 1 holds the version and row 12 the patch version; a missing row
					// or NULL leaves the value null, and a non-numeric value makes int.Parse throw
					// into the catch.
					commandNoData.CommandText = "select IntValue from tbInfo where InfoId = 1";

					objValue = commandNoData.ExecuteScalar();

					if (objValue != null && objValue != DBNull.Value)
					{
						databaseVersion = int.Parse(objValue.ToString());
					}

					commandNoData.CommandText = "select IntValue from tbInfo where InfoId = 12";

					objValue = commandNoData.ExecuteScalar();

					if (objValue != null && objValue != DBNull.Value)
					{
						databasePatchVersion = int.Parse(objValue.ToString());
					}

					Console.WriteLine("\r\nBacking up database before upgrade, step 1/3");

					commandWithData.CommandText = "Sys_UpgradeDatabaseStart";
					// Four hours by default, because a full backup of a large database can take that long.
					commandWithData.CommandTimeout = Settings.Default.CommandTimeout;

					// The procedure's first result column names the temporary database: no result
					// at all throws on ToString and is caught, while a NULL becomes an empty
					// string and fails the final check.
					upgradingDatabaseName = commandWithData.ExecuteScalar().ToString();

					// Taking the database offline with rollback immediate ends other sessions'
					// work in it before it comes back online; both statements run from master, so
					// this connection is no longer inside that database.
					commandNoDataStoredProc.CommandText = $"use master; alter database [{QuoteName(databaseName)}] set offline with rollback immediate;";
					commandNoDataStoredProc.ExecuteNonQuery();
					commandNoDataStoredProc.CommandText = $"use master; alter database [{QuoteName(databaseName)}] set online;";
					commandNoDataStoredProc.ExecuteNonQuery();

					commandWithData.Dispose();
					commandWithData = null;

					commandNoData.Dispose();
					commandNoData = null;

					commandNoDataStoredProc.Dispose();
					commandNoDataStoredProc = null;

					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine($"\r\nException occurred: {ex.Message}");
					// The name is returned on failure too once known, so the caller can drop the
					// temporary database.
					return (false, upgradingDatabaseName, databaseVersion, databasePatchVersion);
				}
				finally
				{
					if (commandWithData != null)
						commandWithData.Dispose();

					if (commandNoData != null)
						commandNoData.Dispose();

					if (commandNoDataStoredProc != null)
						commandNoDataStoredProc.Dispose();

					if (connection.State == ConnectionState.Open)
						connection.Close();
				}
			}

			// Success depends only on getting a non-empty name; null versions are passed on for
			// the caller to compare.
			return (!string.IsNullOrEmpty(upgradingDatabaseName), upgradingDatabaseName, databaseVersion, databasePatchVersion);
		}

		/// <summary>
		/// Upgrade the database - step 2
		/// </summary>
		/// <param name="upgradingDatabaseName">The name of the temporary database from step 1, which holds the procedure</param>
		/// <param name="backupFilePath">The path of the BAK file of the original database, executed on the MSSQL server machine</param>
		/// <returns>A tuple with:
		///	- Item1: operation result
		///	- Item2: database version (as defined on tbInfo table)
		///	- Item3: database patch version (as defined on tbInfo table)</returns>
		public static (bool resultSuccess, int? databaseVersion, int? databasePatchVersion) UpgradeDatabasePrepare(string upgradingDatabaseName, string backupFilePath)
		{
			int? databaseVersion = null;
			int? databasePatchVersion = null;

			using (var connection = new SqlConnection(builder.ConnectionString))
			{
				SqlCommand commandNoData = new SqlCommand(string.Empty, connection);
				commandNoData.CommandType = CommandType.Text;

				SqlCommand commandWithData = new SqlCommand(string.Empty, connection);
				commandWithData.CommandType = CommandType.StoredProcedure;

				try
				{
					connection.Open();

					// The prepare procedure is looked up in the database made current here, the
					// temporary one from step 1.
					commandNoData.CommandText = $"use [{QuoteName(upgradingDatabaseName)}];";
					commandNoData.ExecuteNonQuery();

					Console.WriteLine("\r\nPreparing database for upgrade, step 2/3");

					commandWithData.CommandText = $"Sys_UpgradeDatabasePrepare";
					commandWithData.CommandTimeout = Settings.Default.CommandTimeout;
					// Size -1 declares the parameter as nvarchar(max), so long paths are not
					// truncated.
					commandWithData.Parameters.Add("@DatabaseBAKFilePath", SqlDbType.NVarChar, -1).Value = backupFilePath;

					// A result that is not a string, including DBNull, becomes null here.
					string backupDatabaseName = commandWithData.ExecuteScalar() as string;

					// The use and select run in one batch, so the version is read from the
					// database the procedure named rather than from the temporary one.
					commandNoData.CommandText = $"use [{QuoteName(backupDatabaseName)}]; select IntValue from tbInfo where InfoId = 1";

					object objValue = commandNoData.ExecuteScalar();

					if (objValue != null && objValue != DBNull.Value)
					{
						databaseVersion = int.Parse(objValue.ToString());
					}

					commandNoData.CommandText = $"use [{QuoteName(backupDatabaseName)}]; select IntValue from tbInfo where InfoId = 12";

					objValue = commandNoData.ExecuteScalar();

					if (objValue != null && objValue != DBNull.Value)
					{
						databasePatchVersion = int.Parse(objValue.ToString());
					}

					commandNoData.Dispose();
					commandNoData = null;

					commandWithData.Dispose();
					commandWithData = null;

					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine($"\r\nException occurred: {ex.Message}");
					return (false, databaseVersion, databasePatchVersion);
				}
				finally
				{
					if (commandWithData != null)
						commandWithData.Dispose();

					if (commandNoData != null)
						commandNoData.Dispose();

					if (connection.State == ConnectionState.Open)
						connection.Close();
				}
			}

			// Success means the procedure ran; the versions may still be null and are judged by
			// the caller.
			return (true, databaseVersion, databasePatchVersion);
		}

		/// <summary>
		/// Upgrade the database - step 3
		/// </summary>
		/// <param name="databaseName">The name of the database to be upgraded</param>
		/// <param name="newDatabaseVersion">The target version of the database</param>
		/// <returns>True if the operation was successful, False otherwise</returns>
		public static bool UpgradeDatabaseMigrate(string databaseName, int? newDatabaseVersion)
		{
			using (var connection = new SqlConnection(builder.ConnectionString))
			{
				SqlCommand commandNoData = new SqlCommand(string.Empty, connection);
				commandNoData.CommandType = CommandType.Text;

				SqlCommand commandNoDataStoredProc = new SqlCommand(string.Empty, connection);
				commandNoDataStoredProc.CommandType = CommandType.Text;

				SqlCommand commandWithData = new SqlCommand(string.Empty, connection);
				commandWithData.CommandType = CommandType.StoredProcedure;

				try
				{
					connection.Open();
					// Server messages, such as those the migration procedure prints, are written
					// to the console.
					connection.InfoMessage += new SqlInfoMessageEventHandler((s, e) => { Console.WriteLine(e.Message); });

					// Making databaseName current means the script below installs, and the
					// procedure call runs, in that database.
					commandNoData.CommandText = $"use [{QuoteName(databaseName)}]";
					commandNoData.ExecuteNonQuery();

					Console.WriteLine("\r\nUpgrading database and migrating data, step 3/3");

					commandNoData.CommandText = "select object_id('Sys_UpgradeDatabaseMigrate')";

					object objValue = commandNoData.ExecuteScalar();

					if (objValue != null && objValue != DBNull.Value)
					{
						commandNoData.CommandText = "drop procedure dbo.Sys_UpgradeDatabaseMigrate";
						commandNoData.ExecuteNonQuery();
					}

					// Same GO splitting as in UpgradeDatabaseStart.
					string[] splittedSP = Resources.Sys_UpgradeDatabaseMigrate.Split(new[] { Environment.NewLine + "GO" + Environment.NewLine, Environment.NewLine + "Go" + Environment.NewLine, Environment.NewLine + "gO" + Environment.NewLine, Environment.NewLine + "go" + Environment.NewLine, Environment.NewLine + "GO" }, StringSplitOptions.RemoveEmptyEntries);

					foreach (var row in splittedSP)
					{
						commandNoDataStoredProc.CommandText = row;
						commandNoDataStoredProc.ExecuteNonQuery();
					}

					commandWithData.CommandText = $"Sys_UpgradeDatabaseMigrate";
					commandWithData.CommandTimeout = Settings.Default.CommandTimeout;
					commandWithData.ExecuteNonQuery();

					commandWithData.Dispose();
					commandWithData = null;

					// Dropped again after it runs so the upgraded database keeps no copy of the
					// procedure.
					commandNoData.CommandText = "select object_id('Sys_UpgradeDatabaseMigrate')";

					objValue = commandNoData.ExecuteScalar();

					if (objValue != null && objValue != DBNull.Value)
					{
						commandNoData.CommandText = "drop procedure dbo.Sys_UpgradeDatabaseMigrate";
						commandNoData.ExecuteNonQuery();
					}

					commandNoData.Dispose();
					commandNoData = null;

					connection.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine($"\r\nException occurred: {ex.Message}");
					return false;
				}
				finally
				{
					if (commandWithData != null)
						commandWithData.Dispose();

					if (commandNoData != null)
						commandNoData.Dispose();

					if (connection.State == ConnectionState.Open)
						connection.Close();
				}
			}

			return true;
		}
	}
}
