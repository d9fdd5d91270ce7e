/*
 * Logs value changes of logic components into a local SQLite table and returns that history as
 * JSON for a uid and a day range. The plugin class builds a base component plus an on/off switch
 * with the fixed uid GraphBuilderProPluginOnOff, then calls start() so the JSON configuration is
 * read from config.cfg before any update arrives. Each later update reaches
 * updateComponentFromLogic, which either flips the enabled status (switch) or, when enabled, reads
 * the newest stored value, applies any per-uid threshold and inserts one or two rows. The
 * configuration object, the single connection and the config folder are shared by all these
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Text;
using Logic.Components.EVE;
using ILogicPlugin;
using Mono.Data.Sqlite;
using System.Reflection;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace GraphBuilderPro_Plugin {
	/// <summary>
	/// Component that persists updates of other components; start() must run before
	/// updateComponentFromLogic, because the switch branch writes pluginConfig.pluginStatus without
	/// a null check.
	/// </summary>
	public class GraphBuilderPro_Base : EVESuperBase {

		public int parameterID = -1;
		public bool firstRequest = true;
		private String configFileFolder;
		private String sqliteDbFile;
		/// <summary>
		/// Null when creation or opening failed; CreateCommand then throws inside each query
		/// method's try, so failures show up as debug messages and null, false or empty results.
		/// </summary>
		private SqliteConnection sqliteConnection;
		/// <summary>
		/// Replaced wholesale on each start() and updateInfo call; status and thresholds are read
		/// from it on every update.
		/// </summary>
		private PluginConfig pluginConfig;

		public GraphBuilderPro_Base() { 			
			name = "GraphBuilderPro_Base";			
			basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			// Folder beside the entry assembly that holds both config.cfg and the database file.
			configFileFolder = Path.Combine(basePath, "plugins", "graphbuilderpro");
			if (!Directory.Exists(configFileFolder)) Directory.CreateDirectory(configFileFolder);
			sqliteDbFile = Path.Combine(configFileFolder, "statspro.sqlite");
			// Opening here means the table exists before any update or getData call.
			sqliteConnection = getSqliteConnection();
		}

		public override void setComponentInitVar() {
			base.setComponentInitVar();

			this.type = "Base";
			this.name = "GraphBuilderPro_Base";
			this.company = "JALROVEX";
			this.originalUID = "GraphBuilderPro_Base";
		}

		public override int start() {
			// loadPluginConfig never returns null or empty text, falling back to a default with
			// pluginStatus disabled, so the first run still has something to deserialize.
			this.pluginConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<PluginConfig>(loadPluginConfig());			
			return 0;
		}

		public override void EVEConnected(object s = null, EventArgs e = null) {						 									 					
			EVEdebug("GraphBuilderPro plugin Started", this);
			if (sqliteConnection == null) EVEdebug("Error creating SQLite connection", this);						
			if (pluginConfig != null) EVEdebug("Configuration loaded",this);
			else EVEdebug("Configuration not found", this);
		}

		public override void addedComponentFromLogic(Component c) {
		}

		public override void updateComponentFromLogic(Component c) {
			// Any switch value other than true or false leaves the status unchanged but still
			// rewrites the file through updateInfo.
			if (c.uid == "GraphBuilderProPluginOnOff") {
				if (c.value.ToString().ToLower() == "true") {
					pluginConfig.pluginStatus = "enabled";
				}
				if (c.value.ToString().ToLower() == "false") {
					pluginConfig.pluginStatus = "disabled";
				}
				updateInfo(Newtonsoft.Json.JsonConvert.SerializeObject(this.pluginConfig));
			}
			else {
				// Recording happens only when the status text is enabled, compared
				// case-insensitively; a missing config or status counts as disabled.
				if (pluginConfig == null || pluginConfig.pluginStatus == null || pluginConfig.pluginStatus.ToLower() != "enabled") {
					return;
				}

				//ignore empty or not defined components statuses
				if (c.value == null || c.value.ToString().Trim().Length == 0 || c.value.ToString().Trim().ToLower() == "n.d.") {
					return;
				}

				string compType = c.name;
				StringBuilder compInsertQuery = new System.Text.StringBuilder("INSERT INTO components_stats (uid, name, parameterName, value, change_time) VALUES (");
				String dateFormat = "yyyy'-'MM'-'dd HH':'mm':'ss";
				DateTime today = DateTime.Now;
				// getLastValue gives "0" for a uid with no rows and null only when the query
				// failed, so a first value is still recorded while a database error drops the
				// update.
				string lastComponentValue = getLastValue(c.uid, c.name);		
				if (lastComponentValue == null) {
					return;
				}

				//if we have a ComponentThreshold for this component we can eventually skip the update
				foreach (ComponentThreshold componentThreshold in pluginConfig.componentThresholds) {
					// Matching is case-insensitive on uid; if several entries match, each must
					// pass, and any one failing check drops the update.
					if (c.uid.ToLower() == componentThreshold.uid.ToLower()) {						
						if (!isNewValueOk(lastComponentValue, c.value.ToString(), componentThreshold.threshold)) {
							return;
						}
					}
				}

				Dictionary<string, object> insertParameters = new Dictionary<string, object>();
				insertParameters["@uid"] = c.uid;
				insertParameters["@name"] = c.name;
				insertParameters["@parameterName"] = c.parameterName;
				// Gives a 19-character local-time string fitting the CHAR(19) change_time column,
				// which getData later compares through strftime('%s').
				insertParameters["@changeTime"] = today.ToString(dateFormat);

				// The branch is chosen by the component's name, compared case-insensitively; any
				// name other than these four builds no query.
				switch (compType.ToLower()) {
					case "eveslider":
						// Sliders get two rows sharing one timestamp, the previous stored value
						// then the new one, so the series holds the level on both sides of the
						// change. The new value keeps only digits, '.' and '-', e.g. "42 %"
						// becomes "42".
						insertParameters["@lastValue"] = lastComponentValue;
						insertParameters["@newValue"] = Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim();
						compInsertQuery.Append("@uid,");
						compInsertQuery.Append("@name,");
						compInsertQuery.Append("@parameterName,");
						compInsertQuery.Append("@lastValue,");
						compInsertQuery.Append("@changeTime),(");
						compInsertQuery.Append("@uid,");
						compInsertQuery.Append("@name,");
						compInsertQuery.Append("@parameterName,");						
						compInsertQuery.Append("@newValue,");
						compInsertQuery.Append("@changeTime);");
						break;
					case "eveswitch":
						compInsertQuery.Append("@uid,");
						compInsertQuery.Append("@name,");
						compInsertQuery.Append("@parameterName,");
						// Switch states are written as '100' or '0' literals, two rows like
						// sliders; getLastValue maps stored '100' back to "true", which is what
						// this comparison expects.
						if (lastComponentValue == "true") {
							compInsertQuery.Append("'100',"); 
						} else{
							compInsertQuery.Append("'0',");
						}
						compInsertQuery.Append("@changeTime),(");
						compInsertQuery.Append("@uid,");
						compInsertQuery.Append("@name,");
						compInsertQuery.Append("@parameterName,");
						if (c.value.ToString().ToLower() == "true") compInsertQuery.Append("'100',");
						else compInsertQuery.Append("'0',");
						compInsertQuery.Append("@changeTime);");
						break;
					case "evebyte":
						// Byte values get a single row with the same digit-only cleaning as
						// sliders.
						insertParameters["@newValue"] = Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim();
						compInsertQuery.Append("@uid,");
						compInsertQuery.Append("@name,");
						compInsertQuery.Append("@parameterName,");
						compInsertQuery.Append("@newValue,");
						compInsertQuery.Append("@changeTime);");				
						break;
					case "eveinfo":
						// Info values are stored as trimmed text with no numeric cleaning, in one
						// row.
						insertParameters["@newValue"] = c.value.ToString().Trim();
						compInsertQuery.Append("@uid,");
						compInsertQuery.Append("@name,");
						compInsertQuery.Append("@parameterName,");
						compInsertQuery.Append("@newValue,");
						compInsertQuery.Append("@changeTime)");						
						break;
					default:
						compInsertQuery = null;
						break;
				}
											
				// An unknown component name and an insert that fails or affects no rows both end
				// in the same debug message.
				if (compInsertQuery != null) {
					if (!executeInsertQuery(compInsertQuery.ToString(), insertParameters)) EVEdebug(c.uid + " component status " + c.value.ToString() + " not saved", this);					
				}
				else EVEdebug(c.uid + " component status " + c.value.ToString() + " not saved", this);
			}
		}

		/// <summary>
		/// Binds a named parameter, turning a null value into an empty string so this path never
		/// binds a database NULL.
		/// </summary>
		private static void addParameter(IDbCommand command, string parameterName, object parameterValue) {
			IDbDataParameter parameter = command.CreateParameter();
			parameter.ParameterName = parameterName;
			parameter.Value = parameterValue ?? "";
			command.Parameters.Add(parameter);
		}

		/// <summary>
		/// Returns true when at least one row was affected; the two-row slider and switch
		/// statements are a single call. Exceptions, including those from a null connection, are
		/// logged with the query text and give false.
		/// </summary>
		private bool executeInsertQuery(string insertQuery, Dictionary<string, object> insertParameters) {
			try {								
				IDbCommand cmnd = sqliteConnection.CreateCommand();
				cmnd.CommandText = insertQuery;
				foreach (KeyValuePair<string, object> insertParameter in insertParameters) {
					addParameter(cmnd, insertParameter.Key, insertParameter.Value);
				}
				if (cmnd.ExecuteNonQuery() > 0) return true;				
				else return false;
					
			} catch (Exception e) {
				EVEdebug("error executing query: " + insertQuery + " " + e.Message, this);
				return false;
			}		
		}

		/// <summary>
		/// Reads the value of the row with the highest id for the uid, the newest insert since id
		/// autoincrements; name only selects the switch mapping below.
		/// </summary>
		private string getLastValue(string uid, string name) {
			string q = "SELECT value FROM components_stats WHERE uid=@uid ORDER BY id DESC LIMIT 1";
			string val = "";
			try {
				IDbCommand cmnd = sqliteConnection.CreateCommand();
				cmnd.CommandText = q;
				addParameter(cmnd, "@uid", uid);
				IDataReader r = cmnd.ExecuteReader();
				while (r.Read()) {					
					val = (string)r["value"];					
				}
				r.Close();	
				// No rows and an empty stored value both become "0".
				if (val == null || val == "")  val = "0";
				
			} catch (Exception e) {
				EVEdebug("error executing query: " + q + " " + e.Message, this);
				return null;
			}

			// Only '100' maps to "true", so a uid with no history ("0") reads as false.
			if (name.ToLower() == "eveswitch") {
				if (val == "100") {
					val = "true";
				}
				else {
					val = "false";
				}
			}
			return val;
		}

		/// <summary>
		/// When the text starts with an opening brace followed by a backslash and a quote, every
		/// backslash-quote pair is turned into a plain quote before parsing.
		/// </summary>
		public override string updateInfo(string json) {
			EVEdebug("Save new configuration", this);
			if (json.StartsWith("{\\\""))
				json = json.Replace("\\\"","\"");
			this.pluginConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<PluginConfig>(json);
			// The switch is pushed to match the status only when it disagrees, so a switch already
			// in agreement is left untouched.
			if (pluginConfig.pluginStatus == "disabled") {				
				Component plugOnOffC = PlugIn.globalComponentList.searchUID("GraphBuilderProPluginOnOff");
				if (plugOnOffC.value.ToString().ToLower() == "true") { 
					plugOnOffC.updateValue("false"); 
				}				
			}
			else {
				Component plugOnOffC = PlugIn.globalComponentList.searchUID("GraphBuilderProPluginOnOff");
				if (plugOnOffC.value.ToString().ToLower() == "false") { 
					plugOnOffC.updateValue("true"); 
				}
			}

			// The file receives the unescaped text, then the object is parsed again from that same
			// text.
			savePluginConfig(json);
			this.pluginConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<PluginConfig>(json);
			return "";
		}

		/// <summary>
		/// Both branches open the same connection string and make sure components_stats exists; a
		/// new file gets a plain CREATE TABLE, an existing one CREATE TABLE IF NOT EXISTS. Any
		/// failure closes a half-opened connection and returns null.
		/// </summary>
		public SqliteConnection getSqliteConnection() {
			SqliteConnection conn = null;
			if (!File.Exists(sqliteDbFile)) {				
				try {
					SqliteConnection.CreateFile(sqliteDbFile);
					conn = new SqliteConnection("URI=file:" + sqliteDbFile + ",version=3,busy_timeout=3000");
					conn.Open();
					// The autoincrement id gives insertion order, which getLastValue relies on;
					// values are kept as text.
					string q = "CREATE TABLE components_stats (id INTEGER PRIMARY KEY AUTOINCREMENT,uid VARCHAR(30), name VARCHAR(60), parameterName VARCHAR(60), value VARCHAR(20), change_time CHAR(19))";
					IDbCommand cmnd = conn.CreateCommand();
					cmnd.CommandText = q;
					cmnd.ExecuteNonQuery();	
				} catch (Exception e) {				
					if (conn != null) conn.Close();
					conn = null;
					EVEdebug("error creating Sqlite database: " + e.Message, this);
				}
			}
			else {				
				try {
					conn = new SqliteConnection("URI=file:" + sqliteDbFile + ",version=3,busy_timeout=3000");					
					conn.Open();
					string q = "CREATE TABLE IF NOT EXISTS components_stats (id INTEGER PRIMARY KEY AUTOINCREMENT,uid VARCHAR(30), name VARCHAR(60), parameterName VARCHAR(60), value VARCHAR(20), change_time CHAR(19))";
					IDbCommand cmnd = conn.CreateCommand();
					cmnd.CommandText = q;
					cmnd.ExecuteNonQuery();	
				} catch (Exception e) {				
					if (conn != null) conn.Close();
					conn = null;
					EVEdebug("error connecting to Sqlite database: " + e.Message, this);
				}
				
			}
			return conn;		
		}

		/// <summary>
		/// Overwrites config.cfg with the given text, creating the folder and file first when
		/// missing.
		/// </summary>
		public void savePluginConfig(String lConfig) {
			if (!Directory.Exists(configFileFolder)) Directory.CreateDirectory(configFileFolder);
			if (!File.Exists(Path.Combine(configFileFolder, "config.cfg"))) {
				FileStream fs = File.Create(Path.Combine(configFileFolder, "config.cfg"));
				fs.Dispose();
			}
			File.WriteAllText(Path.Combine(configFileFolder, "config.cfg"), lConfig);
		}

		/// <summary>
		/// Returns the raw file text, or the built-in default when the file is absent or empty; an
		/// absent file is also created holding that default.
		/// </summary>
		private String loadPluginConfig() {
			String cfg = "{\"error\":0,\"description\":\"GraphBuilderPro\",\"pluginStatus\":\"disabled\",\"chartNumber\":\"3\",\"componentThresholds\":[]}";
			if (File.Exists(Path.Combine(configFileFolder, "config.cfg"))) {
				cfg = File.ReadAllText(Path.Combine(configFileFolder, "config.cfg"));
				if (cfg == null || cfg == "") cfg = "{\"error\":0,\"description\":\"GraphBuilderPro\",\"pluginStatus\":\"disabled\",\"chartNumber\":\"3\",\"componentThresholds\":[]}";
			}
			else {
				//create default configuration file if not exists
				savePluginConfig(cfg);
			}
			return cfg;
		}
	
		/// <summary>
		/// Returns the stored JSON text rather than serializing pluginConfig.
		/// </summary>
		public override string getInfo() {		
			return loadPluginConfig();
		}

		/// <summary>
		/// Expects URL-escaped text of at least three '|'-separated fields, uid|fromDate|toDate;
		/// fewer fields throw before the try below. The form chartNumber|N|... stores N as the
		/// chart count and returns a save status instead of data.
		/// </summary>
		public override string getData(string parameters) {
			string queryParameters = Uri.UnescapeDataString(parameters);
			string[] queryParams = queryParameters.Split('|');
			string uid = queryParams[0];
			string fromDate = queryParams[1];
			string toDate = queryParams[2];

			if (queryParams[0] == "chartNumber") {
				if (queryParams[1] != null && queryParams[1] != "") {
					this.pluginConfig.chartNumber = queryParams[1];
					updateInfo(Newtonsoft.Json.JsonConvert.SerializeObject(this.pluginConfig));
					return "{\"error\":0,\"description\":\"GraphBuilder\",\"saveStatus\":\"ok\"}";
				}
				else return "{\"error\":0,\"description\":\"GraphBuilder\",\"saveStatus\":\"ko\"}";
				
			}


			StringBuilder sb = new System.Text.StringBuilder("");
			//exec query
			string q = "SELECT uid, name, parameterName, value, change_time FROM components_stats WHERE uid = @uid AND strftime('%s', change_time) BETWEEN strftime('%s', @fromTime) AND strftime('%s', @toTime)";							
				try {
					IDbCommand cmnd = sqliteConnection.CreateCommand();
					cmnd.CommandText = q;
					addParameter(cmnd, "@uid", uid);
					addParameter(cmnd, "@fromTime", fromDate + " 00:00:00");
					addParameter(cmnd, "@toTime", toDate + " 23:59:00");
					IDataReader r = cmnd.ExecuteReader();
					sb.Append("{\"stats\":[");
					bool first = true;
					while (r.Read()) {
						if (first) first = false;
						else sb.Append(",");
						// Each field is quoted and escaped by JsonConvert.ToString, so every
						// value, numeric or not, is emitted as a JSON string.
						sb.Append("{\"uid\":" + Newtonsoft.Json.JsonConvert.ToString(r["uid"].ToString()) + ",\"name\":" + Newtonsoft.Json.JsonConvert.ToString(r["name"].ToString()) + ",\"parameterName\":" + Newtonsoft.Json.JsonConvert.ToString(r["parameterName"].ToString()) + ",\"value\":" + Newtonsoft.Json.JsonConvert.ToString(r["value"].ToString()) + ",\"change_time\":" + Newtonsoft.Json.JsonConvert.ToString(r["change_time"].ToString()) + "}");				
					}
					r.Close();
					sb.Append("]}");
				
				} catch (Exception e) {
					EVEdebug("error executing query: " + q + " " + e.Message, this);
					// On failure any partial output is discarded and an empty stats array is
					// returned.
					sb = new StringBuilder("{\"stats\":[]}");
				}
			return sb.ToString();
		}

		/*This method checks if a newValue component status is outside the ComponentThreshold
		  around the current value, so that the status is collected*/
		private bool isNewValueOk(string currentValue, string newValue, string userThreshold) {
			
			// All three inputs are reduced to digits, '.' and '-'; in a culture whose decimal
			// separator is a comma, dots then become commas so float.TryParse under the current
			// culture reads them.
			string myDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
	
			string cleanUserT = System.Text.RegularExpressions.Regex.Replace(userThreshold, "[^-.0-9]", "");
			 if (myDecimalSeparator == "." && cleanUserT.Contains(",")) cleanUserT = cleanUserT.Replace(",", ".");
			 if (myDecimalSeparator == "," && cleanUserT.Contains(".")) cleanUserT = cleanUserT.Replace(".", ",");
			float cleanUserF;
			bool userTParse = float.TryParse(cleanUserT, out cleanUserF);

			string cleanCurrent = System.Text.RegularExpressions.Regex.Replace(currentValue, "[^-.0-9]", "").Trim();
			if (myDecimalSeparator == "." && cleanCurrent.Contains(",")) cleanCurrent = cleanCurrent.Replace(",", ".");
			if (myDecimalSeparator == "," && cleanCurrent.Contains(".")) cleanCurrent = cleanCurrent.Replace(".", ",");
			float cleanCurrentF;
			bool currCParse = float.TryParse(cleanCurrent, out cleanCurrentF);

			string cleanNewV = System.Text.RegularExpressions.Regex.Replace(newValue, "[^-.0-9]", "").Trim();
			if (myDecimalSeparator == "." && cleanNewV.Contains(",")) cleanNewV = cleanNewV.Replace(",", ".");
			if (myDecimalSeparator == "," && cleanNewV.Contains(".")) cleanNewV = cleanNewV.Replace(".", ",");
			float cleanNewValueF;
			bool newCParse = float.TryParse(cleanNewV, out cleanNewValueF);
			
			// A value is accepted only if it lies at least the threshold away from the stored one:
			// with current 20 and threshold 0.5, new 20.3 is rejected while 20.6 or 19.4 is
			// accepted. If any input fails to parse, such as "true" stripping to an empty string,
			// the value is rejected.
			if (currCParse && newCParse && userTParse) {
				 if (cleanNewValueF >= cleanCurrentF + cleanUserF || cleanNewValueF <= cleanCurrentF - cleanUserF) {
					return true;
				} 
				return false;
				
			}						
			return false;			
		}
	
		/// <summary>
		/// Shape of config.cfg; field names match the JSON keys such as pluginStatus, chartNumber
		/// and componentThresholds.
		/// </summary>
		private class PluginConfig {
			public string error = null; /*unused*/
			public string description = null; /*unused*/
			public string pluginStatus = null;
			public string chartNumber = "3";
			public List<ComponentThreshold> componentThresholds = null;			
		}

		/// <summary>
		/// Per-uid entry; the recording path reads only uid and threshold, the threshold being text
		/// parsed by isNewValueOk.
		/// </summary>
		private class ComponentThreshold {
			public string uid = null;
			public string name = null;
			public string category = null;
			public string threshold = null;
		}
	}//GraphBuilderPro_Base 

	 /// <summary>
	 /// Switch component that mirrors each new value to its single output and keeps the value as
	 /// text.
	 /// </summary>
	 class PluginOnOff : Component {

        public override int init(PlugIn p) {
            plugin = p;
            value = false;
            setComponentInitVar();
            name = "PluginOnOff";
            // originalUID is built from the plugin name and PluginOnOff here, before newComponent
            // overwrites name.
            setOriginalUID();

            addInput("0", "0", "", "IN1", "", null);
            addOutput("0", "0", "", "OUT1", "", null);

            return 1;
        }

		public override string setOriginalUID() {
            string a = plugin.name + "." + name;
            originalUID = a;
            return a;
        }

        public override void updateValue(object newValue) {
            outputs[0].setValue(newValue);
            value = newValue.ToString();
        }
   }//PluginOnOff
 

	

	public class GraphBuilderPro_Plugin : PlugIn {

		 /// <summary>
		 /// Class names are matched case-insensitively against the two known components; anything
		 /// else returns null. A missing uid is replaced by a new GUID, and init runs before name,
		 /// uid, parameters and class are overwritten with the caller's values.
		 /// </summary>
		 public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "") {
            Component c = null;
			if (componentUID == null || componentUID == "")
                componentUID = Guid.NewGuid().ToString();

            componentClass = componentClass.ToUpper();
            switch (componentClass) {
			case "GRAPHBUILDERPRO_BASE":
				c = new GraphBuilderPro_Base();
				break;
				case "PLUGIN_ONOFF":
				c = new PluginOnOff();
				break;
            }
            if (c != null) {
                c.init(this);
                c.parameters = par;
                c.plugin = this;
                c.name = componentName;
                c.uid = componentUID;
                c.cclass = componentClass;
            }
            return c;
        }

		public override string Setup(out ComponentList comp)   {
            UID = "GraphBuilderPro Plugin";
            this.name = "GraphBuilderPro Plugin";

            Component bs = newComponent("GraphBuilderPro_Base", null, "GraphBuilderPro_Base");
            componentList.Add(bs);

            // The fixed uid GraphBuilderProPluginOnOff is what updateComponentFromLogic and
            // updateInfo look for; the switch is registered only as a subcomponent of the base.
            Component plugOnOff = newComponent("Plugin_OnOff", "GraphBuilderProPluginOnOff", "EVESwitch");
            plugOnOff.parameterName = "GraphBuilderProPluginOnOff";  
            bs.subComponents.Add(plugOnOff);          

            comp = componentList;
			// Loads the configuration so it is in place before updates reach the base component.
			bs.start();		
            return@"
            <Plugin>
              <FirstName status=""required"">Jim</FirstName>
              <LastName status=""required"">Smith</LastName>
            </Plugin>
            ";
        }
	
		  public override int Init() {
			  UID = "GraphBuilderPro Plugin";
			  this.name = "GraphBuilderPro Plugin";
			return 0;
		}

		public override int Execute() {       
			return 0;
		}
	
		public override int Term() {       
			return 0;
		}

		public override string GetXmlDescription() {
				string s = "<plugin title='GraphBuilderPro Plugin' v='0.0.1'>";
				s += "</plugin>";
			return (s);
		}

		
  }//GraphBuilderPro_Plugin
}//namespace GraphBuilderPro_Plugin
