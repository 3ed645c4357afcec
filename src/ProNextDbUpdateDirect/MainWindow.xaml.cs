/*
 * Lets the user pick a local SQL Server instance and a database, choose Windows or SQL Server
 * login, test the connection, and then run an external upgrade program against that database. The
 * UI fields are read by GetUIConnectionString into the shared DatabaseConnectionStringBuilder and
 * UnBracketDatabaseName. GetActiveSessions and the upgrade process arguments then read those two
 * values, so a successful connection check has to come before the upgrade click. Any edit to the
 * server, database, login mode, user or password sets ConnectionChecked back to false, which hides
 * the upgrade button until the connection is checked again. While the upgrade runs, the child
 * process's output and error lines are streamed into UpgradeMessages and appended to a log file,
 * and its exit code decides the final message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.IO;
using ProNextDbUpdateDirect.Properties;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using static ProNextDbUpdateDirect.Properties.Resources;

namespace ProNextDbUpdateDirect
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Properties

        /// <summary>
        /// Registered with a default of false. WPF bindings and direct SetValue calls skip the CLR
        /// wrapper, so the visibility changes in the setter happen only when code assigns the
        /// ConnectionChecked property itself.
        /// </summary>
        public static readonly DependencyProperty ConnectionCheckedProperty = DependencyProperty.Register(
                       "ConnectionChecked",
                       typeof(bool),
                       typeof(MainWindow),
                       new PropertyMetadata(false)
                       );

        /// <summary>
        /// Gets or sets a value indicating whether the connection was checked
        /// </summary>
        public bool ConnectionChecked
        {
            get { return (bool)GetValue(ConnectionCheckedProperty); }
            set
            {
                SetValue(ConnectionCheckedProperty, value);
                // The upgrade button is shown only while the connection is marked as checked.
                // Clearing the flag also collapses any earlier upgrade output.
                if (value)
                {
                    this.btUpgradeDB.Visibility = Visibility.Visible;
                }
                else

                {
                    this.btUpgradeDB.Visibility = Visibility.Hidden;
                    this.UpgradeMessages.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Registered with a default of false. As with ConnectionChecked, the visibility side
        /// effects run only when the property is assigned through its CLR setter.
        /// </summary>
        public static readonly DependencyProperty UpgradeStartedProperty = DependencyProperty.Register(
                       "UpgradeStarted",
                       typeof(bool),
                       typeof(MainWindow),
                       new PropertyMetadata(false)
                       );

        /// <summary>
        /// Gets or sets a value indicating whether the upgrade started
        /// </summary>
        public bool UpgradeStarted
        {
            get { return (bool)GetValue(UpgradeStartedProperty); }
            set
            {
                SetValue(UpgradeStartedProperty, value);
                // The whole input area is hidden while an upgrade runs, so the server, database
                // and credentials cannot change under the running process.
                if (value)
                {
                    this.ControlsArea.Visibility = Visibility.Hidden;
                }
                else

                {
                    this.ControlsArea.Visibility = Visibility.Visible;
                    this.UpgradeMessages.Visibility = Visibility.Collapsed;
                }
            }
        }


        /// <summary>
        /// Gets or sets the SQLServerInstances
        /// </summary>
        public static readonly DependencyProperty SQLServerInstancesProperty = DependencyProperty.Register(
                       "SQLServerInstances",
                       typeof(List<string>),
                       typeof(MainWindow),
                       new PropertyMetadata(new List<string>())
                       );

        /// <summary>
        /// Gets or sets the SQL Server instances
        /// </summary>
        public List<string> SQLServerInstances
        {
            // ReloadInstances assigns a whole new list here. Adding items to the existing list
            // would raise no property change, so the combo box would not refresh.
            get { return (List<string>)GetValue(SQLServerInstancesProperty); }
            set
            {
                SetValue(SQLServerInstancesProperty, value); 
            }
        }

        /// <summary>
        /// Gets or sets the SQLServerDatabases
        /// </summary>
        public static readonly DependencyProperty SQLServerDatabasesProperty = DependencyProperty.Register(
                       "SQLServerDatabases",
                       typeof(List<string>),
                       typeof(MainWindow),
                       new PropertyMetadata(null)
                       );

        /// <summary>
        /// Gets or sets the SQL Server databases
        /// </summary>
        public List<string> SQLServerDatabases
        {
            // Stays null until the first successful database load in ReloadDatabases.
            get { return (List<string>)GetValue(SQLServerDatabasesProperty); }
            set
            {
                SetValue(SQLServerDatabasesProperty, value);
            }
        }

        /// <summary>
        /// Gets the connection string.
        /// </summary>
        /// <value>The connection string.</value>
        public string DatabaseConnectionString
        {
            get
            {
                // Reflects whatever GetUIConnectionString last wrote into the shared builder. It
                // is not read fresh from the UI controls.
                return DatabaseConnectionStringBuilder.ConnectionString;
            }
        }

        #endregion Properties

        #region Variables

        /// <summary>
        /// Shared connection settings. GetUIConnectionString overwrites them on each call, and both
        /// GetActiveSessions and the upgrade process arguments read them.
        /// </summary>
        public SqlConnectionStringBuilder DatabaseConnectionStringBuilder = new SqlConnectionStringBuilder();
        
        public string UnBracketDatabaseName;

        /// <summary>
        /// Kept in a field so the Exited handler can read its ExitCode, and so a previous process
        /// can be disposed before a new upgrade starts.
        /// </summary>
        private Process UpgradeExternalProcess;

        #endregion Variables

        #region Constructors

        public MainWindow()
        {
            InitializeComponent();
            // Both flags already default to false. Assigning them still runs the setters, which
            // sets the initial visibility: upgrade button hidden, controls shown, messages
            // collapsed.
            this.ConnectionChecked = false;
            this.UpgradeStarted = false;

        }

        #endregion Constructors

        #region Three dots form logic

        /// <summary>
        /// Handles the Loaded event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Later resource string lookups on the UI thread follow the installed Windows UI
            // language instead of any culture inherited by the thread.
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InstalledUICulture;

            // IsChecked is a nullable bool. An unchecked SQL login option (false) makes Windows
            // login checked, and checking it raises rbWindowsAuth_Checked, which hides the
            // credential fields.
            this.rbWindowsAuth.IsChecked = !rbSQLAuth.IsChecked;
            this.rbWindowsAuth.Visibility = Visibility.Visible;
            this.rbSQLAuth.Visibility = Visibility.Visible;
            this.UpgradeMessages.Visibility = Visibility.Collapsed;
            ControlsArea.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Windows login needs no user or password, so those fields are collapsed and any earlier
        /// connection check is invalidated.
        /// </summary>
        private void rbWindowsAuth_Checked(object sender, RoutedEventArgs e)
        {
            this.ConnectionChecked = false;
            this.tbkUser.Visibility = Visibility.Collapsed;
            this.tbxUser.Visibility = Visibility.Collapsed;
            this.tbkPassword.Visibility = Visibility.Collapsed;
            this.tbxPassword.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// SQL Server login needs credentials, so the user and password fields are shown and the
        /// earlier check is invalidated.
        /// </summary>
        private void rbSQLAuth_Checked(object sender, RoutedEventArgs e)
        {
            this.ConnectionChecked = false;
            this.tbkUser.Visibility = Visibility.Visible;
            this.tbxUser.Visibility = Visibility.Visible;
            this.tbkPassword.Visibility = Visibility.Visible;
            this.tbxPassword.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Typing a different server makes the last check meaningless, because the upgrade would
        /// target what the fields now say.
        /// </summary>
        private void cbDBServer_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.ConnectionChecked = false;
        }

        /// <summary>
        /// The database name feeds both the active-session query and the process arguments, so
        /// changing it requires a new check.
        /// </summary>
        private void cbDatabase_TextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectionChecked = false;
        }

        private void cbDBServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.ConnectionChecked = false;
        }

        private void tbxUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.ConnectionChecked = false;
        }

        /// <summary>
        /// Any key released in the password box invalidates the check, whether or not the password
        /// actually changed. The credential fields are shown again here as well.
        /// </summary>
        private void tbxPassword_KeyUp(object sender, KeyEventArgs e)
        {
            this.ConnectionChecked = false;
            this.tbkUser.Visibility = Visibility.Visible;
            this.tbxUser.Visibility = Visibility.Visible;
            this.tbkPassword.Visibility = Visibility.Visible;
            this.tbxPassword.Visibility = Visibility.Visible;
        }

        private void cbDatabase_DropDownOpened(object sender, EventArgs e)
        {
            // Runs on every open of the list. ReloadDatabases itself skips the query when the
            // server text has not changed since the last successful load.
            ReloadDatabases();
        }

        /// <summary>
        /// The instance search is done once per window, after the first successful enumeration. The
        /// list then stays as it was, even if instances start or stop later.
        /// </summary>
        bool InstancesLoaded = false;
        private void cbDBServer_DropDownOpened(object sender, EventArgs e)
        {
            if (!InstancesLoaded)
            {
                ReloadInstances();
            }
        }

        #endregion Three dots form logic

        #region Methods

        #region Log.
        /// <summary>
        /// The stdout and stderr handlers run on thread-pool threads and both call LogToFile, so
        /// writes to the shared file are serialized with this lock.
        /// </summary>
        private readonly object LogFileLock = new object();
        /// <summary>
        /// Logs to file.
        /// </summary>
        /// <param name="textToLog">The text to log.</param>
        public void LogToFile(string textToLog)
        {
            // The file path is relative, so the log is written to the current working directory
            // and appended to across runs. Output lines from both streams may call this method
            // concurrently, so one writer at a time holds the file.
            lock (LogFileLock)
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter("ProNextUpdateLog.txt", true))
            {
                // The timestamp uses the current culture's default date and time format.
                writer.WriteLine(DateTime.Now.ToString() + " - " + textToLog);
            }
        }

        #endregion Log.

        #region Combo Loads

        /// <summary>
        /// Reloads the instances.
        /// </summary>
        private void ReloadInstances()
        {
            // Runs on the UI thread, so the window stays blocked while SqlDataSourceEnumerator
            // searches the network. The wait cursor shows that delay.
            Cursor = Cursors.Wait;

            System.Data.DataTable dt = SqlDataSourceEnumerator.Instance.GetDataSources();

            string machineName = System.Environment.MachineName;

            List<string> SQLInstances = new List<string>();

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Only rows whose server name matches this machine's name (ordinal,
                // case-sensitive) are kept, so only local instances are offered.
                if (machineName == dt.Rows[i]["ServerName"].ToString())
                {
                    // A default instance has DBNull as its instance name and is listed by machine
                    // name alone. A named instance is joined with a backslash, so "PC01" with
                    // "SQLEXPRESS" becomes "PC01\SQLEXPRESS".
                    if (dt.Rows[i]["InstanceName"] is string)
                        SQLInstances.Add(dt.Rows[i]["ServerName"]?.ToString() + "\\" + dt.Rows[i]["InstanceName"]?.ToString());
                    else
                        SQLInstances.Add(dt.Rows[i]["ServerName"].ToString());
                }
            }

            SQLServerInstances = SQLInstances;
            Cursor = Cursors.Arrow;

            // Set only after the loop finishes. If the enumeration throws, the next dropdown open
            // tries again.
            InstancesLoaded = true;
        }

        /// <summary>
        /// The server text used by the last successful database load, used to skip reloading the
        /// same server. Only the server text is compared, not the login settings. F5 in the
        /// database box clears it.
        /// </summary>
        string cbInstanceText;
        /// <summary>
        /// Reloads the databases.
        /// </summary>
        private void ReloadDatabases()
        {
            // Nothing is queried until a server has been selected or typed.
            if (DatabaseConnectionStringBuilder != null && (cbDBServer.SelectedValue != null || cbDBServer.Text != ""))
            {
                if (cbDBServer.Text != cbInstanceText)
                {
                    // The list is read without the typed database as the catalog, so a partial or
                    // unknown name does not make the login fail.
                    SqlConnectionStringBuilder listConnectionBuilder = new SqlConnectionStringBuilder(GetUIConnectionString());
                    listConnectionBuilder.Remove("Initial Catalog");
                    // The appended 3-second timeout makes an unreachable server fail quickly
                    // instead of waiting for the default of 15 seconds.
                    using (SqlConnection cn = new SqlConnection(listConnectionBuilder.ConnectionString + ";Connect Timeout=3"))
                    {
                        // The previous override cursor is saved so the finally block can restore
                        // it whether the load succeeds or fails.
                        Cursor OldCursor = Mouse.OverrideCursor;

                        try
                        {
                            Mouse.OverrideCursor = Cursors.Wait;

                            cn.Open();
                            // Database ids 1 to 4 are the system databases (master, tempdb, model,
                            // msdb), so only user databases are listed, sorted by name.
                            SqlCommand command = new SqlCommand("select name from sys.databases where database_id > 4 order by name", cn);
                            command.CommandType = CommandType.Text;
                            SqlDataReader dr = command.ExecuteReader();
                            List<string> DBList = new List<string>();
                            while (dr.Read())
                            {
                                DBList.Add(dr["name"] as string);
                            }
                            dr.Close();
                            cn.Close();

                            SQLServerDatabases = DBList;
                            // The server text is cached only after a successful load, so a failed
                            // load is retried on the next dropdown open.
                            cbInstanceText = cbDBServer.Text;

                        }
                        catch (Exception e)
                        {
                            // On failure the error is shown and logged, and the previous database
                            // list stays as it was.
                            ShowError(e.Message);
                        }
                        finally
                        {
                            if (cn.State == ConnectionState.Open)
                                cn.Close();
                            Mouse.OverrideCursor = OldCursor;
                        }
                    }
                }
            }
        }

        #endregion Combo Loads

        #region Connection

        /// <summary>
        /// Gets the UI connection string.
        /// </summary>
        /// <param name="Safe">if set to <c>true</c> [safe].</param>
        private string GetUIConnectionString(bool Safe = true)
        {
            // A selected item takes priority over typed text. Windows login is used only when its
            // option is actually true, so a null IsChecked counts as SQL Server login.
            SqlConnectionStringBuilder cnString = new SqlConnectionStringBuilder()
            {
                DataSource = cbDBServer.SelectedValue != null ? cbDBServer.SelectedValue.ToString() : cbDBServer.Text,
                IntegratedSecurity = rbWindowsAuth.IsChecked == true,
            };

            // With Windows login the user and password keys are kept out of the string. Otherwise
            // they come from the text box and the PasswordBox.
            if (cnString.IntegratedSecurity)
            {
                cnString.Remove("User ID");
                cnString.Remove("Password");
            }
            else
            {
                cnString.UserID = tbxUser.Text;
                cnString.Password = tbxPassword.Password;
            }

            if (Safe)
            {
                cnString.Remove("InitialCatalog");
            }
            else
            {
                cnString.InitialCatalog = cbDatabase.SelectedValue.ToString();
            }



            // Whatever the Safe branch did, the catalog is set here from the selected database, or
            // else from the typed text. UnBracketDatabaseName is kept in step. Typing "Sales"
            // gives InitialCatalog "Sales"; an empty box gives "", which
            // CanConnectToDatabaseServer treats as no database.
            if (this.cbDatabase.SelectedValue != null)
            {
                UnBracketDatabaseName = this.cbDatabase.SelectedValue.ToString();
                cnString.InitialCatalog = this.cbDatabase.SelectedValue.ToString();
            }
            else
            {
                UnBracketDatabaseName = !string.IsNullOrEmpty(this.cbDatabase.Text) ? this.cbDatabase.Text : "";
                cnString.InitialCatalog = !string.IsNullOrEmpty(this.cbDatabase.Text) ? this.cbDatabase.Text : "";
            }

            // Every call, including the one from ReloadDatabases, overwrites the shared builder.
            // The state read by the upgrade is therefore the last UI read.
            DatabaseConnectionStringBuilder.ConnectionString = cnString.ConnectionString;

            return cnString.ConnectionString;
        }

        /// <summary>
        /// Handles the Click event of the btUpgradeDB control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btUpgradeDB_Click(object sender, RoutedEventArgs e)
        {
            // The button is visible only after a successful check, and this guard keeps the same
            // rule if the click arrives anyway.
            if (!ConnectionChecked)
                return;

            if(ShowYesNo(ConfirmUpdate) == MessageBoxResult.Yes)
            {

                DataTable dataTableActiveSessions = new DataTable();

                // Hiding the controls before the session query blocks edits while the upgrade is
                // being prepared. Each failure path below sets the flag back to false.
                UpgradeStarted = true;
                this.btUpgradeDB.Visibility = Visibility.Hidden;

                try
                {
                    dataTableActiveSessions = GetActiveSessions();
                }
                catch (System.Exception ex)
                {
                    // A failed session query restores the input area and cancels the upgrade.
                    // ConnectionChecked is left unchanged.
                    ShowError(ex.Message);
                    UpgradeStarted = false;
                    return;
                }

                // GetActiveSessions either returns a filled table or throws. So the upgrade goes
                // ahead only when no session uses the target database or its "_Upgrading" copy.
                if (dataTableActiveSessions?.Rows.Count == 0)
                {
                    // The upgrade program's file name comes from settings and is resolved against
                    // the application directory. The log file, by contrast, goes to the working
                    // directory.
                    if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProNextDbUpdateDirect.Properties.Settings.Default.UpdateProcess)))
                    {

                        // A process object left from an earlier run is disposed before a new one
                        // replaces it.
                        if (UpgradeExternalProcess != null)
                        {
                            UpgradeExternalProcess.Dispose();
                            UpgradeExternalProcess = null;
                        }

                        UpgradeExternalProcess = new Process();
                        UpgradeExternalProcess.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProNextDbUpdateDirect.Properties.Settings.Default.UpdateProcess);
                        // Each value is quoted with QuoteArgument so that spaces, quotes and
                        // semicolons in the connection string reach the child process as one
                        // argument each.
                        UpgradeExternalProcess.StartInfo.Arguments = $"{QuoteArgument(DatabaseConnectionStringBuilder.ConnectionString)} {QuoteArgument(this.UnBracketDatabaseName)}";
                        // Redirecting the standard streams requires UseShellExecute to be false.
                        // CreateNoWindow keeps a console window from appearing.
                        UpgradeExternalProcess.StartInfo.UseShellExecute = false;
                        UpgradeExternalProcess.StartInfo.CreateNoWindow = true;
                        UpgradeExternalProcess.StartInfo.RedirectStandardError = true;
                        UpgradeExternalProcess.StartInfo.RedirectStandardOutput = true;
                        // Without EnableRaisingEvents the Exited event would never fire, and the
                        // final message and state reset would not happen.
                        UpgradeExternalProcess.EnableRaisingEvents = true;

                        // Each line arrives on a thread-pool thread, and null Data marks the end
                        // of the stream. Dispatcher.Invoke appends the line on the UI thread and
                        // waits until that is done.
                        UpgradeExternalProcess.OutputDataReceived += (s, ed) =>
                        {
                            if (ed.Data != null)
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
                                {
                                    this.UpgradeMessages.AppendText(ed.Data + "\r");
                                }));

                                // Logged outside the dispatcher call, on the reader thread, which
                                // is why LogToFile takes a lock.
                                LogToFile(ed.Data);
                            }
                        };

                        UpgradeExternalProcess.ErrorDataReceived += (s, ed) =>
                        {
                            if (ed.Data != null)
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
                                {
                                    this.UpgradeMessages.AppendText(ed.Data + "\r");
                                }));

                                LogToFile(ed.Data);
                            }
                        };

                        // Exited also fires off the UI thread, so the cursor and dialogs are
                        // handled through the dispatcher. An exit code of 0 leaves the controls
                        // hidden. Any other code restores the input area and requires a new
                        // connection check.
                        UpgradeExternalProcess.Exited += (s, ex) =>
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
                            {
                                Cursor = Cursors.Arrow;
                                if (UpgradeExternalProcess.ExitCode == 0)
                                {
                                    ShowInformation(ProcedureTerminated);
                                }
                                else
                                {
                                    ShowInformation(ProcedureNotTerminated);
                                    UpgradeStarted = false;
                                    ConnectionChecked = false;
                                }

                            }));
                        };

                        // Clears output from any earlier run before the new process starts
                        // writing.
                        UpgradeMessages.Text = string.Empty;
                        if (UpgradeExternalProcess.Start())
                        {
                            UpgradeMessages.Visibility = Visibility.Visible;
                            // Sets the wait cursor on the window. The Exited handler sets it back
                            // to the arrow.
                            procWait();
                            // Asynchronous reading may only begin after Start. The handlers were
                            // attached beforehand, so the first lines are not lost.
                            UpgradeExternalProcess.BeginErrorReadLine();
                            UpgradeExternalProcess.BeginOutputReadLine();
                        }
                    }
                    else
                    {
                        ShowError(UpgradeToolNotFound);
                    }
                }
                else
                {
                    // Each open session is listed as "program (host)" under the localized prompt.
                    // Both flags are then reset, so the user must close those sessions and check
                    // the connection again.
                    string sessionsOpenInDB = $"{CloseSessions}:\r\n\r\n";
                    foreach (DataRow row in dataTableActiveSessions.Rows)
                    {
                        sessionsOpenInDB += $"{row["program_name"]} ({row["host_name"]})\r\n";
                    }
                    this.ShowError(sessionsOpenInDB);
                    UpgradeStarted = false;
                    ConnectionChecked = false;
                }
            }
        }

        /// <summary>
        /// Gets the active sessions.
        /// </summary>
        private DataTable GetActiveSessions()
        {
            DataTable ReturnDataTable = null;

            // Only the server and login settings are copied, and no catalog is set. The query
            // therefore connects to the login's default database, and the upgrade target is not
            // opened by this connection.
            SqlConnectionStringBuilder sessionsConnectionBuilder = new SqlConnectionStringBuilder()
            {
                DataSource = DatabaseConnectionStringBuilder.DataSource,
                IntegratedSecurity = DatabaseConnectionStringBuilder.IntegratedSecurity,
            };

            if (!DatabaseConnectionStringBuilder.IntegratedSecurity)
            {
                sessionsConnectionBuilder.UserID = DatabaseConnectionStringBuilder.UserID;
                sessionsConnectionBuilder.Password = DatabaseConnectionStringBuilder.Password;
            }

            using (SqlConnection cn = new SqlConnection(sessionsConnectionBuilder.ConnectionString))
            {
                try
                {
                    cn.Open();

                    // Sessions in either the target database or its "_Upgrading" copy count as
                    // blocking. For "Sales" the query matches "Sales" and "Sales_Upgrading". The
                    // name is passed as a parameter, so no bracketing or escaping is needed.
                    string query = @"select name, host_name, program_name from sys.dm_exec_sessions 
                                     inner join sys.databases 
                                        on sys.dm_exec_sessions.database_id = sys.databases.database_id
                                     where sys.databases.name in (@database, @database + '_Upgrading')";

                    SqlDataAdapter da = new SqlDataAdapter(query, cn);
                    da.SelectCommand.Parameters.AddWithValue("@database", UnBracketDatabaseName ?? string.Empty);
                    ReturnDataTable = new DataTable();
                    da.Fill(ReturnDataTable);
                    cn.Close();
                }
                finally
                {
                    // There is no catch here. Open or query errors reach btUpgradeDB_Click, which
                    // shows them, while the connection is still closed on the way out.
                    if (cn.State == ConnectionState.Open)
                        cn.Close();
                }
            }

            return ReturnDataTable;
        }

        /// <summary>
        /// Handles the Click event of the btCheckConnection control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btCheckConnection_Click(object sender, RoutedEventArgs e)
        {
            // A successful check sets ConnectionChecked, which shows the upgrade button. A failure
            // leaves the flag as it was.
            if (CanConnectToDatabaseServer())
            {
                ConnectionChecked = true;
                ShowInformation(ConnectionOK);
            }
            else
            {
                ShowError(ConnectionFailed);
            }
        }

        /// <summary>
        /// Determines whether this instance [can connect to database server] the specified only local instance allowed.
        /// </summary>
        /// <param name="OnlyLocalInstanceAllowed">if set to <c>true</c> [only local instance allowed].</param>
        /// <returns>
        ///   <c>true</c> if this instance [can connect to database server] the specified only local instance allowed; otherwise, <c>false</c>.
        /// </returns>
        private bool CanConnectToDatabaseServer(bool OnlyLocalInstanceAllowed = false)
        {
            string serverMachineName = string.Empty;
            // GetUIConnectionString runs first and refreshes the shared builder read just below.
            // Pooling=false makes each check open a fresh connection instead of reusing a pooled
            // one.
            using (SqlConnection cn = new SqlConnection(GetUIConnectionString(true) + ";Connect Timeout=3;Pooling=false"))
            {
                // A missing database name fails the check without any server round trip. The
                // caller then shows the generic failure message.
                if (DatabaseConnectionStringBuilder.InitialCatalog == "" || DatabaseConnectionStringBuilder.InitialCatalog == null)
                {
                    return false;
                }

                try
                {
                    cn.Open();
                    // The local-machine check runs only when requested. The click handler uses the
                    // default of false, so any reachable server passes.
                    if (OnlyLocalInstanceAllowed)
                    {
                        SqlCommand command = new SqlCommand("select serverproperty('MachineName')", cn);
                        command.CommandType = CommandType.Text;
                        serverMachineName = command.ExecuteScalar().ToString();
                    }
                    cn.Close();
                }
                catch (Exception e)
                {
                    // The specific server error is shown here, and the caller then shows its own
                    // failure message, so the user sees two dialogs.
                    ShowError(e.Message);
                    return false;
                }
            }

            return OnlyLocalInstanceAllowed ? serverMachineName == System.Environment.MachineName : true;
        }

        /// <summary>
        /// Quotes a value as a single command line argument.
        /// </summary>
        /// <param name="value">The value to quote.</param>
        private static string QuoteArgument(string value)
        {
            // Follows the Windows command-line parsing rules: backslashes in front of a quote are
            // doubled, and the quote is escaped. For example, say "hi" becomes "say \"hi\"". Null
            // becomes an empty quoted argument.
            string escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", "$1$1\\\"");
            // Trailing backslashes are doubled because the closing quote comes right after them.
            // C:\dir\ becomes "C:\dir\\" and parses back to C:\dir\.
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Procs the wait.
        /// </summary>
        private void procWait()
        {
            // Sets only the window cursor, not the global override cursor used in ReloadDatabases.
            this.Cursor = System.Windows.Input.Cursors.Wait;
        }

        /// <summary>
        /// Shows the error.
        /// </summary>
        /// <param name="messageToShow">The message to show.</param>
        public void ShowError(string messageToShow)
        {
            // The modal dialog blocks until dismissed, and only then is the message logged.
            MessageBox.Show(messageToShow, Error, MessageBoxButton.OK, MessageBoxImage.Error);
            LogToFile(messageToShow);
        }

        /// <summary>
        /// Shows the yes no.
        /// </summary>
        /// <param name="TextMessage">The text message.</param>
        /// <returns></returns>
        public MessageBoxResult ShowYesNo(string TextMessage)
        {
            MessageBoxResult result;
            // The prompt is logged before the dialog is shown. Any result other than Yes or No is
            // treated as No.
            LogToFile(TextMessage);
            result = MessageBox.Show(TextMessage, Question,
                                          MessageBoxButton.YesNo, MessageBoxImage.Question);

            switch (result)
            {
                case MessageBoxResult.Yes:
                    return MessageBoxResult.Yes;
                case MessageBoxResult.No:
                    return MessageBoxResult.No;
            }

            return MessageBoxResult.No;
        }


        /// <summary>
        /// Shows the message.
        /// </summary>
        /// <param name="TextMessage">The text message.</param>
        public void ShowInformation(string TextMessage)
        {
            // Logged before the modal dialog, so the entry is written even if the dialog is never
            // dismissed.
            LogToFile(TextMessage);
            MessageBox.Show(TextMessage, Information, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion Connection

        #endregion Methods

        private void cbDatabase_KeyDown(object sender, KeyEventArgs e)
        {
            // F5 clears the cached server text, so the database list is queried again even for the
            // same server, for example after a database was created.
            if (e.Key == Key.F5)
            {
                cbInstanceText = "";
                ReloadDatabases();
            }

        }


    }
}
