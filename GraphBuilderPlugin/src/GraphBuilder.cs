/*
 * Records changes in the plugin's component values into a SQLite table and returns them as JSON
 * for a chosen sensor and date range. GraphBuilder_Base opens or creates stats.sqlite under
 * plugins/graphbuilder when it is constructed, and loads config.cfg when start() runs. On each
 * component update it checks the enabled status and compares against the last stored value, then
 * writes parameterized rows for known component kinds. getData reads those rows back. The on/off
 * switch component and the config's pluginStatus mirror each other through updateInfo.
 * GraphBuilder_Plugin.Setup creates both components and calls start(), so the config is loaded
 * before any toggle dereferences it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.IO;
using System.Reflection;
using ILogicPlugin;
using EVEPlugin;
using Logic.Components.EVE;
using Newtonsoft.Json;
using Mono.Data.Sqlite;


namespace GraphBuilder_Plugin
{
    public class GraphBuilder_Base : EVESuperBase
    {
        public int parameterID;
        public bool firstRequest;

        /// <summary>
        /// Holds both config.cfg and stats.sqlite, under the entry assembly's folder.
        /// </summary>
        private string configFileFolder;
        private string sqliteDbFile;
        /// <summary>
        /// Opened once in the constructor and shared by every query; it is null if opening failed.
        /// Each query method then catches the resulting exception and logs it.
        /// </summary>
        private SqliteConnection sqliteConnection;
        /// <summary>
        /// Stays null until start() runs, and is replaced each time updateInfo is called.
        /// </summary>
        private PluginConfig pluginConfig;

        /// <summary>
        /// Shape of the config.cfg JSON; pluginStatus decides whether component updates get
        /// recorded.
        /// </summary>
        class PluginConfig 
        {
            public string error = null;
            public string description = null;
            public string pluginStatus = null;
        }

        public GraphBuilder_Base() 
        {
            parameterID = -1;
            firstRequest = true;
            name = "GraphBuilder_Base";
            basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            configFileFolder = Path.Combine(basePath, "plugins", "graphbuilder");
            if (!Directory.Exists(configFileFolder))
                Directory.CreateDirectory(configFileFolder);

            sqliteDbFile = Path.Combine(configFileFolder, "stats.sqlite");
            // Must follow the sqliteDbFile assignment, because getSqliteConnection opens that
            // path.
            sqliteConnection = getSqliteConnection();
        }

        public override void setComponentInitVar()
        {
            base.setComponentInitVar();
            type = "Base";
            name = "GraphBuilder_Base";
            company = "JALROVEX";
            originalUID = "GraphBuilder_Base";
        }

        /// <summary>
        /// Reads config.cfg, or writes and uses a default with status "disabled" when the file is
        /// missing.
        /// </summary>
        public override int start()
        {
            this.pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(this.loadPluginConfig());
            return 0;
        }

        public override void EVEConnected(object s=null, EventArgs e=null)
        {
            EVEdebug("GraphBuilder plugin Started", this);

            if (sqliteConnection == null)
                EVEdebug("Error creating SQLite connection", this);

            if (pluginConfig != null)
                EVEdebug("Configuration loaded", this);
            else
                EVEdebug("Configuration not found", this);
        }

        public override void addedComponentFromLogic(Component c)
        {
        }

        /// <summary>
        /// Handles two cases: the on/off switch updates the plugin config, and any other component
        /// may be recorded as a statistic.
        /// </summary>
        public override void updateComponentFromLogic(Component c)
        {

            // Only "true" or "false" (in any letter case) change the status; any other value
            // leaves it as is. The config is then saved and synced through updateInfo, which needs
            // pluginConfig to be set by start() first.
            if (c.uid == "GraphBuilderPluginOnOff")
            {
                if (c.value.ToString().ToLower() == "true")
                {
                    this.pluginConfig.pluginStatus = "enabled";
                }
                if (c.value.ToString().ToLower() == "false")
                {
                    this.pluginConfig.pluginStatus = "disabled";
                }
                this.updateInfo(JsonConvert.SerializeObject(this.pluginConfig));		
            }
            else
            {
                // Recording stops only when a status exists and is not "enabled". A null config or
                // a null status lets recording go ahead.
                if (pluginConfig != null && pluginConfig.pluginStatus != null && pluginConfig.pluginStatus.ToLower() != "enabled")
                    return;

                // Null, blank or "n.d." values are never recorded.
                if (c.value == null || c.value.ToString().Trim().Length == 0 || c.value.ToString().Trim().ToLower() == "n.d.")
                    return;

                string lName = c.name;
                // Component data goes in only as @pN placeholders; addParameter collects the
                // matching values in the same order.
                StringBuilder lQueryBuilder = new StringBuilder("INSERT INTO components_stats (uid, name, parameterName, value, change_time) VALUES (");
                List<string> lParameters = new List<string>();
                // Produces 19 characters (year-month-day hours:minutes:seconds), which fits the
                // CHAR(19) column and can be parsed by strftime in getData.
                string lTimeFormat = "yyyy'-'MM'-'dd HH':'mm':'ss";
                DateTime lActualTime = DateTime.Now;
                bool lQueryResult;
                // Returns null when the query fails, "0" when nothing is stored yet, and
                // "true"/"false" for switches.
                String lLastValue = this.getLastValue(c.uid, c.name);

                // don't save the value if is the same that last, or if the last can't be read
                if (lLastValue == null || lLastValue.ToLower() == c.value.ToString().ToLower()) 
                {
                    return;
                }


                // Chooses the row layout by the component's name, not by its class.
                switch (lName.ToLower())
                {
                    // A slider writes two rows with the same timestamp: first the previous value,
                    // then the new one, so the graph shows a step at the moment of change. For
                    // example, a stored value of 20 and a new value of "35%" give rows "20" and
                    // "35", because the regex keeps only digits, '-' and '.'.
                    case "eveslider":
                        lQueryBuilder.Append(addParameter(lParameters, c.uid) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.name) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.parameterName) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, lLastValue) + ",");
                        lQueryBuilder.Append("'" + lActualTime.ToString(lTimeFormat) + "'),(");
                        lQueryBuilder.Append(addParameter(lParameters, c.uid) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.name) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.parameterName) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, System.Text.RegularExpressions.Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim()) + ",");
                        lQueryBuilder.Append("'" + lActualTime.ToString(lTimeFormat) + "');");
                        break;

                    // A switch also writes two rows, as 100 or 0. For example, a stored "0" comes
                    // back from getLastValue as "false", so the first row is '0'. A new value
                    // "True" then gives '100' in the second row.
                    case "eveswitch":
                        lQueryBuilder.Append(addParameter(lParameters, c.uid) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.name) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.parameterName) + ",");
                        if (lLastValue == "true")
                        {
                            lQueryBuilder.Append("'100',");
                        }
                        else
                        {
                            lQueryBuilder.Append("'0',");
                        }
                        lQueryBuilder.Append("'" + lActualTime.ToString(lTimeFormat) + "'),(");
                        lQueryBuilder.Append(addParameter(lParameters, c.uid) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.name) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.parameterName) + ",");
                        if (c.value.ToString().ToLower() == "true")
                            lQueryBuilder.Append("'100',");
                        else
                            lQueryBuilder.Append("'0',");
                        lQueryBuilder.Append("'" + lActualTime.ToString(lTimeFormat) + "');");
                        break;

                    // Byte components write a single row holding the new value with non-numeric
                    // characters removed.
                    case "evebyte":
                        lQueryBuilder.Append(addParameter(lParameters, c.uid) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.name) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.parameterName) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, System.Text.RegularExpressions.Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim()) + ",");
                        lQueryBuilder.Append("'" + lActualTime.ToString(lTimeFormat) + "');");
                        break;

                    // Info components write a single row holding the trimmed text, unfiltered.
                    case "eveinfo":
                        lQueryBuilder.Append(addParameter(lParameters, c.uid) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.name) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.parameterName) + ",");
                        lQueryBuilder.Append(addParameter(lParameters, c.value.ToString().Trim()) + ",");
                        lQueryBuilder.Append("'" + lActualTime.ToString(lTimeFormat) + "')");
                        break;
                    default:
                        // Component names not listed above are never stored.
                        lQueryBuilder = null;
                        break;
                }

                if (lQueryBuilder != null)
                {
                    // In the slider case this binds eight values, @p0 to @p7, in the order
                    // addParameter collected them.
                    lQueryResult = this.executeInsertQuery(lQueryBuilder.ToString(), lParameters);
                    if (!lQueryResult)
                        EVEdebug(c.uid + " component status " + c.value.ToString() + " not saved", this);
                }
            }
        }

        private string addParameter(List<string> parameters, string value)
        {
            parameters.Add(value ?? "");
            return "@p" + (parameters.Count - 1);
        }

        private static void addCommandParameter(IDbCommand cmd, string parameterName, object value)
        {
            IDbDataParameter lParameter = cmd.CreateParameter();
            lParameter.ParameterName = parameterName;
            lParameter.Value = value;
            cmd.Parameters.Add(lParameter);
        }

        /// <summary>
        /// Returns true only if at least one row was inserted. Zero rows, or an exception, returns
        /// false, and the exception is logged together with the query text.
        /// </summary>
        private bool executeInsertQuery(String insertQuery, List<string> parameters)
        {
            try
            {
                SqliteCommand cmd = this.sqliteConnection.CreateCommand();

                cmd.CommandText = insertQuery;
                for (int i = 0; i < parameters.Count; i++)
                    addCommandParameter(cmd, "@p" + i, parameters[i]);
                int count = cmd.ExecuteNonQuery();

                if (count > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                this.EVEdebug("error executing query: " + insertQuery + " " + e.Message, this);
                return false;
            }
        }

        /// <summary>
        /// Takes the newest row for the uid, since id increases on each insert. The name argument
        /// only controls the conversion for switches.
        /// </summary>
        private String getLastValue(String uid, String name)
        {
            IDbCommand dbcmd;
            IDataReader reader;

            string selectLastValueCmd = "SELECT value FROM components_stats WHERE uid=@uid ORDER BY id DESC LIMIT 1";
            string value = "";

            try
            {
                dbcmd = this.sqliteConnection.CreateCommand();
                dbcmd.CommandText = selectLastValueCmd;
                addCommandParameter(dbcmd, "@uid", uid);
                reader = dbcmd.ExecuteReader();
                // LIMIT 1 means at most one row is read, so value keeps its initial empty string
                // when nothing is stored yet.
                while (reader.Read())
                {
                    value = (string)reader["value"];
                }

                reader.Close();

                // A uid with no stored row reads as "0". A first slider change therefore records 0
                // as its previous value.
                if (value == null || value == "")
                    value = "0";
            }
            catch (Exception e)
            {
                this.EVEdebug("error executing query: " + selectLastValueCmd + " " + e.Message, this);
                return null;
            }

            // A stored "100" becomes "true"; every other stored value, including the default "0",
            // becomes "false".
            if (name.ToLower() == "eveswitch")
            {
                if (value == "100")
                    value = "true";
                else
                    value = "false";
            }

            return value;
        }


        /// <summary>
        /// Saves new config JSON and moves the on/off switch to match its status. Input that starts
        /// with escaped quotes is unescaped first; for example, {\"pluginStatus\":\"enabled\"}
        /// becomes {"pluginStatus":"enabled"}.
        /// </summary>
        public override String updateInfo(String json)
        {
            this.EVEdebug("Save new configuration", this);
            if (json.StartsWith("{\\\""))
                json = json.Replace("\\\"", "\"");
            this.pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);

            Component lGraphBuilderMainSensor;

            // Only the exact string "disabled" turns the switch off. Any other status, including
            // null, turns it on if it currently reads false.
            if (this.pluginConfig.pluginStatus == "disabled")
            {
                lGraphBuilderMainSensor = ILogicPlugin.PlugIn.globalComponentList.searchUID("GraphBuilderPluginOnOff");
                if (lGraphBuilderMainSensor.value.ToString().ToLower() == "true")
                {
                    lGraphBuilderMainSensor.updateValue("false");
                }
            } 
            else 
            {
                lGraphBuilderMainSensor = ILogicPlugin.PlugIn.globalComponentList.searchUID("GraphBuilderPluginOnOff");
                if (lGraphBuilderMainSensor.value.ToString().ToLower() == "false")
                {
                    lGraphBuilderMainSensor.updateValue("true");
                }
            }

            // Writes the unescaped JSON to config.cfg and reloads it into pluginConfig.
            savePluginConfig(json);
            this.pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);

            return "";
        }

        /// <summary>
        /// Creates the file and table when the database is new, or ensures the table exists on a
        /// file that is already there. On any failure it closes the connection and returns null.
        /// busy_timeout makes SQLite wait up to 3000 ms on a locked database before failing.
        /// </summary>
        public SqliteConnection getSqliteConnection() {
            SqliteConnection connection = null;
            string createComponentsTableQuery;
            IDbCommand dbcmd;
            int count;

            if (!File.Exists(this.sqliteDbFile))
            {
                try
                {
                    SqliteConnection.CreateFile(this.sqliteDbFile);
                    connection = new SqliteConnection("URI=file:" + this.sqliteDbFile + ",version=3,busy_timeout=3000");
                    connection.Open();

                    // id AUTOINCREMENT gives the insertion order that getLastValue relies on.
                    // value is stored as text even for numeric readings.
                    createComponentsTableQuery = "CREATE TABLE components_stats (id INTEGER PRIMARY KEY AUTOINCREMENT,uid VARCHAR(30), name VARCHAR(60), parameterName VARCHAR(60), value VARCHAR(20), change_time CHAR(19))";

                    dbcmd = connection.CreateCommand();
                    dbcmd.CommandText = createComponentsTableQuery;
                    // create components_stats table
                    count = dbcmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    if (connection != null)
                        connection.Close();
                    connection = null;
                    this.EVEdebug("error creating Sqlite database: " + e.Message, this);
                    Console.WriteLine(e.Message);
                }
            } 
            else 
            {
                try
                {
                    connection = new SqliteConnection("URI=file:" + this.sqliteDbFile + ",version=3,busy_timeout=3000");
                    connection.Open();

                    createComponentsTableQuery = "CREATE TABLE IF NOT EXISTS components_stats (id INTEGER PRIMARY KEY AUTOINCREMENT,uid VARCHAR(30), name VARCHAR(60), parameterName VARCHAR(60), value VARCHAR(20), change_time CHAR(19))";

                    dbcmd = connection.CreateCommand();
                    dbcmd.CommandText = createComponentsTableQuery;
                    // create components_stats table
                    count = dbcmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    if (connection != null)
                        connection.Close();
                    connection = null;
                    this.EVEdebug("error connecting to Sqlite database: " + e.Message, this);
                    Console.WriteLine(e.Message);
                }
            }

            return connection;
        }

        /// <summary>
        /// Creates the folder and file if they are missing, then replaces the whole content with
        /// the given text.
        /// </summary>
        public void savePluginConfig(String lConfig)
        {
            FileStream lFileToCreate;

            if (!Directory.Exists(this.configFileFolder))
                Directory.CreateDirectory(this.configFileFolder);

            if (!File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                lFileToCreate = File.Create(Path.Combine(configFileFolder, "config.cfg"));
                lFileToCreate.Dispose();
            }

            File.WriteAllText(Path.Combine(configFileFolder, "config.cfg"), lConfig);
        }

        /// <summary>
        /// A missing file gets the default written and returned. An empty file returns the default
        /// without writing it back.
        /// </summary>
        private String loadPluginConfig()
        {
            string lData = "{\"error\":0,\"description\":\"GraphBuilder\",\"pluginStatus\":\"disabled\"}";

            if (File.Exists(Path.Combine(this.configFileFolder, "config.cfg")))
            {
                lData = File.ReadAllText(Path.Combine(this.configFileFolder, "config.cfg"));
                if (lData == null || lData == "")
                {
                    lData = "{\"error\":0,\"description\":\"GraphBuilder\",\"pluginStatus\":\"disabled\"}";
                }
            } 
            else 
            {
                savePluginConfig(lData);
            }

            return lData;
        }

        /// <summary>
        /// Returns the file content as read from disk, not the in-memory pluginConfig.
        /// </summary>
        public override String getInfo()
        {
            return loadPluginConfig();
        }


        /// <summary>
        /// Expects a URL-escaped string of the form "uid|startDate|endDate" with at least three
        /// pieces. The dates are day strings that get a time of day appended.
        /// </summary>
        public override String getData(String parameters)
        {
            string lParameters = Uri.UnescapeDataString(parameters);
            string[] lParametersSplit = lParameters.Split('|');

            string lSelectedSensor = lParametersSplit[0];
            string lStartDate = lParametersSplit[1];
            string lEndDate = lParametersSplit[2];

            StringBuilder lBuilder = new StringBuilder("");
            // strftime('%s', …) turns both the stored times and the range limits into Unix
            // seconds, so BETWEEN compares numbers and includes both ends.
            string lSelectStatsQuery = "SELECT uid, name, parameterName, value, change_time FROM components_stats WHERE uid = @uid AND strftime('%s', change_time) BETWEEN strftime('%s', @startTime) AND strftime('%s', @endTime)";

            try
            {
                IDbCommand dbcmd = this.sqliteConnection.CreateCommand();
                dbcmd.CommandText = lSelectStatsQuery;
                addCommandParameter(dbcmd, "@uid", lSelectedSensor);
                // The range runs from midnight of the start day to 23:59:00 of the end day.
                addCommandParameter(dbcmd, "@startTime", lStartDate + " 00:00:00");
                addCommandParameter(dbcmd, "@endTime", lEndDate + " 23:59:00");
                IDataReader reader = dbcmd.ExecuteReader();
                // The JSON is built by hand. JsonConvert.ToString quotes and escapes each field,
                // giving {"stats":[{"uid":…,"change_time":…},…]}.
                lBuilder.Append("{\"stats\":[");
                bool lFirst = true;
                while (reader.Read())
                {
                    if (lFirst)
                        lFirst = false;
                    else
                        lBuilder.Append(",");

                    lBuilder.Append("{\"uid\":" + JsonConvert.ToString(reader["uid"].ToString()) + ",\"name\":" + JsonConvert.ToString(reader["name"].ToString()) + ",\"parameterName\":" + JsonConvert.ToString(reader["parameterName"].ToString()) + ",\"value\":" + JsonConvert.ToString(reader["value"].ToString()) + ",\"change_time\":" + JsonConvert.ToString(reader["change_time"].ToString()) + "}");
                }
                reader.Close();

                lBuilder.Append("]}");
            }
            catch (Exception e)
            {
                this.EVEdebug("error executing query: " + lSelectStatsQuery + " " + e.Message, this);
                // On any query error, callers receive an empty stats list instead of an exception.
                lBuilder = new StringBuilder("{\"stats\":[]}");
            }



            return lBuilder.ToString();
        }

    }

    /// <summary>
    /// The switch component that turns recording on and off. Its value starts as bool false and
    /// becomes a string after updateValue. Callers read it through ToString().ToLower(), so both
    /// forms compare as "false" or "true".
    /// </summary>
    class PluginOnOff : Component
    {

        public override int init(PlugIn p)
        {
            plugin = p;
            value = false;

            setComponentInitVar();
            name = "PluginOnOff";
            setOriginalUID();

            addInput("0", "0", "", "IN1", "", null);
            addOutput("0", "0", "", "OUT1", "", null);

            return 1;
        }

        /// <summary>
        /// Uses the names set at init time. For example, during Setup the plugin name is "Stats
        /// Plugin", which gives "Stats Plugin.PluginOnOff". newComponent later overwrites name, but
        /// originalUID keeps this value.
        /// </summary>
        public override String setOriginalUID()
        {
            String lUID;
            lUID = plugin.name + "." + name;
            originalUID = lUID;
            return (lUID);
        }

        /// <summary>
        /// Pushes the value to the single output first, then stores its text form.
        /// </summary>
        public override void updateValue(Object newValue)
        {
            outputs[0].setValue(newValue);
            value = newValue.ToString();
        }
    }


    public class GraphBuilder_Plugin : PlugIn
    {

        //This function is used to initialize components of the plugin
        public override Component newComponent(String componentClass, String componentUID = "", String componentName = "", String par = "")
        {
            // An empty or null uid gets a new GUID. The class name is matched case-insensitively
            // by uppercasing, and an unknown class returns null.
            Component c = null;
            if (componentUID == null || componentUID == "") componentUID = System.Guid.NewGuid().ToString();
            componentClass = componentClass.ToUpper();
            switch (componentClass)
            {
                case "GRAPHBUILDER_BASE": c = new GraphBuilder_Base(); break;
                case "PLUGIN_ONOFF": c = new PluginOnOff(); break;
            }
            if (c != null)
            {
                // init runs before name and uid are assigned, so values it sets for these are
                // overwritten by the caller's arguments.
                c.init(this);
                c.parameters = par;
                c.plugin = this;
                c.name = componentName;
                c.uid = componentUID;
                c.cclass = componentClass;
            }
            return c;
        }



        /// <summary>
        /// Registers the base component with a generated uid. The switch gets the fixed uid
        /// "GraphBuilderPluginOnOff", which updateComponentFromLogic and updateInfo look for.
        /// Because the switch is named "EVESwitch", the uid check in updateComponentFromLogic must
        /// stay first, or its own toggles would be stored as switch statistics. start() runs last
        /// so the config is loaded before the list is returned.
        /// </summary>
        public override String Setup(out ComponentList comp)
        {
            UID = "Stats Plugin";
            name = "Stats Plugin";

            Component lBase = newComponent("GraphBuilder_Base", null, "GraphBuilder_Base", "");
            this.componentList.Add(lBase);

            Component lMainComponent = newComponent("Plugin_OnOff", "GraphBuilderPluginOnOff", "EVESwitch", "");
            lMainComponent.parameterName = "GraphBuilderPluginOnOff";
            lBase.subComponents.Add(lMainComponent);

            comp = componentList;

            lBase.start();
            
            //This is for anything else
            return (@"
            <Plugin>
              <FirstName status=""required"">Jim</FirstName>
              <LastName status=""required"">Smith</LastName>
            </Plugin>
            ");
        }

        /// <summary>
        /// Setup later replaces these values with "Stats Plugin".
        /// </summary>
        public override int Init()
        {
            //Application initialization
            UID = "GraphBuilder Plugin";
            name = "GraphBuilder Plugin";
            return 0;
        }

        public override int Execute()
        {
            //Actions at each tick of the main clock generated in the kernel
            return 0;
        }

        public override int Term()
        {
            //Actions at the termination of the logic
            return 0;
        }

        public override String GetXmlDescription()
        {
            //Description of the application en XML format
            string s = "<plugin title='GraphBuilder Plugin' v='0.0.1'>";
            s = s + "</plugin>";
            return s;

        }


    }
}
