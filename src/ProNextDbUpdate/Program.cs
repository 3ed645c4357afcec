/*
 * Upgrades one SQL Server database from a single backup file in three steps and reports the
 * outcome as the process exit code. Main checks the backup folder, points UpgradeEngine at the
 * server in args[0], then calls UpgradeDatabaseStart, UpgradeDatabasePrepare and
 * UpgradeDatabaseMigrate in that order, each only after the previous one succeeded. Versions
 * returned by the first two steps decide whether migration runs, and a failure after step 1
 * restores the original database and drops the temporary one that step 1 named.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace ProNextDbUpdate
{
	internal class Program
	{
		/// <summary>
		/// Held in a static field so the timer stays referenced; an unreferenced
		/// System.Threading.Timer can be collected and stop firing.
		/// </summary>
		private static Timer DotTimer;
		/// <summary>
		/// args[0] is a connection string, args[1] the database to upgrade and args[2] an optional
		/// backup folder. Returns 0 on success, -1 to -3 for backup file problems, -4 when the
		/// version checks or migration fail, -5 when step 2 fails and -6 when step 1 fails.
		/// </summary>
		static int Main(string[] args)
		{
			string databaseBAKPath;
			bool revertOperations;
			SqlConnectionStringBuilder sqlConnectionStringBuilder;

			Int32 exitCode = -99;
			revertOperations = false;
			string DefaultBackupPath = ".";

			sqlConnectionStringBuilder = new SqlConnectionStringBuilder();

			// Console.Clear throws when output is redirected, so the banner is shown only on an
			// interactive console.
			if (!Console.IsOutputRedirected)
			{
				Console.Clear();
				Console.WriteLine();
				Console.WriteLine("-------------------------");
				Console.WriteLine("  NExT Database Update  ");
				Console.WriteLine("-------------------------");
				Console.WriteLine();
			}

			if (args.Length == 3)
			{
				DefaultBackupPath = args[2];
			}
			if (Directory.GetFiles(DefaultBackupPath, "*.BAK")?.Length < 1)
			{
				Console.WriteLine("BAK files not found");
				return -1;
			}
			if (Directory.GetFiles(DefaultBackupPath, "*.BAK")?.Length > 1)
			{
				Console.WriteLine("There must be only one BAK file in the backup folder to start upgrade");
				return -2;
			}
			databaseBAKPath = Path.GetFullPath(Directory.GetFiles(DefaultBackupPath, "*.BAK")[0]);
			// The name before the extension must equal NEXT_OEE or NEXT_NRG in exact case, since
			// Contains compares the strings ordinally.
			if (!new string[] { "NEXT_OEE", "NEXT_NRG" } .Contains(Path.GetFileNameWithoutExtension(databaseBAKPath)))
			{
				Console.WriteLine("Unsupported database backup");
				return -3;
			}

			// Prints a progress dot each second while a long step runs; Change(1000, 1000) starts
			// it and Change(Timeout.Infinite, Timeout.Infinite) stops it between steps.
			DotTimer = new Timer((x) => { Console.Write("."); });

			// Assigning ConnectionString replaces every key in the builder, so the five-second
			// connect timeout and the application name are set after it to override what args[0]
			// carried.
			sqlConnectionStringBuilder.ConnectionString = args[0];
			sqlConnectionStringBuilder.ConnectTimeout = 5;
			sqlConnectionStringBuilder.ApplicationName = "NExT Database Upgrade";

			// Replaces the engine's whole connection string, so the integrated-security default
			// set in UpgradeEngine is overwritten by args[0] with the timeout and name above.
			UpgradeEngine.SQLServerInstance = sqlConnectionStringBuilder.ConnectionString;
			string databaseName = args[1];

			if (!Console.IsOutputRedirected)
			{
				Console.WriteLine("--------------------------------------------------------------------");
				Console.WriteLine("  WARNING: DO NOT STOP THIS PROCESS TO AVOID DAMAGING THE DATABASE  ");
				Console.WriteLine("--------------------------------------------------------------------");
			}

			#region Step 1 - backup database to .BAK and restore the database

			Console.WriteLine($"\r\nExecuting step 1/3");

			DotTimer.Change(1000, 1000);
			var result1 = UpgradeEngine.UpgradeDatabaseStart(databaseName);
			DotTimer.Change(Timeout.Infinite, Timeout.Infinite);

			if (result1.Item1)
			{
				Console.WriteLine("\r\n\r\nStep 1/3 Done");

				#endregion

				#region Step 2 - create upgrading database and migration structure

				Console.WriteLine("\r\nExecuting step 2/3");

				DotTimer.Change(1000, 1000);
				var result2 = UpgradeEngine.UpgradeDatabasePrepare(result1.Item2, databaseBAKPath);
				DotTimer.Change(Timeout.Infinite, Timeout.Infinite);

				if (result2.Item1)
				{
					Console.WriteLine("\r\n\r\nStep 2/3 Done");

					#endregion 

					#region Step 3 - apply the upgrade

					// A null on either side makes the patch test false, and two null versions
					// count as equal. Example: patch 5 in the database against 3 in the backup
					// reverts; version 10 on both sides with patches 3 and 5 goes on to migration.
					if (result1.Item4 > result2.Item3)
					{
						Console.WriteLine("\r\n\r\nYour database has a more recent patch version than the one you are trying to install, reverting the operation");
						exitCode = -4; // patch version mismatch
						revertOperations = true;
					}
					else if (result1.Item3 == result2.Item2)
					{
						Console.WriteLine("\r\n\r\nExecuting step 3/3 - Upgrading database \r\n\r\n");

						DotTimer.Change(1000, 1000);
						var result3 = UpgradeEngine.UpgradeDatabaseMigrate(databaseName, result2.Item2);
						DotTimer.Change(Timeout.Infinite, Timeout.Infinite);

						if (result3)
						{
							Console.WriteLine("\r\n\r\nStep 3/3 Done.\r\n\r\nDatabase upgrade completed successfully");
							exitCode = 0;

							UpgradeEngine.DeleteDatabase(result1.Item2);
						}
						else
						{
							exitCode = -4;
							revertOperations = true;
						}
					}
					else
					{
						Console.WriteLine("\r\n\r\nUpgrade possible only on same version of database");
						exitCode = -4; // database version not supported
						revertOperations = true;
					}

					#endregion
				}
				else
				{
					exitCode = -5;

					// Step 2 failed before any migration, but its restore may already have replaced
					// the original database, so that is restored before the temporary one is dropped.
					if (!string.IsNullOrEmpty(result1.Item2))
					{
						Console.WriteLine("\r\n\r\nRemoving temporary database");

						DotTimer.Change(1000, 1000);
						UpgradeEngine.RestoreDatabase(databaseName);
						UpgradeEngine.DeleteDatabase(result1.Item2);
						DotTimer.Change(Timeout.Infinite, Timeout.Infinite);

						Console.WriteLine("\r\n\r\nTemporary database successfully removed.\r\nDatabase upgrade has been aborted.");
					}
				}
			}
			else
			{
				exitCode = -6;

				// Step 1 can fail after its procedure already returned the temporary database
				// name, for example when switching the database offline or online throws, so that
				// database is dropped whenever a name came back.
				if (!string.IsNullOrEmpty(result1.Item2))
				{
					Console.WriteLine("\r\n\r\nRemoving temporary database");

					DotTimer.Change(1000, 1000);
					UpgradeEngine.DeleteDatabase(result1.Item2);
					DotTimer.Change(Timeout.Infinite, Timeout.Infinite);

					Console.WriteLine("\r\n\r\nTemporary database successfully removed.\r\nDatabase upgrade has been aborted.");
				}
				else
				{
					Console.WriteLine("\r\n\r\nError occurred in step 1: missing database name");
				}
			}

			// Reached only after step 1 succeeded, so result1.Item2 holds a name; the original is
			// restored from <databaseName>.BAK before the temporary database is dropped.
			if (revertOperations)
			{
				Console.WriteLine("\r\n\r\nRestoring original and removing temporary databases");

				DotTimer.Change(1000, 1000);
				UpgradeEngine.RestoreDatabase(databaseName);
				UpgradeEngine.DeleteDatabase(result1.Item2);
				DotTimer.Change(Timeout.Infinite, Timeout.Infinite);

				Console.WriteLine("\r\n\r\nDatabase upgrade has been aborted, original database has been restored");
			}

			return exitCode;
		}
	}
}
