/*
 * Builds a dataflow graph of components that are wired output to input through Connector objects.
 * Setting an output's value raises its Change event, then writes the value into each connected
 * input and calls that input component's inChanged. Component.updateValue stores the component's
 * own value, writes it to the first output and raises "Changed" through sendChange. A delayed
 * update is instead parked in a static timer table keyed by (target, requester), where each new
 * request replaces the pending one. AddToXML saves the component, its connectors and its outgoing
 * links, then lets specific() add subclass attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace ILogicPlugin
{
    /// <summary>
    /// Carries a change kind as text (sendChange and updateClient pass "Changed") plus the
    /// component concerned. sendChange puts the sender here when no other component is given.
    /// </summary>
    public class ComponentChangeEventArgs : EventArgs
    {
        public string type;
        public Component comp;

        public ComponentChangeEventArgs(string type, Component comp)
        {
            this.type = type;
            this.comp = comp;
        }
    }

    /// <summary>
    /// Carries the new value both to Connector.Change handlers and to the receiving component's
    /// inChanged.
    /// </summary>
    public class PropertyChangeEventArgs : EventArgs
    {
        public object value;

        public PropertyChangeEventArgs(object value)
        {
            this.value = value;
        }
    }

    //ingresso o uscita di un componente
    public class Connector
    {
        public delegate void PropertyChangeHandler(object sender, PropertyChangeEventArgs e);
        /// <summary>
        /// Raised only when setValue actually changes the value, and before any connected input is
        /// updated.
        /// </summary>
        public event PropertyChangeHandler Change;

        public Component component;
        /// <summary>
        /// x and y are kept as text and written unchanged to the X and Y attributes by
        /// connectorToXML. A null uid becomes a new GUID, while an empty string is kept as it is.
        /// </summary>
        public string x, y, type, name, description, uid;
        /// <summary>
        /// Starts at the default for its type. A type outside the switch below leaves it null.
        /// </summary>
        object value;
        //ingressi collegati a questa uscita
        List<Connector> connectedInputs = new List<Connector>();

        public Connector(Component component, string x, string y, string type, string name, string description, string uid)
        {
            this.component = component;
            this.x = x;
            this.y = y;
            this.type = type;
            this.name = name;
            this.description = description;
            this.uid = uid ?? Guid.NewGuid().ToString();
            switch (type)
            {
                case "bool": value = false; break;
                case "int": value = 0; break;
                case "float": value = 0f; break;
                case "string": value = ""; break;
            }
        }

        public object getValue()
        {
            return value;
        }

        public void setValue(object newValue)
        {
            //un ingresso collegato viene avvisato solo dei cambiamenti
            if (Equals(value, newValue)) return;
            // Reached only when Equals sees a difference. A boxed int 1 and a float 1f are not
            // Equal, so a change of boxed type alone still propagates.
            value = newValue;
            PropertyChangeEventArgs args = new PropertyChangeEventArgs(newValue);
            if (Change != null) Change(this, args);
            // Iterates over a copy, so handlers may add connections without breaking the loop.
            // Each input's inChanged runs even when that input already held the value, because the
            // input's own setValue returns early but the call below still happens.
            foreach (Connector input in connectedInputs.ToList())
            {
                input.setValue(newValue);
                input.component.inChanged(input, args);
            }
        }

        public void connectTo(Connector input)
        {
            // A second connection to the same input is ignored. The input takes the current value
            // directly, so neither Change nor inChanged fires on connect.
            if (!connectedInputs.Contains(input)) connectedInputs.Add(input);
            input.value = value;
        }

        public List<Connector> getConnectedInputs()
        {
            // Returns the live list, so changing it changes the wiring. AddToXML reads it to write
            // the CONNECTION elements.
            return connectedInputs;
        }

        public void sendMessage(string s)
        {
            sendMessageToConnectedComponents(s);
        }

        public void sendMessageToConnectedComponents(string s)
        {
            // Each connected component receives the text in newMessage, together with the input it
            // arrived on. msDelay keeps its default of 0.
            foreach (Connector input in connectedInputs.ToList())
                input.component.newMessage(s, input);
        }

        public void removeEventsHandlers()
        {
            // Drops every Change subscriber and all outgoing links from this connector.
            Change = null;
            connectedInputs.Clear();
        }
    }

    public class Component
    {
        /// <summary>
        /// uid starts as a fresh GUID. EVEPlugin.newComponent overwrites it when a uid is supplied.
        /// </summary>
        public string uid = Guid.NewGuid().ToString(), originalUID = "", name = "", cclass = "", type = "", company, version, data, parameters, parameterName, content, basePath, lastInfoReceived;
        public string x = "0", y = "0";
        public object value = false;
        public bool setupView;
        public PlugIn plugin;
        public List<Connector> inputs = new List<Connector>();
        public List<Connector> outputs = new List<Connector>();
        public ComponentList subComponents = new ComponentList();
        /// <summary>
        /// For EVE components, this is the component whose bus parameter this one mirrors. AddToXML
        /// writes its uid as PARAMETER.
        /// </summary>
        public Component parameterComponent;
        public List<Component> isParameterOf = new List<Component>();

        public event ComponentList.ChangingHandler Change;

        //timer ritardati, indicizzati per (componente, richiedente)
        static readonly Dictionary<Tuple<Component, Component>, System.Timers.Timer> timers = new Dictionary<Tuple<Component, Component>, System.Timers.Timer>();
        /// <summary>
        /// Stays null until startLog is called, and while it is null logOnFile writes nothing.
        /// </summary>
        string logFile;
        /// <summary>
        /// Static so that components appending to the same file never write at the same time.
        /// </summary>
        static readonly object logLock = new object();

        public virtual string execute(string info = null) { return ""; }
        /// <summary>
        /// Stores the plugin before calling setComponentInitVar. AND adds its connectors first and
        /// then calls this.
        /// </summary>
        public virtual int init(PlugIn p)
        {
            plugin = p;
            setComponentInitVar();
            return 0;
        }
        public virtual int start() { return 0; }
        public virtual int stop() { return 0; }
        public virtual void inChanged(object sender, PropertyChangeEventArgs ca) { }
        //configurazione dall'editor: per i componenti semplici sono i parametri (es. l'operatore del Comparator)
        public virtual string updateInfo(string info)
        {
            parameters = info;
            return "";
        }
        public virtual void specific(XmlDocument xmlLogic, XmlNode comp) { }
        public virtual void newMessage(string s, Connector con, long msDelay = 0) { }
        public virtual void testFunction() { }
        public virtual void setComponentInitVar() { }
        public virtual void updateComponentFromLogic(Component c) { }
        public virtual void addedComponentFromLogic(Component c) { }
        public virtual string getInfo() { return ""; }
        public virtual string getData(string parameters) { return ""; }
        public virtual void busChangeValue(object newValue) { }
        public virtual void busChangeEvent(object newValue) { }

        public virtual string setOriginalUID()
        {
            // Needs plugin to be set. With plugin name "EVE Plugin" and name "EVEInfo" the result
            // is "EVE Plugin.EVEInfo".
            originalUID = plugin.name + "." + name;
            return originalUID;
        }

        public virtual void updateValue(object newValue)
        {
            // Goes through the virtual overload with no requester and no delay, which is the
            // immediate path.
            updateValue(newValue, null, 0);
        }

        public virtual void updateValue(object newValue, Component comp, long msDelay = 0)
        {
            // Delayed path. A call with a 500 ms delay first cancels any pending timer for the
            // same (this, requester) pair and then schedules a new one. Two calls within 500 ms
            // therefore apply only the second value, on the timer's thread.
            if (msDelay > 0)
            {
                stopTimer(comp);
                // One-shot timer: AutoReset false makes Elapsed fire only once.
                System.Timers.Timer t = new System.Timers.Timer { Interval = msDelay, AutoReset = false };
                Tuple<Component, Component> key = Tuple.Create(this, comp);
                t.Elapsed += (s, e) =>
                {
                    // Removes the entry only if it still points at this timer, so a newer timer
                    // registered for the same key stays in the table.
                    lock (timers) { if (timers.TryGetValue(key, out var cur) && cur == t) timers.Remove(key); }
                    updateValue(newValue);
                };
                lock (timers) timers[key] = t;
                t.Start();
                return;
            }
            //senza ritardo la richiesta di un altro componente passa dall'updateValue del componente (es. verso il bus)
            if (comp != null) { updateValue(newValue); return; }
            // Immediate path with no requester: store the value, write it to the first output
            // only, then notify listeners. A component with no outputs only stores and notifies.
            value = newValue;
            if (outputs.Count > 0) outputs[0].setValue(newValue);
            sendChange("Changed");
        }

        public void stopTimer(Component requester)
        {
            // A null requester is a valid key. Nothing happens when no timer is pending for the
            // pair.
            lock (timers)
            {
                Tuple<Component, Component> key = Tuple.Create(this, requester);
                if (timers.TryGetValue(key, out var t))
                {
                    t.Stop();
                    timers.Remove(key);
                }
            }
        }

        public void stopAllTimers(Component requester)
        {
            // Scans timers for every target, not only this one. The keys are copied before
            // stopping because stopTimer removes entries. Its nested lock on the same object is
            // re-entered by the same thread.
            lock (timers)
                foreach (var key in timers.Keys.Where(k => k.Item2 == requester).ToList())
                    key.Item1.stopTimer(requester);
        }

        public List<string> getRunningTimersUidsByComponent(Component requester)
        {
            // Gives the uids of target components that still have a pending update from requester.
            lock (timers)
                return timers.Keys.Where(k => k.Item2 == requester).Select(k => k.Item1.uid).ToList();
        }

        public void sendChange(string type, Component c = null)
        {
            // When no component is given, the sender itself goes into the event arguments.
            if (Change != null) Change(this, new ComponentChangeEventArgs(type, c ?? this));
        }

        public void updateClient()
        {
            // EVEBase calls this after a bus response when sendToEditor is set.
            sendChange("Changed");
        }

        public PlugIn getPlugin()
        {
            return plugin;
        }

        public Connector addInput(string x, string y, string type, string name, string description = "", string uid = null)
        {
            // The argument order is x, y, type, name, description, uid. The position in inputs is
            // the index that subclasses read, as in inputs[0].
            Connector c = new Connector(this, x, y, type, name, description, uid);
            inputs.Add(c);
            return c;
        }

        public Connector addOutput(string x, string y, string type, string name, string description = "", string uid = null)
        {
            Connector c = new Connector(this, x, y, type, name, description, uid);
            outputs.Add(c);
            return c;
        }

        public Connector findConnector(string connectorUid)
        {
            // Matches case-insensitively, looking in inputs before outputs, and returns null when
            // nothing matches.
            return inputs.Concat(outputs).FirstOrDefault(c => c.uid.ToUpper() == connectorUid.ToUpper());
        }

        public Connector searchOutputByName(string connectorName)
        {
            // Matches names exactly and case-sensitively, returning the first match or null.
            return outputs.FirstOrDefault(c => c.name == connectorName);
        }

        //collega l'uscita out all'ingresso di questo componente con uid inUid
        public void setOutToInUID(Connector outConnector, string inUid)
        {
            // Matches the uid case-insensitively. An unknown uid is ignored without an error.
            Connector input = inputs.FirstOrDefault(c => c.uid.ToUpper() == inUid.ToUpper());
            if (input != null)
                outConnector.connectTo(input);
        }

        public void removeEventsHandlers()
        {
            // Clears this component's subscribers and each input connector's handlers and links.
            // The output connectors are left as they are.
            Change = null;
            foreach (Connector c in inputs) c.removeEventsHandlers();
        }

        public void startLog(string file)
        {
            logFile = file;
        }

        //ogni riga viene aggiunta in fondo al file, che piu' componenti possono condividere
        public void logOnFile(string text)
        {
            // Each line reads "[local time] uid text".
            if (logFile != null)
                lock (logLock) File.AppendAllText(logFile, "[" + DateTime.Now + "] " + uid + " " + text + Environment.NewLine);
        }

        public void AddToXML(XmlDocument doc, XmlNode root)
        {
            XmlElement node = doc.CreateElement("Component");
            node.SetAttribute("UID", uid);
            node.SetAttribute("ORIGINALUID", originalUID);
            node.SetAttribute("PLUGINUID", plugin != null ? plugin.UID : "");
            node.SetAttribute("NAME", name);
            node.SetAttribute("TYPE", type);
            node.SetAttribute("VERSION", version);
            node.SetAttribute("X", x);
            node.SetAttribute("Y", y);
            node.SetAttribute("SETUPVIEW", setupView.ToString());
            node.SetAttribute("PARAMETER", parameterComponent != null ? parameterComponent.uid : "");
            //la configurazione ricevuta, che updateLogic ripassa a updateInfo quando la logica viene caricata
            if ((lastInfoReceived ?? parameters) != null) node.SetAttribute("containedInfo", lastInfoReceived ?? parameters);
            // Links are saved only on the output side: one CONNECTION for each connected input,
            // listing this component and output as the start and the input's component and
            // connector as the stop.
            XmlElement ins = doc.CreateElement("INPUTS"), outs = doc.CreateElement("OUTPUTS"), conns = doc.CreateElement("CONNECTIONS");
            foreach (Connector c in inputs) ins.AppendChild(connectorToXML(doc, c));
            foreach (Connector c in outputs)
            {
                outs.AppendChild(connectorToXML(doc, c));
                foreach (Connector input in c.getConnectedInputs())
                {
                    XmlElement conn = doc.CreateElement("CONNECTION");
                    conn.SetAttribute("COMPONENTSTART", uid);
                    conn.SetAttribute("CONNECTORSTART", c.uid);
                    conn.SetAttribute("COMPONENTSTOP", input.component.uid);
                    conn.SetAttribute("CONNECTORSTOP", input.uid);
                    conns.AppendChild(conn);
                }
            }
            node.AppendChild(ins);
            node.AppendChild(outs);
            node.AppendChild(conns);
            // Runs after the child elements are appended, so subclasses can add attributes.
            // EVEInfo adds type="info", which causes TYPE to be dropped.
            specific(doc, node);
            //il "type" scritto da specific (es. i componenti EVE) prende il posto di TYPE: UPDATE LOGIC porta i nomi in maiuscolo
            if (node.HasAttribute("type")) node.RemoveAttribute("TYPE");
            root.AppendChild(node);
        }

        /// <summary>
        /// Writes only the position, name and uid. The connector's type and description are not
        /// saved.
        /// </summary>
        static XmlElement connectorToXML(XmlDocument doc, Connector c)
        {
            XmlElement e = doc.CreateElement("CONNECTOR");
            e.SetAttribute("X", c.x);
            e.SetAttribute("Y", c.y);
            e.SetAttribute("NAME", c.name);
            e.SetAttribute("UID", c.uid);
            return e;
        }
    }

    /// <summary>
    /// Adds initAfterConfgiLoad, whose default does nothing and returns 0.
    /// </summary>
    public class ComponentBase : Component
    {
        //chiamato dopo che tutti i plugin sono stati caricati
        public virtual int initAfterConfgiLoad(ComponentList compList)
        {
            return 0;
        }
    }
}
