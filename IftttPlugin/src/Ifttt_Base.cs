/*
 * Holds a list of if-then rules read from a JSON file and applies them whenever another
 * component's value changes. start must run first, because it sets the config folder and loads
 * pluginConfig that every other method uses. updateComponentFromLogic checks the changed component
 * against each rule with the same uid and, on a match, sets the target component's value at once
 * or after a delay. updateInfo replaces the rules from incoming JSON, keeps the on/off switch
 * component in step with the status and writes the JSON to disk. getInfo reads that file back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using ILogicPlugin;
using Logic.Components.EVE;
using Newtonsoft.Json;

namespace Ifttt_Plugin {

	public class Ifttt_Base : EVESuperBase {
		public int parameterID = -1;
		public bool firstRequest = true;

		string configFileFolder;

		PluginConfig pluginConfig;

		public override void setComponentInitVar() {
			base.setComponentInitVar();
			type = "Base";
			name = "Ifttt_Base";
			company = "JALROVEX";
			originalUID = "Ifttt_Base";
		}


		public override int start() {

			basePath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			configFileFolder = System.IO.Path.Combine(basePath, "plugins", "simplelogic");
			// configFileFolder must be set before this call, since loadPluginConfig builds its
			// file path from it.
			pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(loadPluginConfig());

			return 0;
		}



		public override void EVEConnected(object s = null, EventArgs e = null) {
			EVEdebug("Simple Logic plugin Started", this);

			if (pluginConfig != null)
				EVEdebug("Configuration loaded", this);
			else
				EVEdebug("Configuration not found", this);
		}



		public override void addedComponentFromLogic(Component c) {

		}


		public override void updateComponentFromLogic(ILogicPlugin.Component c) {
			// The on/off switch only changes the status, then goes through updateInfo so the new
			// status is saved and pluginConfig is rebuilt from the serialized copy.
			if (c.uid == "SimpleLogicPluginOnOff") {
				if (c.value.ToString().ToLower() == "true") {
					pluginConfig.pluginStatus = "enabled";
				}
				if (c.value.ToString().ToLower() == "false") {
					pluginConfig.pluginStatus = "disabled";
				}
				updateInfo(JsonConvert.SerializeObject(pluginConfig));
			}


			// Rules run only when a config is loaded, its status is not "disabled" in any casing
			// (a null status counts as enabled), and a rule list exists.
			if (!(pluginConfig != null && (pluginConfig.pluginStatus ?? "").ToLower() != "disabled" && pluginConfig.response != null))
				return;

			// Values containing "n.d." in any casing never trigger a rule.
			if (c.value.ToString().ToLower().Contains("n.d."))
				return;

			foreach (IftttComponent ir in pluginConfig.response) {
				if (c.uid == ir.uid) {
					// The first character of a rule value is the operator and the rest is the
					// operand, so ">25" gives op ">" and value "25".
					string op = ir.value.Substring(0, 1);
					string value = ir.value.Substring(1).ToLower().Trim();
					ThenComponent tc = ir.thenComponent;

					Component target = PlugIn.globalComponentList.searchUID(tc.uid);
					if (target == null)
						continue;

					string newValue = tc.newValue.ToLower().Trim();

					// Switch rules may say on/off; these become true/false to match the lowercased
					// boolean text of a switch value.
					if (ir.category.ToLower() == "eveswitch" && value == "on")
						value = "true";
					if (ir.category.ToLower() == "eveswitch" && value == "off")
						value = "false";

					if (tc.category.ToLower() == "eveswitch" && newValue == "on")
						newValue = "true";
					if (tc.category.ToLower() == "eveswitch" && newValue == "off")
						newValue = "false";


					float read;
					switch (op) {
						case "=":
							// Switches compare text, so "True" matches "true"; everything else
							// compares as a number.
							if (c.name.ToLower() == "eveswitch" || ir.category.ToLower() == "eveswitch") {
								if (c.value.ToString().ToLower() != value)
									continue;
							} else {
								// All characters except digits, '-' and '.' are stripped, so "21.5
								// °C" parses as 21.5 with '.' as the decimal point. A value that
								// fails to parse skips the rule.
								if (!float.TryParse(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out read) || read != float.Parse(value, System.Globalization.CultureInfo.InvariantCulture))
									continue;
							}

							break;
						case ">":
							if (!float.TryParse(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out read) || read <= float.Parse(value, System.Globalization.CultureInfo.InvariantCulture))
								continue;
							break;
						case "<":
							if (!float.TryParse(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out read) || read >= float.Parse(value, System.Globalization.CultureInfo.InvariantCulture))
								continue;
							break;
						// Any other first character sets no condition, so the action runs on every
						// update of that uid.
						default:
							break;
					}

					EVEdebug(c.parameterName + " initializing ifttt logic for value " + op + " " + value, this);

					// Zero minutes sets the value now. Otherwise any pending timer on the target
					// is stopped and the value is scheduled in milliseconds, so 5 minutes gives
					// 300000.
					if (tc.minutes == 0) {
						target.updateValue(newValue);
						EVEdebug(tc.name + " value set to " + newValue, this);
					} else {
						target.stopTimer(this);
						target.updateValue(newValue, this, tc.minutes * 60000);
						EVEdebug(tc.name + " timer started, value " + newValue + " will be set in " + tc.minutes + " minutes", this);
					}

				}
			}


		}


		public override string updateInfo(string json) {
			EVEdebug("Save new configuration", this);
			// Input that starts with {\" has its escaped quotes turned back into plain quotes
			// before it is parsed.
			if (json.StartsWith("{\\\""))
				json = json.Replace("\\\"","\"");
			pluginConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<Ifttt_Base.PluginConfig>(json);

			// Disabling stops this component's timers. The switch is flipped, and its change sent,
			// only when its current value disagrees with the status.
			if (pluginConfig.pluginStatus == "disabled") {
				stopAllTimers(this);

				//Reset eveswitch
				ILogicPlugin.Component compOnOff = PlugIn.globalComponentList.searchUID("SimpleLogicPluginOnOff");
				if (compOnOff.value.ToString().ToLower() == "true") {
					compOnOff.updateValue("false");
					compOnOff.sendChange("componentChanged", compOnOff);
				}
			} else {
				//Reset eveswitch
				ILogicPlugin.Component compOnOff = PlugIn.globalComponentList.searchUID("SimpleLogicPluginOnOff");
				if (compOnOff.value.ToString().ToLower() == "false") {
					compOnOff.updateValue("true");
					compOnOff.sendChange("componentChanged", compOnOff);
				}
			}

			// The JSON text itself is saved, after unescaping, rather than a re-serialized
			// pluginConfig.
			savePluginConfig(json);

			return "";
		}

		public void savePluginConfig(string lConfig) {
			if (!System.IO.Directory.Exists(configFileFolder))
				System.IO.Directory.CreateDirectory(configFileFolder);

			if (!File.Exists(System.IO.Path.Combine(configFileFolder, "config.cfg"))) {
				var fs = File.Create(System.IO.Path.Combine(configFileFolder, "config.cfg"));
				fs.Dispose();
			}

			File.WriteAllText(System.IO.Path.Combine(configFileFolder, "config.cfg"), lConfig);
		}

		private string loadPluginConfig() {
			// The default is a disabled config with an empty rule list. It is used when the file
			// is empty, and it is written to disk when the file is missing.
			string jsonString = "{\"error\":0,\"description\":\"Ifttt_Plugin\",\"pluginStatus\":\"disabled\",\"response\":[]}";

			if (File.Exists(System.IO.Path.Combine(configFileFolder, "config.cfg"))) {
				jsonString = File.ReadAllText(System.IO.Path.Combine(configFileFolder, "config.cfg"));
				if (jsonString == null || jsonString == "")
					jsonString = "{\"error\":0,\"description\":\"Ifttt_Plugin\",\"pluginStatus\":\"disabled\",\"response\":[]}";
			} else {
				savePluginConfig(jsonString);
			}

			return jsonString;
		}



		public override string getInfo() {
			// Returns what is on disk, not the in-memory pluginConfig.
			return loadPluginConfig();
		}


		public override string getData(string parameters) {
			return "";
		}


		#region classes

		/// <summary>
		/// The action of a rule: the target uid, the value to set and the delay in minutes, where 0
		/// means at once.
		/// </summary>
		private class ThenComponent {
			public string uid = null;
			public string name = null;
			public string category = null;
			public string newValue = null;
			public int minutes = 0;
		}

		/// <summary>
		/// The condition of a rule: the watched uid, its category, and value as operator plus
		/// operand.
		/// </summary>
		private class IftttComponent {
			public string uid = null;
			public string name = null;
			public string category = null;
			public string value = null;

			public ThenComponent thenComponent = null;
		}

		/// <summary>
		/// Mirrors the JSON layout of the config file; response holds the rules.
		/// </summary>
		private class PluginConfig {
			public string error = null;
			public string description = null;
			public string pluginStatus = null;
			public List<IftttComponent> response = null;
		}

		#endregion

	}

}
