using System;


using System.IO;

using System.Reflection;


using ILogicPlugin;

using Logic.Components.EVE;




using System.Collections.Generic;

using Microsoft.CSharp;

using System.CodeDom.Compiler;

using AdvancedLogicPlugin;

using Newtonsoft.Json;

namespace AdvancedLogic_Plugin
{
    public class AdvancedLogic_Base : Logic.Components.EVE.EVESuperBase
    {
        public int parameterID = -1;
        public bool firstRequest = true;

        /// <summary>
        /// Set by start to basePath/plugins/advancedlogic and holds config.cfg, so loadPluginConfig
        /// and savePluginConfig rely on start having run first.
        /// </summary>
        private String configFileFolder;

        /// <summary>
        /// The tmp subfolder of configFileFolder; getData points the compiler's temp files here and
        /// asks for them to be kept.
        /// </summary>
        private String userGeneratedDllFolder;

        /// <summary>
        /// Filled with Script objects by the run command; updateComponentFromLogic casts each entry
        /// back to Script, so only Script values belong here. Each run adds another entry, even for
        /// a name already present.
        /// </summary>
        private List<Object> scriptInstances = new List<Object>();

        /// <summary>
        /// In-memory copy of config.cfg; it stays null until start runs and is replaced whole by
        /// updateInfo.
        /// </summary>
        private PluginConfig pluginConfig;


        /// <summary>
        /// One user script: name and code come from the getData command, and instance is set only
        /// for scripts started with run.
        /// </summary>
        private class Script
        {
            private string _name;
            private string _code;
            private object _instance;

            public string name
            {
                get { return this._name; }
                set { this._name = value; }
            }

            public string code
            {
                get { return this._code; }
                set { this._code = value; }
            }

            public object instance
            {
                get { return this._instance; }
                set { this._instance = value; }
            }

            public Script(string name, string code)
            {
                this.name = name;
                this.code = code;
            }
        }


        /// <summary>
        /// Shape of config.cfg as read and written by Json.NET; the field names match the keys of
        /// the default JSON in loadPluginConfig.
        /// </summary>
        private class PluginConfig
        {
            public string error = null;
            public string description = null;
            public string pluginStatus = null;
            public List<Script> scripts = null;
        }


        public override void setComponentInitVar()
        {
            base.setComponentInitVar();

            type = "Base";
            name = "AdvancedLogic_Base";
            company = "JALROVEX";

            originalUID = "AdvancedLogic_Base";

        }

        /// <summary>
        /// configFileFolder must be set before loadPluginConfig reads from it, so the order of
        /// these assignments matters.
        /// </summary>
        public override int start()
        {
            name = "AdvancedLogic_Base";

            basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            configFileFolder = Path.Combine(this.basePath, "plugins", "advancedlogic");

            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(loadPluginConfig());
            // JSON with scripts null or absent leaves the list null; an empty list lets the save
            // command call Add directly.
            if (pluginConfig.scripts == null) pluginConfig.scripts = new List<Script>();

            // Created here when missing, so the compile commands in getData can write their temp
            // files into it.
            userGeneratedDllFolder = Path.Combine(this.configFileFolder, "tmp");

            if (!Directory.Exists(this.userGeneratedDllFolder))
                Directory.CreateDirectory(this.userGeneratedDllFolder);
            return 0;
        }

        /// <summary>
        /// Only reports whether start produced a configuration.
        /// </summary>
        public override void EVEConnected(object s = null, EventArgs e = null)
        {
            EVEdebug("AdavncedLogic plugin Started", this);

            if (pluginConfig != null) {
                EVEdebug("Configuration loaded", this);
            } else {
                EVEdebug("Configuration not found", this);
            }
        }

        public override void addedComponentFromLogic(Component component)
        {
        }

        /// <summary>
        /// The switch with uid AdvancedLogicPluginOnOff sets pluginStatus and saves it; a value
        /// other than true or false, compared case-insensitively, leaves the status unchanged but
        /// still rewrites the file.
        /// </summary>
        public override void updateComponentFromLogic(Component c)
        {
            if (c.uid == "AdvancedLogicPluginOnOff") {
                if (c.value.ToString().ToLower() == "true") {
                    this.pluginConfig.pluginStatus = "enabled";
                }

                if (c.value.ToString().ToLower() == "false") {
                    this.pluginConfig.pluginStatus = "disabled";
                }

                this.savePluginConfig(JsonConvert.SerializeObject(this.pluginConfig));
            } else {
                // only executes if not disabled
                if (this.pluginConfig.pluginStatus == "disabled") {
                    // Only the exact text disabled stops scripts; a null or any other status lets
                    // them run.
                    return;
                }

                // Any change reported for another component runs runscript, with no arguments, on
                // each started script in the order they were started; the generated method takes
                // none.
                foreach (Script script in this.scriptInstances) {
                    RuntimeCodeCompiler.ExecuteInstanceMethod(script.instance, "runscript", null);
                }
            }
        }


        public override string updateInfo(string json)
        {
            EVEdebug("Save new configuration", this);

            // Posted text with escaped quotes is turned back into plain JSON, e.g. {\"a\":1}
            // becomes {"a":1}, before deserializing.
            if (json.StartsWith("{\\\""))
                json = json.Replace("\\\"","\"");

            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);

            // keep the on/off switch in sync with the configuration
            Component onOff = PlugIn.globalComponentList.searchUID("AdvancedLogicPluginOnOff");
            // The switch value may be a bool from PluginOnOff.init or a string from updateValue;
            // ToString().ToLower() maps both alike, e.g. bool false gives False, then false. Any
            // status other than disabled, null included, counts as on.
            if (pluginConfig.pluginStatus == "disabled") {
                if (onOff.value.ToString().ToLower() == "true") {
                    onOff.updateValue("false");
                }
            } else {
                if (onOff.value.ToString().ToLower() == "false") {
                    onOff.updateValue("true");
                }
            }

            savePluginConfig(JsonConvert.SerializeObject(this.pluginConfig));

            return "";
        }


        /// <summary>
        /// Replaces the whole of config.cfg with the given text, creating the folder and an empty
        /// file first when they do not exist.
        /// </summary>
        public void savePluginConfig(string lConfig)
        {
            if (!Directory.Exists(configFileFolder))
                Directory.CreateDirectory(configFileFolder);
            if (!File.Exists(Path.Combine(configFileFolder, "config.cfg"))) {
                FileStream fs = File.Create(Path.Combine(configFileFolder, "config.cfg"));
                fs.Dispose();
            }

            File.WriteAllText(Path.Combine(configFileFolder, "config.cfg"), lConfig);
        }


        /// <summary>
        /// Never returns empty text: a missing file is created holding the default, which has
        /// pluginStatus disabled and no scripts. An empty file yields the default without being
        /// rewritten.
        /// </summary>
        private string loadPluginConfig()
        {
            string config = "{\"error\":0,\"description\":\"AdvancedLogic_Plugin\",\"pluginStatus\":\"disabled\",\"scripts\":[]}";
            if (File.Exists(Path.Combine(configFileFolder, "config.cfg"))) {
                config = File.ReadAllText(Path.Combine(configFileFolder, "config.cfg"));
                if ((config == null) || (config == "")) config = "{\"error\":0,\"description\":\"AdvancedLogic_Plugin\",\"pluginStatus\":\"disabled\",\"scripts\":[]}";
            } else {
                savePluginConfig(config);
            }
            return config;
        }

        /// <summary>
        /// Returns the file contents as last saved rather than serializing pluginConfig.
        /// </summary>
        public override string getInfo()
        {
            return loadPluginConfig();
        }


        public override string getData(string parameters)
        {
            String par = Uri.UnescapeDataString(parameters);

            //--------------------------------------------------------
            // SERVER FUNCTIONS
            String[] arrPar = par.Split(new char[] { '|' }, 3);

            // Expects a URL-encoded command|name|code. Split keeps at most three parts, so a |
            // inside the code survives: save|a|x = b || c; yields save, a and x = b || c;. Fewer
            // than three parts makes arrPar[2] throw IndexOutOfRangeException.
            String commandType = arrPar[0];
            String scriptName  = arrPar[1];
            String scriptCode  = arrPar[2];

            // The user code becomes the body of
            // AdvancedLogic_Plugin.LogicServerScripting.runscript, the names that GetInstance and
            // updateComponentFromLogic rely on, so it must consist of statements rather than
            // members.
            var functionDefinitionHeader = "using System;";
            // The fragments are joined with a no-break space, which the C# compiler reads as
            // whitespace.
            functionDefinitionHeader += "\u00A0using ILogicPlugin;";
            functionDefinitionHeader += "\u00A0namespace AdvancedLogic_Plugin {";
            functionDefinitionHeader += "\u00A0public class LogicServerScripting {";
            functionDefinitionHeader += "\u00A0public void runscript() {";

            // Closes runscript, then the class, then the namespace.
            var functionDefinitionTail = "} } }";

            //--------------------------------------------------------
	        if(commandType == "compile") {
                // Escaped quotes from the request are unescaped so the string literals in the
                // script compile.
                String source = functionDefinitionHeader + scriptCode.Replace("\\\"","\"") + functionDefinitionTail;

                // Each command builds its own provider and parameters, so every compile yields a
                // separate in-memory assembly; ILogicPlugin.dll from the plugins folder is the
                // only reference added here.
                var providerOptions = new Dictionary<string, string> { { "CompilerVersion", "v4.0" } };
	            var provider = new CSharpCodeProvider(providerOptions);

	            var compilerParams = new CompilerParameters {
		            GenerateInMemory = true,
		            GenerateExecutable = false,
		            TempFiles = new TempFileCollection(this.userGeneratedDllFolder, keepFiles: true)
	            };

	            var runCode = new RuntimeCodeCompiler(provider, compilerParams);
	            runCode.AddReferencedAssembly(Path.Combine(this.basePath, "plugins", "ILogicPlugin.dll"));
	            string ret = runCode.CompileSource(source);

                // Escapes the result for a JSON string. Backslashes go first so later escapes are
                // not doubled: an error text Missing "x" followed by CR LF becomes Missing
                // \"x\"\r\n.
                ret = ret.Replace("\\","\\\\")
                    .Replace("\n","\\n")
                    .Replace("\r","\\r")
                    .Replace("\t","\\t")
                    .Replace("\"","\\\"");

                return "{\"result\":\"" + ret + "\"}";
            }

            //--------------------------------------------------------
	        if(commandType == "save") {
                String source = functionDefinitionHeader + scriptCode.Replace("\\\"","\"") + functionDefinitionTail;

                var providerOptions = new Dictionary<string, string> { { "CompilerVersion", "v4.0" } };
	            var provider = new CSharpCodeProvider(providerOptions);

	            var compilerParams = new CompilerParameters {
		            GenerateInMemory = true,
		            GenerateExecutable = false,
		            TempFiles = new TempFileCollection(this.userGeneratedDllFolder, keepFiles: true)
	            };

	            var runCode = new RuntimeCodeCompiler(provider, compilerParams);
	            runCode.AddReferencedAssembly(Path.Combine(this.basePath, "plugins", "ILogicPlugin.dll"));
	            string ret = runCode.CompileSource(source);

                ret = ret.Replace("\\","\\\\")
                    .Replace("\n","\\n")
                    .Replace("\r","\\r")
                    .Replace("\t","\\t")
                    .Replace("\"","\\\"");

                // A successful save stores the code as it was sent, before quote unescaping, and
                // does not start it; saving the same name twice adds a second entry.
                if (ret != "ok") return "{\"result\":\"" + ret + "\"}";

                // save the script
                Script script = new Script(scriptName, scriptCode);
                this.pluginConfig.scripts.Add(script);

                this.savePluginConfig(JsonConvert.SerializeObject(this.pluginConfig));

                return "{\"result\":\"script saved\"}";
            }

            //--------------------------------------------------------
	        if(commandType == "run") {
                String source = functionDefinitionHeader + scriptCode.Replace("\\\"","\"") + functionDefinitionTail;

                var providerOptions = new Dictionary<string, string> { { "CompilerVersion", "v4.0" } };
	            var provider = new CSharpCodeProvider(providerOptions);

	            var compilerParams = new CompilerParameters {
		            GenerateInMemory = true,
		            GenerateExecutable = false,
		            TempFiles = new TempFileCollection(this.userGeneratedDllFolder, keepFiles: true)
	            };

	            var runCode = new RuntimeCodeCompiler(provider, compilerParams);
	            runCode.AddReferencedAssembly(Path.Combine(this.basePath, "plugins", "ILogicPlugin.dll"));

	            string ret = runCode.CompileSource(source);
                ret = ret.Replace("\\","\\\\")
                    .Replace("\n","\\n")
                    .Replace("\r","\\r")
                    .Replace("\t","\\t")
                    .Replace("\"","\\\"");

                if (ret != "ok") {
                    return "{\"result\":\"" + ret + "\"}";
                } else {
        	        // Creates the wrapper class by its fixed full name; a null result means that
        	        // type was not found in the compiled assembly.
        	        var instance = runCode.GetInstance("AdvancedLogic_Plugin", "LogicServerScripting");
                    if (instance == null) return "{\"result\":\"error starting script\"}";

                    Script script = new Script(scriptName, scriptCode);
                    script.instance = instance;
                    // From here the instance runs on every later component update; it lives only
                    // in scriptInstances and is not written to config.cfg.
                    this.scriptInstances.Add(script);

                    return "{\"result\":\"ok\"}";
                }
            }

            // Any other command type gets a question-mark result.
            return "{\"result\":\"?\"}";
        }

    }
}
