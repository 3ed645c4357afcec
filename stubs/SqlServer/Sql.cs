// Part of the SQL Server stand-in: the T-SQL that the updater and its three stored procedures
// send. Statements split on ';' outside quotes and brackets. use, create and drop procedure,
// exec sp_executesql, backup, restore, alter database set offline/online, drop database,
// declare, set, select @v = and print run here; everything else goes to SQLite, with variables
// as parameters, N'…' as '…', dbo. names as SQLite's, sys.tables of the current database and the
// T-SQL functions db_name, object_id, quotename and len. Procedures are kept in the table
// __procedures of their database's file, so that backups carry them.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	internal partial class Session
	{
		private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		private static readonly Regex Translated = new Regex(@"N?'(?:[^']|'')*'|(\[(?:[^\]]|\]\])*\]|\w+)\.dbo\.|\bdbo\.|\bsys\.tables\b|\bnvarchar\s*\(\s*max\s*\)", Options);

		private static Dictionary<string, object> NewVariables() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		private string FilePath(string database) => Path.Combine(dataFolder, database + ".mdf");

		/// <summary>
		/// Runs a batch or a procedure body; a batch that starts with create procedure is that procedure
		/// </summary>
		private void Run(string sql, Dictionary<string, object> variables, Reply reply, byte doneToken)
		{
			var create = Regex.Match(sql, @"^\s*create\s+proc(?:edure)?\s+(\S+)(.*?)\bas\b(.*)$", Options);

			if (create.Success)
			{
				var body = Regex.Match(create.Groups[3].Value, @"^\s*begin\b(.*)\bend\s*;?\s*$", Options);
				string parameters = string.Join(",", Regex.Matches(create.Groups[2].Value, @"@\w+").Select(m => m.Value));

				Query("insert into __procedures (name, parameters, body) values (@name, @parameters, @body)", new Dictionary<string, object>
				{
					["@name"] = ObjectName(create.Groups[1].Value),
					["@parameters"] = parameters,
					["@body"] = body.Success ? body.Groups[1].Value : create.Groups[3].Value
				});
				return;
			}

			foreach (string statement in Split(sql).Select(s => s.Trim()).Where(s => s != ""))
				Statement(statement, variables, reply, doneToken);
		}

		private void Statement(string sql, Dictionary<string, object> variables, Reply reply, byte doneToken)
		{
			Match match;

			if ((match = Regex.Match(sql, @"^use\s+(.+)$", Options)).Success)
			{
				Use(Name(match.Groups[1].Value, variables));
			}
			else if ((match = Regex.Match(sql, @"^drop\s+proc(?:edure)?\s+(.+)$", Options)).Success)
			{
				if (Query("delete from __procedures where name = @name", new Dictionary<string, object> { ["@name"] = ObjectName(match.Groups[1].Value) }).rowsAffected == 0)
					throw new InvalidOperationException($"Cannot drop the procedure '{match.Groups[1].Value}', because it does not exist.");
			}
			else if ((match = Regex.Match(sql, @"^exec(?:ute)?\s+sp_executesql\s+(.+)$", Options)).Success)
			{
				Run(Evaluate(match.Groups[1].Value, variables) as string ?? "", NewVariables(), reply, doneToken);
			}
			else if ((match = Regex.Match(sql, @"^backup\s+database\s+(\S+)\s+to\s+disk\s*=\s*(.+?)(?:\s+with\s+.*)?$", Options)).Success)
			{
				string database = Name(match.Groups[1].Value, variables);

				if (!File.Exists(FilePath(database)))
					throw new InvalidOperationException($"Database '{database}' does not exist.");

				File.Copy(FilePath(database), Path.Combine(dataFolder, Name(match.Groups[2].Value, variables)), true);
			}
			else if ((match = Regex.Match(sql, @"^restore\s+database\s+(\S+)\s+from\s+disk\s*=\s*(.+?)(?:\s+with\s+.*)?$", Options)).Success)
			{
				string backup = Path.Combine(dataFolder, Name(match.Groups[2].Value, variables));

				if (!File.Exists(backup))
					throw new InvalidOperationException($"Cannot open backup device '{backup}'. The file does not exist.");

				// A backup is a copy of a database file, which starts as every SQLite file does
				var header = new byte[16];
				using (var file = File.OpenRead(backup))
					file.ReadAtLeast(header, 16, false);

				if (System.Text.Encoding.ASCII.GetString(header) != "SQLite format 3\0")
					throw new InvalidOperationException($"The media family on device '{backup}' is incorrectly formed. RESTORE DATABASE is terminating abnormally.");

				File.Copy(backup, FilePath(Name(match.Groups[1].Value, variables)), true);
			}
			else if ((match = Regex.Match(sql, @"^alter\s+database\s+(\S+)\s+set\s+(offline|online)\b", Options)).Success)
			{
				string database = Name(match.Groups[1].Value, variables);

				// Offline with rollback immediate closes every other session in that database
				if (match.Groups[2].Value.Equals("offline", StringComparison.OrdinalIgnoreCase))
					lock (Sessions)
						foreach (var session in Sessions.Where(s => s != this && s.Database.Equals(database, StringComparison.OrdinalIgnoreCase)))
							session.client.Close();
			}
			else if ((match = Regex.Match(sql, @"^drop\s+database\s+(.+)$", Options)).Success)
			{
				string database = Name(match.Groups[1].Value, variables);

				if (!File.Exists(FilePath(database)))
					throw new InvalidOperationException($"Cannot drop the database '{database}', because it does not exist.");

				File.Delete(FilePath(database));
			}
			else if ((match = Regex.Match(sql, @"^declare\s+(@\w+)\s+\w+(?:\s*\([^)]*\))?(?:\s*=\s*(.*))?$", Options)).Success)
			{
				variables[match.Groups[1].Value] = match.Groups[2].Success ? Evaluate(match.Groups[2].Value, variables) : null;
			}
			else if ((match = Regex.Match(sql, @"^(?:set|select)\s+(@\w+)\s*=\s*(.*)$", Options)).Success)
			{
				// select @v = … from … leaves the variable as it was when no row comes back
				var rows = Query("select " + match.Groups[2].Value, variables).rows;
				if (rows.Count > 0)
					variables[match.Groups[1].Value] = rows[0][0] is DBNull ? null : rows[0][0];
			}
			else if ((match = Regex.Match(sql, @"^print\s+(.*)$", Options)).Success)
			{
				reply.Message(0xAB, 0, 0, Convert.ToString(Evaluate(match.Groups[1].Value, variables)) ?? "");
			}
			else if (!Regex.IsMatch(sql, @"^set\s+nocount\s+(on|off)$", Options))
			{
				var (columns, rows, _) = Query(sql, variables);
				if (columns.Count > 0)
					reply.ResultSet(columns, rows, doneToken);
			}
		}

		/// <summary>
		/// Makes database the current one; master is made when first used
		/// </summary>
		private void Use(string database)
		{
			if (!database.Equals("master", StringComparison.OrdinalIgnoreCase) && !File.Exists(FilePath(database)))
				throw new InvalidOperationException($"Database '{database}' does not exist. Make sure that the name is entered correctly.");

			Database = database;
		}

		/// <summary>
		/// Runs a stored procedure of the current database, its parameters set from the arguments
		/// </summary>
		private void Exec(string name, Dictionary<string, object> arguments, Reply reply)
		{
			var rows = Query("select parameters, body from __procedures where name = @name", new Dictionary<string, object> { ["@name"] = ObjectName(name) }).rows;

			if (rows.Count == 0)
				throw new InvalidOperationException($"Could not find stored procedure '{name}'.");

			var variables = NewVariables();
			foreach (string parameter in ((string)rows[0][0]).Split(',', StringSplitOptions.RemoveEmptyEntries))
				variables[parameter] = arguments.GetValueOrDefault(parameter);

			Run((string)rows[0][1], variables, reply, 0xFF);
		}

		/// <summary>
		/// The value of an expression, as "select expression" gives it
		/// </summary>
		private object Evaluate(string expression, Dictionary<string, object> variables)
		{
			object value = Query("select " + expression, variables).rows[0][0];
			return value is DBNull ? null : value;
		}

		/// <summary>
		/// A database or file name: [name], name, a variable or a string literal
		/// </summary>
		private string Name(string token, Dictionary<string, object> variables)
		{
			token = token.Trim();
			if (token.StartsWith("["))
				return Unquote(token);
			if (token.StartsWith("@") || token.EndsWith("'"))
				return Evaluate(token, variables) as string;
			return token;
		}

		private static string Unquote(string name) => name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;

		/// <summary>
		/// The last part of a name such as dbo.[Name] or [db].dbo.Name
		/// </summary>
		private static string ObjectName(string name) => Unquote(NameParts(name).Last());

		private static List<string> NameParts(string name) => Regex.Matches(name, @"\[(?:[^\]]|\]\])*\]|[^\.\[]+").Select(m => m.Value).ToList();

		private static IEnumerable<string> Split(string sql)
		{
			int start = 0;
			char closing = '\0';

			for (int i = 0; i < sql.Length; i++)
			{
				if (closing != '\0')
				{
					if (sql[i] == closing)
						closing = '\0';
				}
				else if (sql[i] == '\'')
					closing = '\'';
				else if (sql[i] == '[')
					closing = ']';
				else if (sql[i] == ';')
				{
					yield return sql.Substring(start, i - start);
					start = i + 1;
				}
			}

			yield return sql.Substring(start);
		}

		/// <summary>
		/// Runs T-SQL on SQLite in the current database, other databases that it names attached
		/// </summary>
		private (List<string> columns, List<object[]> rows, int rowsAffected) Query(string sql, Dictionary<string, object> variables)
		{
			var attached = new List<string>();

			sql = Translated.Replace(sql, m =>
			{
				if (m.Value.EndsWith("'"))
					return m.Value.StartsWith("N", StringComparison.OrdinalIgnoreCase) ? m.Value.Substring(1) : m.Value;
				if (m.Groups[1].Success)
				{
					attached.Add(Unquote(m.Groups[1].Value));
					return "\"" + Unquote(m.Groups[1].Value).Replace("\"", "\"\"") + "\".";
				}
				if (m.Value.StartsWith("dbo", StringComparison.OrdinalIgnoreCase))
					return "";
				if (m.Value.StartsWith("sys", StringComparison.OrdinalIgnoreCase))
					return "(select name from main.sqlite_master where type = 'table' and name not like 'sqlite%' and name <> '__procedures')";
				return "text";
			});

			using var connection = Open(FilePath(Database), SqliteOpenMode.ReadWriteCreate);
			using var command = connection.CreateCommand();

			foreach (string database in attached.Distinct(StringComparer.OrdinalIgnoreCase))
			{
				if (!File.Exists(FilePath(database)))
					throw new InvalidOperationException($"Database '{database}' does not exist. Make sure that the name is entered correctly.");

				command.CommandText = $"attach database @file as \"{database.Replace("\"", "\"\"")}\"";
				command.Parameters.AddWithValue("@file", FilePath(database));
				command.ExecuteNonQuery();
				command.Parameters.Clear();
			}

			command.CommandText = sql;
			foreach (string name in Regex.Matches(sql, @"@\w+").Select(m => m.Value).Distinct())
				if (variables.TryGetValue(name, out object value))
					command.Parameters.AddWithValue(name, value ?? DBNull.Value);

			var columns = new List<string>();
			var rows = new List<object[]>();

			using var reader = command.ExecuteReader();
			for (int i = 0; i < reader.FieldCount; i++)
				columns.Add(reader.GetName(i));
			while (reader.Read())
			{
				var row = new object[reader.FieldCount];
				reader.GetValues(row);
				rows.Add(row);
			}

			return (columns, rows, reader.RecordsAffected);
		}

		/// <summary>
		/// Opens a database file with the T-SQL functions that the scripts call
		/// </summary>
		private SqliteConnection Open(string file, SqliteOpenMode mode)
		{
			var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString());
			connection.Open();

			connection.CreateFunction("db_name", () => Database);
			connection.CreateFunction("object_id", (string name) => ObjectId(name));
			connection.CreateFunction("quotename", (string name) => name == null ? null : "[" + name.Replace("]", "]]") + "]");
			connection.CreateFunction("quotename", (string name, string quote) => name == null ? null : quote == "'" ? "'" + name.Replace("'", "''") + "'" : "[" + name.Replace("]", "]]") + "]");
			connection.CreateFunction("len", (string text) => text?.TrimEnd().Length);

			if (mode != SqliteOpenMode.ReadOnly)
			{
				using var command = connection.CreateCommand();
				command.CommandText = "create table if not exists __procedures (name text primary key collate nocase, parameters text, body text)";
				command.ExecuteNonQuery();
			}

			return connection;
		}

		/// <summary>
		/// The id of a table or procedure, named as name, dbo.name or db.dbo.name; null when there is none
		/// </summary>
		private long? ObjectId(string name)
		{
			var parts = NameParts(name);
			string file = FilePath(parts.Count > 2 ? Unquote(parts[0]) : Database);

			if (!File.Exists(file))
				return null;

			using var connection = Open(file, SqliteOpenMode.ReadOnly);
			using var command = connection.CreateCommand();
			command.CommandText = "select rootpage from sqlite_master where type = 'table' and name = @name collate nocase union all select rowid from __procedures where name = @name";
			command.Parameters.AddWithValue("@name", ObjectName(name));

			return command.ExecuteScalar() as long?;
		}
	}
}
