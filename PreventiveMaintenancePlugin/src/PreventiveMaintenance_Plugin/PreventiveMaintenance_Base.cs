/*
 * Tracks how switch components are used for preventive maintenance, and mails a configured group
 * when a component passes its cycle or running-hour limit. start reads a JSON configuration from
 * config.cfg in the plugins/preventivemaintenance folder next to the entry assembly, and
 * EVEConnected opens or creates an SQLite database in the same folder, so start must run first.
 * Per-component limits and counters live in the components_maintenance table, while the
 * configuration file keeps the on/off status, the mail account and the mail groups. updateInfo
 * saves a new configuration and merges its component entries into the table.
 * updateComponentFromLogic advances counters on each switch change, getData answers query, delete,
 * reset and test-mail commands, and sendMail hands messages to the static Email queue.
 */
using System;
using System.IO;
using ILogicPlugin;
using System.Data;
using System.Reflection;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;

namespace PreventiveMaintenance_Plugin
{
    public class PreventiveMaintenance_Base : Logic.Components.EVE.EVESuperBase
    {
        /// <summary>
        /// A named list of recipient addresses; a component's mailTo selects one of these by exact
        /// name.
        /// </summary>
        private class EmailGroup
        {
            public string name = null;
            public List<string> emails = null;
        }

        /// <summary>
        /// Mail account settings kept as strings from the JSON configuration; port is converted
        /// with Convert.ToInt32 when mail is sent, and ssl counts as on only when it equals
        /// "enabled".
        /// </summary>
        private class EmailAccountSettings
        {
            public string serverAddress = null;
            public string port = null;
            public string ssl = null;
            public string username = null;
            public string password = null;
        }

        /// <summary>
        /// One row of components_maintenance. totalHours is in hours while currentHoursMs is in
        /// milliseconds, and lastOn holds the millisecond time of the last switch-on, or 0 when no
        /// on-time is being measured.
        /// </summary>
        private class ComponentLogic
        {
            public string uid = null;
            public string name = null;
            public string parameterName = null;
            public long totalCycles = 0;
            public long currentCycles = 0;
            public long totalHours = 0;
            public long currentHoursMs = 0;
            public long lastOn = 0;
            public string mailTo = null;
            public string mailObject = null;
            public string mailBody = null;

        }

        /// <summary>
        /// The JSON configuration; response carries component entries into updateInfo and is
        /// emptied before the configuration is saved, so the file keeps none of them.
        /// </summary>
        private class PluginConfig
        {
            public string error = null;
            public string description = null;
            public string pluginStatus = null;
            public EmailAccountSettings emailAccountSettings = null;
            public List<EmailGroup> emailGroups = null;
            public List<ComponentLogic> response = null;
        }

        public int parameterID = -1;
        public bool firstRequest = true;

        private string configFileFolder;
        private string sqliteDbFile;
        /// <summary>
        /// Opened by EVEConnected. If opening failed it stays null, and then every query method
        /// reaches its catch block, logs the error and returns its failure value.
        /// </summary>
        private SqliteConnection sqliteConnection = null;

        private PluginConfig pluginConfig = null;

        /// <summary>
        /// Sets type, name and originalUID after the base settings.
        /// </summary>
        public override void setComponentInitVar()
        {
            base.setComponentInitVar();

            type = "Base";
            name = "PreventiveMaintenance_Base";
            company = "JALROVEX";

            originalUID = "PreventiveMaintenance_Base";
        }


        public override int start()
        {
            name = "PreventiveMaintenance_Base";

            // The configuration folder hangs off the entry assembly's directory, not this
            // plugin's, and EVEConnected builds the database path from it.
            this.basePath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            configFileFolder = System.IO.Path.Combine(this.basePath, "plugins", "preventivemaintenance");

            // loadPluginConfig writes a default, disabled configuration when no file exists, so
            // pluginConfig is set even on a first run.
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(loadPluginConfig());

            return 0;
        }


        public override void EVEConnected(object s = null, EventArgs e = null)
        {
            EVEdebug("PreventiveMaintenance plugin Started", this);

            if (pluginConfig != null)
                EVEdebug("Configuration loaded", this);
            else
                EVEdebug("Configuration not found", this);

            // Depends on configFileFolder from start; the database is created here if it does not
            // exist yet.
            sqliteDbFile = Path.Combine(configFileFolder, "prevmain.sqlite");
            sqliteConnection = getSqliteConnection();
        }


        public override void addedComponentFromLogic(Component component)
        {
        }


        public override void updateComponentFromLogic(Component component)
        {            
            // The on/off switch sets the status to enabled or disabled and saves the configuration
            // through updateInfo; any other value leaves the status as it was but still saves.
            if (component.uid == "PreventiveMaintenancePluginOnOff")
            {
                if (component.value.ToString().ToLower() == "true")
                {
                    pluginConfig.pluginStatus = "enabled";
                }
                else if (component.value.ToString().ToLower() == "false")
                {
                    pluginConfig.pluginStatus = "disabled";
                }

                updateInfo(JsonConvert.SerializeObject(pluginConfig));
            }

            // A missing status counts as enabled, as in updateInfo.
            if (pluginConfig == null || (pluginConfig.pluginStatus ?? "enabled").ToLower() != "enabled")
                return;

            // Only components whose name is eveswitch, in any letter case, are counted.
            if (component.name.ToLower() != "eveswitch")
                return;

            // Values that are empty or "n.d." carry no on/off state and change no counter.
            if (component.value == null || component.value.ToString().Trim().Length == 0 || component.value.ToString().Trim().ToLower() == "n.d.")
                return;


            // Only components with a row in components_maintenance are tracked; a failed lookup
            // also ends here.
            ComponentLogic componentLogic = getComponentLogic(component.uid);
            if (componentLogic == null)
                return;

            //cycles Counter
            bool mustSendMail = false;
            // A limit of 0 turns the cycle counter off. Each "true" adds one cycle and is saved at
            // once. Once the count reaches the limit, for example on the third switch-on with
            // totalCycles 3, every further switch-on sends mail again until the counter is reset
            // with the res command.
            if (componentLogic.totalCycles > 0)
            {
                //update on cycle if it is on
                //not update on off
                if (component.value.ToString().Trim().ToLower() == "true")
                {
                    componentLogic.currentCycles += 1;

                    updateComponentLogic(componentLogic);

                    if (componentLogic.currentCycles >= componentLogic.totalCycles)
                        mustSendMail = true;
                }

            }

            //hours Counter
            if (componentLogic.totalHours > 0)
            {
                // Milliseconds from 1970-01-01 to the local time now; switch-on and switch-off
                // both use this clock, so only their difference matters.
                TimeSpan span = (DateTime.Now) - (new DateTime(1970, 1, 1));

                // A switch-on stores the start time, replacing any earlier one, and a switch-off
                // adds the elapsed time. Example: on at 1,000,000 and off at 1,600,000 adds
                // 600,000 ms. With totalHours 1 the limit is 1*1000*60*60 = 3,600,000 ms, so six
                // such ten-minute runs reach it.
                if (component.value.ToString().Trim().ToLower() == "true")
                {
                    //start counting
                    componentLogic.lastOn = Convert.ToInt64(span.TotalMilliseconds);

                    updateComponentLogic(componentLogic);
                }
                else
                {
                    //stop counting
                    if (componentLogic.lastOn > 0)
                    {
                        componentLogic.currentHoursMs += (Convert.ToInt64(span.TotalMilliseconds) - componentLogic.lastOn);
                        componentLogic.lastOn = 0;

                        updateComponentLogic(componentLogic);

                        if (componentLogic.currentHoursMs >= componentLogic.totalHours*1000*60*60)
                            mustSendMail = true;
                    }
                }
            }

            // One call to sendMail covers whichever limit was reached; it then logs each limit
            // that the counters meet.
            if (mustSendMail)
                sendMail(componentLogic);
        }


        /// <summary>
        /// Replaces the in-memory configuration, brings the on/off switch in line with its status,
        /// merges the component entries into the table, saves the result to config.cfg and returns
        /// an empty string.
        /// </summary>
        public override string updateInfo(string json)
        {
            EVEdebug("Save new configuration", this);

            // Backslashes are removed only from a configuration whose quotes arrive escaped; a plain
            // JSON text keeps its escapes.
            if (json.StartsWith("{\\\""))
                json = json.Replace("\\","");

            //update json configuration file
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);

            Component compOnOff;
            // Only a status of exactly "disabled" turns the switch off; any other value, including
            // null, turns it on. The switch is changed and announced only when its value differs,
            // so a call that came from the switch itself ends here.
            if (pluginConfig.pluginStatus == "disabled")
            {
                compOnOff = PlugIn.globalComponentList.searchUID("PreventiveMaintenancePluginOnOff");
                if (compOnOff.value.ToString().ToLower() == "true")
                {
                    compOnOff.updateValue("false");
                    compOnOff.sendChange("componentChanged", compOnOff);
                }
            }
            else
            {
                compOnOff = PlugIn.globalComponentList.searchUID("PreventiveMaintenancePluginOnOff");
                if (compOnOff.value.ToString().ToLower() == "false")
                {
                    compOnOff.updateValue("true");
                    compOnOff.sendChange("componentChanged", compOnOff);
                }
            }


            //update components
            foreach (ComponentLogic componentLogic in pluginConfig.response ?? new List<ComponentLogic>())
            {
                // New uids are inserted with zero counters. Existing rows keep their lastOn, so a
                // running on-time measurement survives, and updateComponentLogic keeps stored
                // current counters that arrive as 0.
                ComponentLogic cl = getComponentLogic(componentLogic.uid);

                if (cl == null)
                {
                    insertComponentLogic(componentLogic);
                }
                else
                {
                    componentLogic.lastOn = cl.lastOn;
                    updateComponentLogic(componentLogic);
                }
            }

            //cleanup, remove "response" part
            pluginConfig.response = new List<ComponentLogic>();

            // The saved file holds status, account and groups only; component data stays in the
            // database.
            savePluginConfig(JsonConvert.SerializeObject(pluginConfig));

            return "";
        }


        /// <summary>
        /// Creates the file and the table on first use, or opens the file and adds the table if it
        /// is missing. On any exception the connection is closed, the message is logged and null is
        /// returned.
        /// </summary>
        public SqliteConnection getSqliteConnection()
        {
            SqliteConnection connection = null;

            if (!File.Exists(sqliteDbFile))
            {
                //create
                try
                {
                    SqliteConnection.CreateFile(sqliteDbFile);
                    connection = new SqliteConnection("URI=file:" + sqliteDbFile + ",version=3,busy_timeout=3000");
                    connection.Open();

                    //create table
                    string query = "CREATE TABLE components_maintenance (uid VARCHAR(30) PRIMARY KEY, name VARCHAR(60), parameterName VARCHAR(60), total_cycles INTEGER DEFAULT 0, current_cycles INTEGER DEFAULT 0, total_hours INTEGER DEFAULT 0, current_hours_ms INTEGER DEFAULT 0, last_on INTEGER DEFAULT 0, mail_to VARCHAR (30), mail_object VARCHAR (60), mail_body VARCHAR (480))";
                    IDbCommand cmd = connection.CreateCommand();
                    cmd.CommandText = query;
                    int nrows = cmd.ExecuteNonQuery();

                }
                catch (Exception ex)
                {
                    if (connection != null)
                        connection.Close();
                    connection = null;
                    EVEdebug("Error creating database: " + ex.Message, this);
                }
            }
            else
            {
                //connect
                try
                {
                    connection = new SqliteConnection("URI=file:" + sqliteDbFile + ",version=3,busy_timeout=3000");
                    connection.Open();

                    string query = "CREATE TABLE IF NOT EXISTS components_maintenance (uid VARCHAR(30) PRIMARY KEY, name VARCHAR(60), parameterName VARCHAR(60), total_cycles INTEGER DEFAULT 0, current_cycles INTEGER DEFAULT 0, total_hours INTEGER DEFAULT 0, current_hours_ms INTEGER DEFAULT 0, last_on INTEGER DEFAULT 0, mail_to VARCHAR (30), mail_object VARCHAR (60), mail_body VARCHAR (480))";
                    IDbCommand cmd = connection.CreateCommand();
                    cmd.CommandText = query;
                    int nrows = cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    if (connection != null)
                        connection.Close();
                    connection = null;
                    EVEdebug("Error creating database connection: " + ex.Message, this);
                }
            }

            return connection;
        }


        //sqlite
        private bool insertComponentLogic(ComponentLogic componentLogic)
        {
            // The two limits are numbers written into the SQL text, while the strings go in as
            // parameters. Null strings are stored as empty text, so the casts in getComponentLogic
            // never meet NULL. current_cycles, current_hours_ms and last_on start at their 0
            // defaults.
            string query = "INSERT INTO components_maintenance (uid, name, parameterName, total_cycles, total_hours, mail_to, mail_object, mail_body) VALUES (@uid, @name, @parameterName, " + componentLogic.totalCycles + "," + componentLogic.totalHours + ", @mailTo, @mailObject, @mailBody)";

            try
            {
                // Returns true only when a row was inserted; a duplicate uid violates the primary
                // key and ends in the catch block.
                SqliteCommand cmd = sqliteConnection.CreateCommand();
                cmd.CommandText = query;
                cmd.Parameters.AddWithValue("@uid", componentLogic.uid ?? "");
                cmd.Parameters.AddWithValue("@name", componentLogic.name ?? "");
                cmd.Parameters.AddWithValue("@parameterName", componentLogic.parameterName ?? "");
                cmd.Parameters.AddWithValue("@mailTo", componentLogic.mailTo ?? "");
                cmd.Parameters.AddWithValue("@mailObject", componentLogic.mailObject ?? "");
                cmd.Parameters.AddWithValue("@mailBody", componentLogic.mailBody ?? "");
                int nrows = cmd.ExecuteNonQuery();

                if (nrows > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                EVEdebug("error executing query: " + query + " " + ex.Message, this);
                return false;
            }
        }


        //sqlite
        private bool updateComponentLogic(ComponentLogic componentLogic)
        {
            // Limits and lastOn are always written. A current counter is written only when it is
            // not 0, so an entry with currentCycles 0 keeps the stored count; clearing a counter
            // goes through getData's res command.
            StringBuilder query = new StringBuilder("UPDATE components_maintenance SET ");
            query.Append("total_cycles = "+ componentLogic.totalCycles);
            query.Append(", total_hours = " + componentLogic.totalHours);

            //update only if not empty
            if (componentLogic.currentCycles != 0)
                query.Append(", current_cycles = " + componentLogic.currentCycles);

            if (componentLogic.currentHoursMs != 0)
                query.Append(", current_hours_ms = " + componentLogic.currentHoursMs);

            query.Append(", last_on = "+ componentLogic.lastOn);

            query.Append(", mail_to = @mailTo");
            query.Append(", mail_object = @mailObject");
            query.Append(", mail_body = @mailBody");
            query.Append(" WHERE uid=@uid");

            try
            {
                SqliteCommand cmd = sqliteConnection.CreateCommand();
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddWithValue("@mailTo", componentLogic.mailTo ?? "");
                cmd.Parameters.AddWithValue("@mailObject", componentLogic.mailObject ?? "");
                cmd.Parameters.AddWithValue("@mailBody", componentLogic.mailBody ?? "");
                cmd.Parameters.AddWithValue("@uid", componentLogic.uid ?? "");
                // Returns false when no row has this uid.
                int nrows = cmd.ExecuteNonQuery();

                if (nrows > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                EVEdebug("error executing query: " + query.ToString() + " "+ex.Message, this);
                return false;
            }
        }


        /// <summary>
        /// Returns the row for the uid, or null when there is none or the query fails; a NULL in
        /// any column makes its cast throw, which also gives null.
        /// </summary>
        private ComponentLogic getComponentLogic(string uid)
        {
            string query = "SELECT uid, name, parameterName, total_cycles, current_cycles, total_hours, current_hours_ms, last_on, mail_to, mail_object, mail_body FROM components_maintenance WHERE uid=@uid";

            ComponentLogic componentLogic = null;

            try
            {
                SqliteCommand cmd = sqliteConnection.CreateCommand();
                cmd.CommandText = query;
                cmd.Parameters.AddWithValue("@uid", uid ?? "");
                IDataReader rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    componentLogic = new ComponentLogic();
                    componentLogic.uid = (string)rdr["uid"];
                    componentLogic.name = (string)rdr["name"];
                    componentLogic.parameterName = (string)rdr["parameterName"];
                    componentLogic.totalCycles = (Int64)rdr["total_cycles"];
                    componentLogic.currentCycles = (Int64)rdr["current_cycles"];
                    componentLogic.totalHours = (Int64)rdr["total_hours"];
                    componentLogic.currentHoursMs = (Int64)rdr["current_hours_ms"];
                    componentLogic.lastOn = (Int64)rdr["last_on"];
                    componentLogic.mailTo = (string)rdr["mail_to"];
                    componentLogic.mailObject = (string)rdr["mail_object"];
                    componentLogic.mailBody = (string)rdr["mail_body"];
                    // uid is the primary key, so there is at most one row.
                    break;
                }

                rdr.Close();
            }
            catch (Exception ex)
            {
                EVEdebug("error executing query: " + query + " " + ex.Message, this);
                return null;
            }

            return componentLogic;
        }


        /// <summary>
        /// Creates the folder and an empty config.cfg when they are missing, then overwrites the
        /// whole file with the given text.
        /// </summary>
        public void savePluginConfig(string lConfig)
        {
            //create dir if not exists
            if (!System.IO.Directory.Exists(this.configFileFolder))
                System.IO.Directory.CreateDirectory(this.configFileFolder);

            //create conf file if not exists
            if (!System.IO.File.Exists(System.IO.Path.Combine(this.configFileFolder, "config.cfg")))
            {
                System.IO.FileStream fs = System.IO.File.Create(System.IO.Path.Combine(this.configFileFolder, "config.cfg"));
                fs.Dispose();
            }

            //write file
            System.IO.File.WriteAllText(System.IO.Path.Combine(this.configFileFolder, "config.cfg"), lConfig);
        }


        /// <summary>
        /// Returns the file's text, or the built-in default: disabled, no account values and no
        /// groups. The default is written to disk only when the file is missing; an empty file
        /// yields the default without being rewritten.
        /// </summary>
        private string loadPluginConfig()
        {
            string jsonConfig = "{\"error\":0,\"description\":\"PreventiveMaintenance_Plugin\",\"pluginStatus\":\"disabled\",\"emailAccountSettings\":{\"serverAddress\":\"\",\"port\":\"\",\"username\":\"\",\"password\":\"\"},\"emailGroups\":[],\"response\":[]}";

            if (System.IO.File.Exists(System.IO.Path.Combine(this.configFileFolder, "config.cfg")))
            {
                //read file
                jsonConfig = System.IO.File.ReadAllText(System.IO.Path.Combine(this.configFileFolder, "config.cfg"));

                if (jsonConfig == null || jsonConfig == "")
                    jsonConfig = "{\"error\":0,\"description\":\"PreventiveMaintenance_Plugin\",\"pluginStatus\":\"disabled\",\"emailAccountSettings\":{\"serverAddress\":\"\",\"port\":\"\",\"username\":\"\",\"password\":\"\"},\"emailGroups\":[],\"response\":[]}";

            }
            else
                savePluginConfig(jsonConfig);

            return jsonConfig;
        }

        /// <summary>
        /// Reads config.cfg again rather than serialising the in-memory configuration.
        /// </summary>
        public override string getInfo()
        {
            return loadPluginConfig();
        }


        /// <summary>
        /// parameters is a URL-escaped text of the form command|par1|par2 and must have at least
        /// three parts, or indexing throws. testmail mails the comma-separated list in par2, del
        /// deletes uid par2, res clears the counter named by par1 for uid par2, alluids lists every
        /// row, and uid lists the row whose uid is par1.
        /// </summary>
        public override string getData(string parameters)
        {
            string[] parameterSplit;

            string cmd;
            string par1;
            string par2;

            StringBuilder response = new StringBuilder("");

            string unescapedParameters = Uri.UnescapeDataString(parameters);
            parameterSplit = unescapedParameters.Split('|');
            cmd = parameterSplit[0];
            par1 = parameterSplit[1];
            par2 = parameterSplit[2];

            string query = "";

            if (cmd.Trim().ToLower() == "testmail")
            {
                string dest_mail = par2;

                // Empty entries between commas are dropped; when none are left, no mail is tried.
                string[] mails = par2.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (mails.Length > 0)
                {
                    bool ssl = false;
                    if (pluginConfig.emailAccountSettings.ssl == "enabled")
                        ssl = true;

                    // The account's username is used both as the sender address and as the login.
                    // The test messages are queued and sent at once, and any failed send gives
                    // error 1.
                    Email.EmailSetup("Preventive Maintenance Plugin Message", pluginConfig.emailAccountSettings.username, pluginConfig.emailAccountSettings.username, pluginConfig.emailAccountSettings.password, pluginConfig.emailAccountSettings.serverAddress, Convert.ToInt32(pluginConfig.emailAccountSettings.port), ssl);
                    foreach (string mail in mails)
                        Email.sendMail(mail, "EVE Preventive Maintenance Plugin - Mail Test", "This email has been sent as a test. Your plugin's email account settings are correct.");
                    if (!Email.SendPendingEmails())
                        return "{\"error\":1,\"description\":\"ConditionalEmail_Plugin\",\"message\":\"test email not sent\"}";
                    EVEdebug("Mail test, an email sent to: " + dest_mail, this);
           
                    return "{\"error\":0,\"description\":\"ConditionalEmail_Plugin\",\"message\":\"test email sent\"}";
                }
                else
                {

                    return "{\"error\":0,\"description\":\"ConditionalEmail_Plugin\",\"message\":\"no mail addresses found\"}";
                }
            }
            else if (cmd.Trim().ToLower() == "del")
            {
                query = "DELETE FROM components_maintenance WHERE uid=@uid";
                try
                {
                    SqliteCommand cmdSQL = sqliteConnection.CreateCommand();
                    cmdSQL.CommandText = query;
                    cmdSQL.Parameters.AddWithValue("@uid", par2);
                    int nrows = cmdSQL.ExecuteNonQuery();

                    if (nrows > 0)
                        return "{\"cmd\":\"ok\"}";
                    else
                        return "{\"cmd\":\"record not found\"}";
                }
                catch (Exception ex)
                {
                    EVEdebug("error executing query: " + query + " " + ex.Message, this);

                    return "{\"cmd\":\"error\"}";
                }
            }
            else if(cmd.Trim().ToLower() == "res")
            {
                //azzero counter
                query = "UPDATE components_maintenance SET "+ (par1 == "cycles"?"current_cycles":"current_hours_ms") + " = 0 WHERE uid=@uid";
                // A par1 of "cycles" clears current_cycles and any other value clears
                // current_hours_ms; only the column name chosen here goes into the SQL text, while
                // the uid goes in as a parameter.
                try
                {
                    SqliteCommand cmdSQL = sqliteConnection.CreateCommand();
                    cmdSQL.CommandText = query;
                    cmdSQL.Parameters.AddWithValue("@uid", par2);
                    int nrows = cmdSQL.ExecuteNonQuery();

                    if (nrows > 0)
                        return "{\"cmd\":\"ok\"}";
                    else
                        return "{\"cmd\":\"record not found\"}";
                }
                catch (Exception ex)
                {
                    EVEdebug("error executing query: " + query + " " + ex.Message, this);

                    return "{\"cmd\":\"error\"}";
                }
            }
            else
            {
                // Any other command leaves query empty.
                if (cmd.Trim().ToLower() == "alluids")
                {
                    query = "SELECT uid, name, parameterName, total_cycles, current_cycles, total_hours, current_hours_ms, last_on, mail_to, mail_object, mail_body FROM components_maintenance";
                }
                if (cmd.Trim().ToLower() == "uid")
                {
                    query = "SELECT uid, name, parameterName, total_cycles, current_cycles, total_hours, current_hours_ms, last_on, mail_to, mail_object, mail_body FROM components_maintenance WHERE uid=@uid";
                }

                try
                {
                    SqliteCommand cmdSQL = sqliteConnection.CreateCommand();
                    cmdSQL.CommandText = query;
                    if (cmd.Trim().ToLower() == "uid")
                        cmdSQL.Parameters.AddWithValue("@uid", par1);
                    IDataReader rdr = cmdSQL.ExecuteReader();

                    response.Append("{\"componentLogics\":[");
                    bool first = true;
                    while (rdr.Read())
                    {
                        if (first)
                            first = false;
                        else
                            response.Append(",");

                        // Strings are escaped with JsonConvert.ToString, while numbers are written
                        // as they come from the reader; the first flag puts commas between rows.
                        response.Append("{\"uid\":" + JsonConvert.ToString(Convert.ToString(rdr["uid"])) + ",\"name\":" + JsonConvert.ToString(Convert.ToString(rdr["name"])) + ",\"parameterName\":" + JsonConvert.ToString(Convert.ToString(rdr["parameterName"])) + ",\"totalCycles\":"+rdr["total_cycles"]+ ",\"currentCycles\":" + rdr["current_cycles"] + ",\"totalHours\":" + rdr["total_hours"] + ",\"currentHoursMs\":" + rdr["current_hours_ms"] + ",\"lastOn\":" + rdr["last_on"] + ",\"mailTo\":" + JsonConvert.ToString(Convert.ToString(rdr["mail_to"])) + ",\"mailObject\":" + JsonConvert.ToString(Convert.ToString(rdr["mail_object"])) + ",\"mailBody\":" + JsonConvert.ToString(Convert.ToString(rdr["mail_body"])) + "}");
                    }
                    rdr.Close();

                    response.Append("]}");
                }
                catch (Exception ex)
                {
                    EVEdebug("error executing query: " + query + " " + ex.Message, this);
                    // On failure the partial text is dropped and an empty list is returned.
                    response = new StringBuilder("{\"componentLogics\":[]}");
                }

                return response.ToString();
            }
        }


        /// <summary>
        /// Finds the first group whose name equals mailTo exactly, queues the component's subject
        /// and body for each address in it, then sends them. Example: a group with two addresses
        /// queues and sends two messages.
        /// </summary>
        private void sendMail(ComponentLogic componentLogic)
        {
            List<string> destEmails = null;

            //find emails group
            int emailGroupsIdx;
            for (emailGroupsIdx = 0; emailGroupsIdx < pluginConfig.emailGroups.Count; emailGroupsIdx++)
            {
                if (pluginConfig.emailGroups[emailGroupsIdx].name == componentLogic.mailTo)
                {
                    destEmails = pluginConfig.emailGroups[emailGroupsIdx].emails;
                    break;
                }
            }

            if (destEmails != null && destEmails.Count>0)
            {

                bool ssl = false;
                if (pluginConfig.emailAccountSettings.ssl == "enabled")
                    ssl = true;

                Email.EmailSetup("Preventive Maintenance Plugin Message", pluginConfig.emailAccountSettings.username, pluginConfig.emailAccountSettings.username, pluginConfig.emailAccountSettings.password, pluginConfig.emailAccountSettings.serverAddress, Convert.ToInt32(pluginConfig.emailAccountSettings.port), ssl);

                foreach (string destEmail in destEmails)
                    Email.sendMail(destEmail, componentLogic.mailObject, componentLogic.mailBody);

                Email.SendPendingEmails();

                // The log lines test the stored counters, so a component whose counters both meet
                // their limits logs both.
                if (componentLogic.currentCycles >= componentLogic.totalCycles)
                    EVEdebug(componentLogic.parameterName + " reaches " + componentLogic.totalCycles + " cycles, email sent to: " + componentLogic.mailTo, this);

                if (componentLogic.currentHoursMs >= componentLogic.totalHours * 1000 * 60 * 60)
                    EVEdebug(componentLogic.parameterName + " reaches " + componentLogic.totalHours + " hours, email sent to: " + componentLogic.mailTo, this);
            }
            else
            {
                // A missing or empty group sends nothing and only logs the limits that were
                // reached.
                if (componentLogic.currentCycles >= componentLogic.totalCycles)
                    EVEdebug(componentLogic.parameterName + " reaches " + componentLogic.totalCycles + " cycles, but email was not sent, "+ componentLogic.mailTo + " not found", this);

                if (componentLogic.currentHoursMs >= componentLogic.totalHours * 1000 * 60 * 60)
                    EVEdebug(componentLogic.parameterName + " reaches " + componentLogic.totalHours + " hours, but email was not sent, " + componentLogic.mailTo + " not found", this);
            }
        }
    }
}
