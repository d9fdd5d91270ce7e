/*
 * Stores command shortcuts in a SQLite table, keeps a JSON config file, and answers pipe-delimited
 * web requests that trigger or list those shortcuts. start resolves the plugin folder and loads
 * the config, creating it if absent. EVEConnected then opens the database connection, which every
 * query method uses, so nothing touching the table works before it runs. updateInfo merges the
 * records carried in a new config into the table and saves the config with its record list
 * emptied. getData dispatches on an action word to fire a shortcut, delete one, list icon files or
 * list records. PluginOnOff is a small component that forwards each new value to its first output.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Logic.Components.EVE;
using ILogicPlugin;
using Mono.Data.Sqlite;

namespace CommandShortcut_Plugin
{
    public class CommandShortcut_Base : EVESuperBase
    {

        /// <summary>
        /// Root folder for config.cfg, smartLink.sqlite and img/icons; it is set in start, and
        /// every file path in this class is built from it.
        /// </summary>
        private string configFileFolder;
        private string sqliteDbFile;
        /// <summary>
        /// Stays null until EVEConnected runs, and is null again if opening failed; query methods
        /// call CreateCommand on it inside try blocks, so that case ends in the logged catch path.
        /// </summary>
        private SqliteConnection sqliteConnection;


        /// <summary>
        /// Shape of the JSON config. response carries incoming shortcut records to merge; it is
        /// saved back as an empty list, so the records themselves live only in the database.
        /// </summary>
        private class PluginConfig
        {
            public string error = null;
            public string description = null;
            public string pluginStatus = null;
            public List<ComponentLogic> response = null;
        }

        /// <summary>
        /// One shortcut row; each field maps to a table column of the same name, except valueToSet,
        /// which maps to value_to_set. id stays 0 until it is copied from a stored row.
        /// </summary>
        private class ComponentLogic
        {
            public Int64 id = 0;
            public string uid = null;
            public string name = null;
            public string parameterName = null;
            public string link = null;
            public string valueToSet = null;
            public string icon = null;
        }

        private PluginConfig pluginConfig;
        public int parameterID = -1;

        public bool firstRequest = true;
        /// <summary>
        /// Sets the identity fields after the base initialisation, so these values overwrite any
        /// defaults the base assigns.
        /// </summary>
        public override void setComponentInitVar()
        {
            base.setComponentInitVar();

            this.type = "Base";
            this.name = "CommandShortcut_Base";
            this.company = "JALROVEX";
            this.originalUID = "CommandShortcut_Base";
        }

        public override int start()
        {
            this.name = "CommandShortcut_Base";
            // The plugin folder is located relative to the running executable's directory, not the
            // current working directory.
            this.basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            configFileFolder = Path.Combine(this.basePath, "plugins", "commandshortcut");

            // loadPluginConfig writes a default file when none exists, so a config is on disk
            // after the first start.
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(loadPluginConfig());

            return 0;
        }

        public override void EVEConnected(object s = null, EventArgs e = null)
        {
            this.EVEdebug("CommandShortcut plugin Started", this);
            if (pluginConfig != null)
                this.EVEdebug("Configuration loaded", this);
            else
                this.EVEdebug("Configuration not found", this);

            // The database path and connection are set up here rather than in start, so they exist
            // only once the connection event has fired.
            sqliteDbFile = Path.Combine(configFileFolder, "smartLink.sqlite");
            sqliteConnection = getSqliteConnection();
        }

        public override void addedComponentFromLogic(Component component)
        {
        }

        /// <summary>
        /// Only the on/off component is handled. Its value text is compared case-insensitively, so
        /// "True" enables the plugin; any value other than true or false leaves the status
        /// unchanged but still saves the config through updateInfo.
        /// </summary>
        public override void updateComponentFromLogic(Component c)
        {
            if (c.uid == "CommandShortcutPluginOnOff")
            {
                if ((c.value).ToString().ToLower() == "true")
                {
                    pluginConfig.pluginStatus = "enabled";
                }
                if ((c.value).ToString().ToLower() == "false")
                {
                    pluginConfig.pluginStatus = "disabled";
                }
                // Passing the whole config through updateInfo persists the status; any records
                // still in response are merged into the table on the way.
                updateInfo(JsonConvert.SerializeObject(pluginConfig));
            }

        }

        public override string updateInfo(string json)
        {
            this.EVEdebug("Save new configuration", this);

            // A payload that starts with an escaped quote has every backslash removed before
            // parsing, e.g. {\"a\":1} becomes {"a":1}; backslashes inside values are removed as
            // well.
            if (json.StartsWith("{\\\""))
                json = json.Replace("\\", "");
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);

            // Records are matched on the uid and valueToSet pair. An unseen pair is inserted with
            // a freshly generated link. A known pair keeps its stored id and link, and only its
            // icon and value are rewritten; its name and parameterName stay as stored.
            foreach (ComponentLogic componentLogic in pluginConfig.response)
            {
                ComponentLogic storedComponentLogic = getComponentLogic(componentLogic);
                if (storedComponentLogic == null)
                {
                    insertComponentLogic(componentLogic);
                }
                else
                {
                    componentLogic.id = storedComponentLogic.id;
                    updateComponentLogic(componentLogic);
                }
            }
            // The list is emptied before saving, so config.cfg keeps only the status and
            // description and getInfo never returns the records.
            pluginConfig.response = new List<ComponentLogic>();

            savePluginConfig(JsonConvert.SerializeObject(pluginConfig));

            return "";
        }

        /// <summary>
        /// Builds a shortcut token from 16 cryptographic random bytes, each written as two
        /// lowercase hex digits, giving 32 characters; e.g. byte 0x0A becomes "0a".
        /// </summary>
        private string generateLink()
        {
            byte[] bytes = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Binds a value as a named parameter, so record text reaches SQLite as data and is never
        /// spliced into the SQL string.
        /// </summary>
        private static void addParameter(IDbCommand command, string parameterName, object value)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = parameterName;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }


        /// <summary>
        /// Opens the database and makes sure the command_shortcuts table exists. A missing file is
        /// created first and given the table. An existing file gets CREATE TABLE IF NOT EXISTS,
        /// which covers a file that lacks the table. The busy_timeout of 3000 ms makes queries wait
        /// on a locked database instead of failing at once. On any error it closes what was opened,
        /// logs the error and returns null.
        /// </summary>
        public SqliteConnection getSqliteConnection()
        {
            SqliteConnection conn = null;
            if (!File.Exists(sqliteDbFile))
            {
                try
                {
                    SqliteConnection.CreateFile(sqliteDbFile);
                    conn = new SqliteConnection("URI=file:" + sqliteDbFile + ",version=3,busy_timeout=3000");
                    conn.Open();

                    string query = "CREATE TABLE command_shortcuts (id INTEGER PRIMARY KEY AUTOINCREMENT, uid VARCHAR(30), name VARCHAR(60), parameterName VARCHAR(60), link VARCHAR (256), value_to_set VARCHAR (64), icon VARCHAR (128))";
                    IDbCommand dbcmd = conn.CreateCommand();
                    dbcmd.CommandText = query;
                    dbcmd.ExecuteNonQuery();
                }
                catch (Exception er)
                {
                    // The exception can come after Open succeeded, for example from the CREATE
                    // statement, so a half-set-up connection is closed rather than left open.
                    if (conn != null)
                        conn.Close();
                    conn = null;
                    this.EVEdebug("Error creating database: " + er.Message, this);
                }
            }
            else
            {
                try
                {
                    conn = new SqliteConnection("URI=file:" + sqliteDbFile + ",version=3,busy_timeout=3000");
                    conn.Open();

                    string query = "CREATE TABLE IF NOT EXISTS command_shortcuts (id INTEGER PRIMARY KEY AUTOINCREMENT, uid VARCHAR(30), name VARCHAR(60), parameterName VARCHAR(60), link VARCHAR (256), value_to_set VARCHAR (64), icon VARCHAR (128))";
                    IDbCommand dbcmd = conn.CreateCommand();
                    dbcmd.CommandText = query;
                    dbcmd.ExecuteNonQuery();
                }
                catch (Exception er)
                {
                    if (conn != null)
                        conn.Close();
                    conn = null;
                    this.EVEdebug("Error creating database connection: " + er.Message, this);
                }
            }

            return conn;
        }


        /// <summary>
        /// The stored link always comes from generateLink, so any link sent in the record is
        /// ignored. Null fields are stored as empty strings. Returns true when a row was written,
        /// and false after a logged error.
        /// </summary>
        private bool insertComponentLogic(ComponentLogic componentLogic)
        {
            string query = "INSERT INTO command_shortcuts (uid, name, parameterName, link, value_to_set, icon) VALUES (@uid, @name, @parameterName, @link, @valueToSet, @icon)";
            string link = generateLink();

            try
            {
                IDbCommand dbcmd = sqliteConnection.CreateCommand();

                dbcmd.CommandText = query;
                addParameter(dbcmd, "@uid", componentLogic.uid ?? "");
                addParameter(dbcmd, "@name", componentLogic.name ?? "");
                addParameter(dbcmd, "@parameterName", componentLogic.parameterName ?? "");
                addParameter(dbcmd, "@link", link);
                addParameter(dbcmd, "@valueToSet", componentLogic.valueToSet ?? "");
                addParameter(dbcmd, "@icon", componentLogic.icon ?? "");

                int rowCount = dbcmd.ExecuteNonQuery();
                if (rowCount > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception er)
            {
                this.EVEdebug("error executing query: " + query + " " + er.Message, this);
                return false;
            }
        }

        /// <summary>
        /// Rewrites only value_to_set and icon, selected by id. Returns false when no row has that
        /// id or the query fails.
        /// </summary>
        private bool updateComponentLogic(ComponentLogic componentLogic)
        {
            StringBuilder query = new StringBuilder("UPDATE command_shortcuts SET ");
            query.Append("value_to_set = @valueToSet");
            query.Append(", icon = @icon");
            query.Append(" WHERE id=@id");
            try
            {
                IDbCommand dbcmd = sqliteConnection.CreateCommand();

                dbcmd.CommandText = query.ToString();
                addParameter(dbcmd, "@valueToSet", componentLogic.valueToSet ?? "");
                addParameter(dbcmd, "@icon", componentLogic.icon ?? "");
                addParameter(dbcmd, "@id", componentLogic.id);

                int rowCount = dbcmd.ExecuteNonQuery();
                if (rowCount > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception er)
            {
                this.EVEdebug("error executing query: " + query.ToString() + " " + er.Message, this);
                return false;
            }

        }

        /// <summary>
        /// Looks up the first row whose uid and value_to_set both match, with null compared as an
        /// empty string. The loop breaks after one row, so among duplicates whichever row SQLite
        /// returns first is used. It returns null both when nothing matches and on error, and
        /// updateInfo then inserts a new row in either case.
        /// </summary>
        private ComponentLogic getComponentLogic(ComponentLogic componentLogicToFind)
        {
            string query = "SELECT id, uid, name, parameterName, link, value_to_set, icon FROM command_shortcuts WHERE uid=@uid AND value_to_set=@valueToSet";
            ComponentLogic componentLogic = null;
            try
            {
                IDbCommand dbcmd = sqliteConnection.CreateCommand();
                dbcmd.CommandText = query;
                addParameter(dbcmd, "@uid", componentLogicToFind.uid ?? "");
                addParameter(dbcmd, "@valueToSet", componentLogicToFind.valueToSet ?? "");
                IDataReader reader = dbcmd.ExecuteReader();
                while (reader.Read())
                {
                    componentLogic = new ComponentLogic();
                    // SQLite INTEGER columns read back as Int64. insertComponentLogic stores empty
                    // strings in place of null, so the string casts get text for the rows it
                    // created.
                    componentLogic.id = (Int64)reader["id"];
                    componentLogic.uid = (string)reader["uid"];
                    componentLogic.name = (string)reader["name"];
                    componentLogic.parameterName = (string)reader["parameterName"];
                    componentLogic.link = (string)reader["link"];
                    componentLogic.valueToSet = (string)reader["value_to_set"];
                    componentLogic.icon = (string)reader["icon"];
                    break;
                }
                reader.Close();
            }
            catch (Exception er)
            {
                this.EVEdebug("error executing query: " + query + " " + er.Message, this);
                return null;
            }
            return componentLogic;
        }

        /// <summary>
        /// Resolves a shortcut from its 32-character link token in the same way; a null link is
        /// searched as an empty string.
        /// </summary>
        private ComponentLogic getComponentLogicFromLink(string link)
        {
            string query = "SELECT id, uid, name, parameterName, link, value_to_set, icon FROM command_shortcuts WHERE link=@link";
            ComponentLogic componentLogic = null;
            try
            {
                IDbCommand dbcmd = sqliteConnection.CreateCommand();
                dbcmd.CommandText = query;
                addParameter(dbcmd, "@link", link ?? "");
                IDataReader reader = dbcmd.ExecuteReader();
                while (reader.Read())
                {
                    componentLogic = new ComponentLogic();
                    componentLogic.id = (Int64)reader["id"];
                    componentLogic.uid = (string)reader["uid"];
                    componentLogic.name = (string)reader["name"];
                    componentLogic.parameterName = (string)reader["parameterName"];
                    componentLogic.link = (string)reader["link"];
                    componentLogic.valueToSet = (string)reader["value_to_set"];
                    componentLogic.icon = (string)reader["icon"];
                    break;
                }
                reader.Close();
            }
            catch (Exception er)
            {
                this.EVEdebug("error executing query: " + query + " " + er.Message, this);
                return null;
            }
            return componentLogic;
        }

        /// <summary>
        /// Creates the folder and file when missing, then replaces the whole file content with the
        /// given text.
        /// </summary>
        public void savePluginConfig(string lConfig)
        {
            if (!Directory.Exists(configFileFolder))
                Directory.CreateDirectory(configFileFolder);

            if (!File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                // Disposing the stream releases the file handle before WriteAllText opens the file
                // again.
                FileStream fs = File.Create(Path.Combine(configFileFolder, "config.cfg"));
                fs.Dispose();
            }
            File.WriteAllText(Path.Combine(configFileFolder, "config.cfg"), lConfig);
        }

        /// <summary>
        /// Returns the raw text of config.cfg. When the file is missing, a default disabled config
        /// with no records is written and returned. When the file is empty, the same default is
        /// returned but not written.
        /// </summary>
        private string loadPluginConfig()
        {
            string jsonPluginConfig = "{\"error\":0,\"description\":\"CommandShortcut_Plugin\",\"pluginStatus\":\"disabled\",\"response\":[]}";

            if (File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                jsonPluginConfig = File.ReadAllText(Path.Combine(configFileFolder, "config.cfg"));
                if ((jsonPluginConfig == null) || (jsonPluginConfig == ""))
                    jsonPluginConfig = "{\"error\":0,\"description\":\"CommandShortcut_Plugin\",\"pluginStatus\":\"disabled\",\"response\":[]}";
            }
            else
            {
                savePluginConfig(jsonPluginConfig);
            }
            return jsonPluginConfig;
        }

        /// <summary>
        /// Reads from disk on every call, so it reflects the last saved config and not the
        /// in-memory object.
        /// </summary>
        public override string getInfo()
        {
            return loadPluginConfig();
        }

        /// <summary>
        /// Assembles the confirmation page. title and command are inserted as given, so callers
        /// pass names already HTML-encoded. icon is raw head markup that is inserted unchanged.
        /// </summary>
        private string getCommandHtmlPage(string title, string icon, string command)
        {
            StringBuilder htmlPage = new StringBuilder("<HTML><HEAD>");
            htmlPage.Append("<TITLE>" + title + "</TITLE>");
            htmlPage.Append(icon);
            htmlPage.Append("</HEAD><BODY><div id='container' style='background-color:#EEEEEE;width:600px;margin:0 auto;'>");
            htmlPage.Append("<H3>EVE COMMAND SHORTCUT PLUGIN</H3>");
            htmlPage.Append("<P>" + command + "</P>");
            htmlPage.Append("<BR /><P>If it's the first time you see this page, bookmark it, then add it to the home screen of your smartphone or tablet. The shortcut icon will now be on your home screen ready for easy access next time.</P>");
            htmlPage.Append("<div style='background-color:#EEEEEE;clear:both;text-align:center;'><a href='http://www.jalrovex.example/' target='_blank'>jalrovex.example</a></div></div></BODY></HTML>");
            return htmlPage.ToString();
        }

        /// <summary>
        /// parameters is URL-unescaped and then split on '|' into action, link and id, e.g.
        /// "lnk|&lt;token&gt;|" gives action lnk and an empty id. The three indexes need at least
        /// two pipes in the request. The action is trimmed and lowercased before each comparison.
        /// </summary>
        public override string getData(string parameters)
        {
            string request = Uri.UnescapeDataString(parameters);
            string[] paramString = request.Split('|');
            string action = paramString[0];
            string signalLink = paramString[1];
            string signalId = paramString[2];
            if (action.Trim().ToLower() == "lnk")
            {
                ComponentLogic componentLogic = getComponentLogicFromLink(signalLink);
                if (componentLogic != null)
                {
                    string htmlName = WebUtility.HtmlEncode(componentLogic.name);
                    string htmlIcon = WebUtility.HtmlEncode(componentLogic.icon);
                    // The shortcut's uid is resolved against the global component list of the
                    // plugin host, and the stored value is pushed into that component.
                    Component c = ILogicPlugin.PlugIn.globalComponentList.searchUID(componentLogic.uid);
                    if (c != null)
                    {
                        c.updateValue(componentLogic.valueToSet);
                        this.EVEdebug(c +" value updated to: " + componentLogic.valueToSet.ToString(), this);
                        // The page reads On only when the stored value is exactly "true", so "1"
                        // or "True" shows Off. Favicon and touch-icon links point at the icon file
                        // relative to the plugin folder.
                        return getCommandHtmlPage(htmlName + " to " + (componentLogic.valueToSet == "true" ? "On" : "Off"), "<LINK REL='SHORTCUT ICON' HREF='../plugins/commandshortcut/" + htmlIcon + "' /><link rel='apple-touch-icon' HREF='../plugins/commandshortcut/" + htmlIcon + "' />", htmlName + " has been set to " + (componentLogic.valueToSet == "true" ? "On" : "Off"));
                    }
                    else
                    {
                        // The same page is shown when the component is gone, but the text reports
                        // that nothing was set.
                        return getCommandHtmlPage(htmlName + " to " + (componentLogic.valueToSet == "true" ? "On" : "Off"), "<LINK REL='SHORTCUT ICON' HREF='../plugins/commandshortcut/" + htmlIcon + "' /><link rel='apple-touch-icon' HREF='../plugins/commandshortcut/" + htmlIcon + "' />", htmlName + " has NOT been set to " + (componentLogic.valueToSet == "true" ? "On" : "Off") + ", cannot find the corrisponding component");
                    }
                }
                else
                {
                    return getCommandHtmlPage("EVE COMMAND SHORTCUT PLUGIN", "", "Cannot find link");
                }
            }

            // Deletes by id and answers with a small JSON status: ok when a row was removed,
            // record not found when none matched, and error on exception.
            if (action.Trim().ToLower() == "del")
            {
                string delQuery = "DELETE FROM command_shortcuts WHERE id=@id";
                try
                {
                    IDbCommand dbcmd = sqliteConnection.CreateCommand();
                    dbcmd.CommandText = delQuery;
                    addParameter(dbcmd, "@id", signalId ?? "");
                    int rowCount = dbcmd.ExecuteNonQuery();
                    if (rowCount > 0)
                        return "{\"cmd\":\"ok\"}";
                    else
                        return "{\"cmd\":\"record not found\"}";
                }
                catch (Exception er)
                {
                    this.EVEdebug("error executing query: " + delQuery + " " + er.Message, this);
                    return "{\"cmd\":\"error\"}";
                }
            }

            // Lists the icon folder as JSON. Each path is cut to start at the img/icons segment,
            // and then every directory separator in the whole string becomes '*', e.g.
            // ".../img/icons/lamp.png" on Linux becomes "img*icons*lamp.png". Directory.GetFiles
            // runs outside any try block.
            if (action.Trim().ToLower() == "ico")
            {
                StringBuilder icoJson = new StringBuilder("");
                string iconPath = Path.Combine(configFileFolder, "img", "icons");
                string[] fileEntries = Directory.GetFiles(iconPath);

                icoJson.Append("{\"icons\":[");

                bool first = true;
                foreach (string fileName in fileEntries)
                {
                    if (first)
                        first = false;
                    else
                        icoJson.Append(",");

                    icoJson.Append("{\"path\":\"" + fileName.Substring(fileName.IndexOf("img" + Path.DirectorySeparatorChar + "icons" + Path.DirectorySeparatorChar)) + "\"}");
                }
                icoJson.Append("]}");

                return icoJson.ToString().Replace(Path.DirectorySeparatorChar + "", "*");
            }


            // Only all and single set a query; any other action reaches the execution below with
            // an empty query string.
            string selectQuery = "";

            if (action.Trim().ToLower() == "all")
            {
                selectQuery = "SELECT id, uid, name, parameterName, link, value_to_set, icon FROM command_shortcuts";
            }

            if (action.Trim().ToLower() == "single")
            {
                selectQuery = "SELECT id, uid, name, parameterName, link, value_to_set, icon FROM command_shortcuts WHERE id=@id";
            }

            StringBuilder componentLogicsJson = new StringBuilder("");
            try
            {
                IDbCommand dbcmd = sqliteConnection.CreateCommand();
                dbcmd.CommandText = selectQuery;
                if (action.Trim().ToLower() == "single")
                    addParameter(dbcmd, "@id", signalId ?? "");
                IDataReader reader = dbcmd.ExecuteReader();
                componentLogicsJson.Append("{\"componentLogics\":[");
                bool first = true;
                while (reader.Read())
                {
                    if (first)
                        first = false;
                    else
                        componentLogicsJson.Append(",");

                    // The JSON is assembled by hand. id is appended bare as a number, while the
                    // text columns go through JsonConvert.ToString, which quotes and escapes them.
                    componentLogicsJson.Append("{\"id\":" + reader["id"] + ",\"uid\":" + JsonConvert.ToString(reader["uid"]) + ",\"name\":" + JsonConvert.ToString(reader["name"]) + ",\"parameterName\":" + JsonConvert.ToString(reader["parameterName"]) + ",\"link\":" + JsonConvert.ToString(reader["link"]) + ",\"valueToSet\":" + JsonConvert.ToString(reader["value_to_set"]) + ",\"icon\":" + JsonConvert.ToString(reader["icon"]) + "}");
                }
                reader.Close();
                componentLogicsJson.Append("]}");
            }
            catch (Exception er)
            {
                this.EVEdebug("error executing query: " + selectQuery + " " + er.Message, this);
                // On failure the caller still gets the expected shape, with an empty list.
                componentLogicsJson = new StringBuilder("{\"componentLogics\":[]}");
            }
            return componentLogicsJson.ToString();
        }

    }

    /// <summary>
    /// A component with one input and one output whose value starts as false; its originalUID is
    /// the plugin name, a dot and "PluginOnOff".
    /// </summary>
    class PluginOnOff : Component
    {
        public override int init(PlugIn p)
        {
            this.plugin = p;
            this.value = false;
            setComponentInitVar();
            this.name = "PluginOnOff";
            this.setOriginalUID();
            addInput("0", "0", "", "IN1");
            addOutput("0", "0", "", "OUT1");
            return 1;
        }

        public override string setOriginalUID()
        {
            string localOriginalUID = plugin.name + "." + name;
            this.originalUID = localOriginalUID;
            return localOriginalUID;
        }

        /// <summary>
        /// Pushes the new value to the first output and keeps its string form, so value changes
        /// from the initial bool to text after the first update.
        /// </summary>
        public override void updateValue(Object newValue)
        {
            outputs[0].setValue(newValue);
            this.value = newValue.ToString();
        }

    }

}
