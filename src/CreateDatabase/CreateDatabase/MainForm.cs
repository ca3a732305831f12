/*
 * Runs once when the form is shown, as a single setup pass. It deletes old batch files, checks
 * that the local SQL Server Express instance service exists and is running, and opens a connection
 * to it. If no database with the configured name exists yet, it reads a script file from the
 * executable's folder and runs it batch by batch to create that database. The open connection is
 * kept in one field and used by both the existence check and the script run, so the connect step
 * must come first. Each step signals failure by returning false, and the handler then shows a
 * message and exits the application; it also exits after success.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CreateDatabase
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Compared case-insensitively against the names returned by the server, and used to build
        /// the two file names below.
        /// </summary>
        private const string DatabaseName = "QSPresupuestos";
        /// <summary>
        /// Shared suffix for the instance name, the Windows service name and the two folder names,
        /// so with "25" they read QSP25, MSSQL$QSP25, QSP25USERDB and QSP25USERDBLOG.
        /// </summary>
        private const string QSVersion = "25";

        /// <summary>
        /// Evaluated at compile time to "QSPresupuestos.mdf", and the log name to
        /// "QSPresupuestos_log.ldf".
        /// </summary>
        private const string MDFFileName = DatabaseName + ".mdf";
        private const string LDFFileName = DatabaseName + "_log.ldf";

        /// <summary>
        /// Opened by ConnectToDatabase and then shared by DatabaseExists and CreateDatabase; it
        /// stays null if those run before the connect step.
        /// </summary>
        private SqlConnection _connection;

        /// <summary>
        /// Set by GetDataAndLogFilesPath and read by GetSQLScript, so the path step must run before
        /// the script is built.
        /// </summary>
        private string _dataFilePath;
        private string _logFilePath;

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Any exception from the label update is swallowed, so a status message can never stop the
        /// setup sequence.
        /// </summary>
        private void SetStatus(string status)
        {
            try
            {
                lblMessage.Text = status;
                // All work runs on the UI thread inside the Shown handler, so pumping messages
                // here is what lets the new text actually repaint.
                Application.DoEvents();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns false when the script is empty or any batch fails. Batches that ran before the
        /// failure are not undone.
        /// </summary>
        private bool CreateDatabase()
        {
            try
            {
                string ssqlscript = GetSQLScript();
                if (ssqlscript.Length == 0)
                {
                    return false;
                }
                // Asumo que cada Batch se separa por un Go y un CR.
                var scriptparts = ssqlscript.Split(new string[] { "\r\nGO\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                int commandsexecuted = 0;

                // One progress step per batch, so Value reaches Maximum exactly when the last
                // batch succeeds.
                progressBar.Maximum = scriptparts.Length;

                foreach (var scriptpart in scriptparts)
                {
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = _connection;
                        // SqlCommand measures this in seconds, so a single batch may run far
                        // longer than the default limit.
                        cmd.CommandTimeout = 120000;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = scriptpart;
                        cmd.ExecuteNonQuery();

                        commandsexecuted++;

                        progressBar.Value = commandsexecuted;

                        this.Refresh();

                        Application.DoEvents();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // The message includes the stack trace, and the caller then shows its own general
                // failure message as well.
                MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace);
                return false;
            }
        }

        private bool GetDataAndLogFilesPath()
        {
            try
            {
                // Both folders sit directly under the executable's folder; these folders are what
                // the script's file paths point into.
                string fullpath = Path.GetDirectoryName(Application.ExecutablePath);
                _dataFilePath = fullpath + "\\QSP" + QSVersion + "USERDB";
                _logFilePath = fullpath + "\\QSP" + QSVersion + "USERDBLOG";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the system procedure that lists databases and compares each trimmed name
        /// case-insensitively. On any error it reports true, so the caller stops rather than trying
        /// to create the database.
        /// </summary>
        private bool DatabaseExists()
        {
            try
            {
                bool bDatabaseExists = false;
                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = _connection;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "sp_databases"; //stored procedure
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            if (dr["DATABASE_NAME"].ToString().ToLower().Trim() == DatabaseName.ToLower())
                            {
                                bDatabaseExists = true;
                                break;
                            }
                        }
                    }
                }
                return bDatabaseExists;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private bool ConnectToDatabase()
        {
            try
            {
                _connection = new SqlConnection();
                string name = Environment.MachineName;
                // The instance is always on this machine. For a machine named PC1 the string
                // starts "Data Source=PC1\QSP25;", and the rest comes from the "Master" connection
                // string in the application config file.
                _connection.ConnectionString = "Data Source=" + name + "\\QSP" + QSVersion + ";" + ConfigurationManager.ConnectionStrings["Master"].ConnectionString;
                // Any failure here, including a missing "Master" entry, is caught and turned into
                // a false return.
                _connection.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ShowError(Exception ex)
        {
            MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Runs after the form is visible, so the status label can be seen while the blocking steps
        /// run. The order is: delete files, verify service, connect, check existence, set paths,
        /// create. Every path out of this handler ends in Application.Exit.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            try
            {
                progressBar.Style = ProgressBarStyle.Marquee;

                // Borrar los archivos de configuración anterior.
                this.DeleteConfigFiles();

                SetStatus("Verificando instalación de Microsoft SQL Server Express...");

                if (!this.VerifySQLServerInstalation())
                {
                    string message = string.Empty;

                    // The restart check is tried first, the compressed-folder check second, and
                    // the general message is only the fallback when neither explains the failure.
                    if (GetMustRestart())
                    {
                        MessageBox.Show("La instalación de Microsoft SQL Server Express requiere reiniciar el equipo." +
                            Environment.NewLine + Environment.NewLine + "Por favor reinicia el equipo, sin desinstalar ni borrar, y vuelve a ejecutar el instalador.",
                            this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else if (this.AreDirectoriesCompressed(out message))
                    {
                        MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show("La instalación de Microsoft SQL Server Express no se realizó correctamente." +
                            Environment.NewLine + "Por favor reportar el problema a: 'info@company.example'.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    Application.Exit();
                    return;
                }

                SetStatus("Creando la base de datos...");

                if (!ConnectToDatabase())
                {
                    MessageBox.Show("No se ha podido abrir la base de datos de Valridex.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }

                // An existing database is treated as an informational outcome, not an error, and
                // nothing is changed.
                if (DatabaseExists())
                {
                    MessageBox.Show("Ya existe la base de datos de Valridex.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Application.Exit();
                    return;
                }

                if (!GetDataAndLogFilesPath())
                {
                    MessageBox.Show("No se ha podido obtener la ruta de las carpetas de la base de datos de Valridex.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }

                if (!this.CreateDatabase())
                {
                    MessageBox.Show("No se ha podido crear la base de datos de Valridex.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }

                Application.Exit();
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
                Application.Exit();
            }
        }

        /// <summary>
        /// Deletes each listed batch file only if it exists. The first exception stops the
        /// remaining deletions and is shown, but setup still continues.
        /// </summary>
        private void DeleteConfigFiles()
        {
            try
            {
                string path = Path.GetDirectoryName(Application.ExecutablePath);
                string file = path + @"\SQLServerQSC2019.bat";
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                file = path + @"\SQLServerQSC2017.bat";
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                file = path + @"\SQLServerQSC2016SP1.bat";
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                file = path + @"\SQLServerQSC2014SP1.bat";
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                file = path + @"\SQLServerQSC2008R2SP2.bat";
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        /// <summary>
        /// Reports whether the newest SQL Server setup log asks for a restart. It returns false
        /// whenever any piece is missing: the version file, a known version, the log folder, a
        /// subfolder, or Detail.txt.
        /// </summary>
        private bool GetMustRestart()
        {
            try
            {
                string path = Path.GetDirectoryName(Application.ExecutablePath) + "\\sqlversion.config";

                if (!File.Exists(path))
                {
                    return false;
                }

                // The whole file text must equal one of the case labels exactly, so any extra
                // whitespace or a trailing newline falls through to default.
                string sqlversion = File.ReadAllText(path);
                string setupLogPath;

                switch (sqlversion)
                {
                    case "2014":
                        // This version's logs are looked up under the 32-bit Program Files folder,
                        // while the two later cases use the 64-bit one.
                        setupLogPath = Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%") + @"\Microsoft SQL Server\120\Setup Bootstrap\Log";
                        break;
                    case "2017":
                        setupLogPath = Environment.ExpandEnvironmentVariables(@"%ProgramW6432%") + @"\Microsoft SQL Server\140\Setup Bootstrap\Log";
                        break;
                    case "2019":
                        setupLogPath = Environment.ExpandEnvironmentVariables(@"%ProgramW6432%") + @"\Microsoft SQL Server\150\Setup Bootstrap\Log";
                        break;
                    default:
                        return false;
                }

                if (!Directory.Exists(setupLogPath))
                {
                    return false;
                }

                // leer las carpetas y tomar la fecha mas reciente.
                var directories = Directory.GetDirectories(setupLogPath);
                string directory = null;
                // Any real folder is newer than this starting value, so the first subfolder always
                // sets directory. The loop keeps only the folder with the latest creation time.
                DateTime creationTime = new DateTime(1900, 01, 01);

                foreach (var dir in directories)
                {
                    if (Directory.GetCreationTime(dir) > creationTime)
                    {
                        creationTime = Directory.GetCreationTime(dir);
                        directory = dir;
                    }
                }

                if (String.IsNullOrEmpty(directory))
                {
                    return false;
                }

                string detailtextfile = directory + @"\Detail.txt";

                if (!File.Exists(detailtextfile))
                {
                    return false;
                }

                string detailtext = File.ReadAllText(detailtextfile);

                // The match is case-sensitive and plain text; any occurrence of the phrase
                // anywhere in the log counts.
                return detailtext.Contains("computer restart is required");
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
                return false;
            }
        }

        /// <summary>
        /// Checks the 64-bit and 32-bit SQL Server program folders and the executable's folder for
        /// the NTFS compressed attribute. It returns true and fills message when at least one is
        /// compressed. A folder that does not exist is simply skipped.
        /// </summary>
        private bool AreDirectoriesCompressed(out string message)
        {
            message = string.Empty;
            try
            {
                int number = 0;
                DirectoryInfo dirinfo;
                StringBuilder sb = new StringBuilder();
                string path = Environment.ExpandEnvironmentVariables(@"%ProgramW6432%") + @"\Microsoft SQL Server";

                if (Directory.Exists(path))
                {
                    dirinfo = new DirectoryInfo(path);

                    if (dirinfo.Attributes.HasFlag(FileAttributes.Compressed))
                    {
                        sb.AppendLine(path);
                        number++;
                    }
                }

                path = Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%") + @"\Microsoft SQL Server";

                if (Directory.Exists(path))
                {
                    dirinfo = new DirectoryInfo(path);

                    if (dirinfo.Attributes.HasFlag(FileAttributes.Compressed))
                    {
                        sb.AppendLine(path);
                        number++;
                    }
                }

                path = Path.GetDirectoryName(Application.ExecutablePath);

                if (Directory.Exists(path))
                {
                    dirinfo = new DirectoryInfo(path);

                    if (dirinfo.Attributes.HasFlag(FileAttributes.Compressed))
                    {
                        sb.AppendLine(path);
                        number++;
                    }
                }

                // The count only chooses the wording of the message: the singular sentence for one
                // folder, the plural for two or three. The list of paths follows either way.
                if (number == 0)
                {
                    return false;
                }
                else if (number == 1)
                {
                    message = "No se puede realizar la instalación de Microsoft SQL Server Express si la carpeta está comprimida." + Environment.NewLine + Environment.NewLine + sb.ToString();
                }
                else
                {
                    message = "No se puede realizar la instalación de Microsoft SQL Server Express si las carpetas están comprimidas." + Environment.NewLine + Environment.NewLine + sb.ToString();
                }

                return true;
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true only if the service for this instance exists and ends up Running. If the
        /// service is not found, it returns false without showing anything.
        /// </summary>
        private bool VerifySQLServerInstalation()
        {
            try
            {
                // Verificar si existe el servicio MSSQL$QSP+QSVersion
                // Si existe y no está ejecutando ejecutarlo, esperar 15 segundos, esperar hasta q se ejecute y
                // devolver el estado


                // Verificar si existe el servicio MSSQL$QSP+QSVersion
                var services = ServiceController.GetServices();
                foreach (var service in services)
                {
                    if (service.ServiceName == "MSSQL$QSP" + QSVersion)
                    {
                        if (service.Status != ServiceControllerStatus.Running)
                        {
                            // The full start can take about 15 seconds, plus up to one minute of
                            // waiting, plus another 15 seconds. If Running is not reached within
                            // the minute, WaitForStatus throws, and the catch below shows the
                            // error and returns false.
                            TimeSpan timeout = TimeSpan.FromMinutes(1);
                            service.Start();
                            Thread.Sleep(15000);
                            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            Thread.Sleep(15000);
                        }

                        return (service.Status == ServiceControllerStatus.Running);
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string on a missing file or any error, which CreateDatabase takes as
        /// failure. The message is already shown here.
        /// </summary>
        private string GetSQLScript()
        {
            try
            {
                string datafilepath = _dataFilePath + @"\" + MDFFileName;
                string logfilepath = _logFilePath + @"\" + LDFFileName;

                string path = Path.GetDirectoryName(Application.ExecutablePath) + @"\qsps.qsc";

                if (!File.Exists(path))
                {
                    MessageBox.Show("No se encontró el archivo de configuración inicial.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return string.Empty;
                }

                // Every occurrence of the two literal file names ending in .mdf and .ldf is
                // replaced by the full data and log file paths built above, so the script creates
                // its files inside the two QSP folders.
                return File.ReadAllText(path).Replace("1234567890.mdf", datafilepath).Replace("1234567890.ldf", logfilepath);
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
                return string.Empty;
            }
        }
    }
}
