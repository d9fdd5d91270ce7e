/*
 * Keeps the server's logic in two static component lists, one of available components and one of
 * components placed in the logic, plus a pending list of output-to-input connections. Client
 * commands arrive as text of the form <<COMMAND>>xml through ClientRequest, which dispatches to
 * updateLogic, updateComponentFromClient, Save, Load and the other handlers. Adding, changing or
 * removing a component in either list fires handlers that wrap the component's XML in a <Logic>
 * element and push it to the client through TcpServer.sendMessage. Connections read by updateLogic
 * are attached to inputs only when START LOGIC runs, after which the logic components are started;
 * stopLogic empties the pending connections again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ILogicPlugin;
using System.Xml;

namespace Logic
{
    /// <summary>
    /// All members are static; the static constructor creates the lists and hooks their events
    /// before any member is used.
    /// </summary>
    class LogicManager
    {

        //Lista dei compoennti disponibili
        public static ComponentList componentList;
        //Lista di componenti da considerare per la logica del programma
        public static ComponentList componentListForLogic;

        /// <summary>
        /// Connections parsed from CONNECTIONS elements, held as UID strings until START LOGIC
        /// resolves them against componentListForLogic; stopLogic clears them, so LOAD and CLEAR
        /// LOGIC drop whatever is pending.
        /// </summary>
        static List<ConnectionOutIn> connections;

        /// <summary>
        /// Both lists get the same three handlers, so adding, changing or removing a component in
        /// either list sends the same kind of message to the client.
        /// </summary>
        static LogicManager()
        {

            connections = new List<ConnectionOutIn>();

            componentList = new ComponentList();
            componentListForLogic = new ComponentList();

            componentList.ComponentChanged += new ComponentList.ChangingHandler(component_changed);
            componentList.ComponentAdded += new ComponentList.ChangingHandler(component_added);
            componentList.ComponentRemoved += new ComponentList.ChangingHandler(component_removed);

            componentListForLogic.ComponentChanged += new ComponentList.ChangingHandler(component_changed);
            componentListForLogic.ComponentAdded += new ComponentList.ChangingHandler(component_added);
            componentListForLogic.ComponentRemoved += new ComponentList.ChangingHandler(component_removed);

        }

        /// <summary>
        /// Calls start on each component in the logic list, in list order, and returns 0 in every
        /// case.
        /// </summary>
        public static int startLogic()
        {

            foreach (Component ic in componentListForLogic.toList())
            {
                ic.start();
            }
            return 0;
        }

        /// <summary>
        /// Sends &lt;&lt;UPDATE COMPONENT&gt;&gt; with the changed component's XML, then lets every
        /// available component react through updateComponentFromLogic.
        /// </summary>
        public static void component_changed(object sender, ComponentChangeEventArgs ca)
        {
            Component c = ca.comp;

            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateElement("Logic");
            doc.AppendChild(docNode);
            c.AddToXML(doc, docNode);

            TcpServer.sendMessage("<<UPDATE COMPONENT>>" + doc.OuterXml);

            doc = null;
            foreach (Component comp in componentList.toList())
            {
                comp.updateComponentFromLogic(ca.comp);
            }

        }
        /// <summary>
        /// Runs when a component enters either list: links parameters, subscribes to its outputs,
        /// announces it to the client and notifies the available components.
        /// </summary>
        public static void component_added(object sender, ComponentChangeEventArgs ca)
        {
            Component c = ca.comp;


            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateElement("Logic");
            doc.AppendChild(docNode);

            //check if the new one is parameter of some other and if so fill the parameter in logic componets
            if (c.parameterName != "" && c.parameterName != null)
            {
                // Only a non-empty parameterName is matched: each logic component with the same
                // parameterName gets c as its parameterComponent, and c records that component in
                // isParameterOf.
                foreach (Component comp in componentListForLogic.toList())
                {
                    if (comp.parameterName == c.parameterName)
                    {
                        comp.parameterComponent = c;
                        c.isParameterOf.Add(comp);
                    }
                }
            }

            foreach (Connector con in c.outputs)
            {
                // Removing before adding leaves exactly one subscription of this handler per
                // output, so a component added again, or added to both lists, does not send
                // duplicate updates for one change.
                con.Change -= connector_Change;
                con.Change += connector_Change;
            }

            c.AddToXML(doc, docNode);
            TcpServer.sendMessage("<<COMPONENT ADDED>>" + doc.OuterXml);

            foreach (Component comp in componentList.toList())
            {
                comp.addedComponentFromLogic(ca.comp);
            }
        }
        /// <summary>
        /// Logs the UID and sends &lt;&lt;REMOVE COMPONENT&gt;&gt; with the component's XML;
        /// nothing else is done here.
        /// </summary>
        public static void component_removed(object sender, ComponentChangeEventArgs ca)
        {

            Component c = ca.comp;

            Console.WriteLine("Componente rimosso : " + c.uid);

            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateElement("Logic");
            doc.AppendChild(docNode);

            c.AddToXML(doc, docNode);
            TcpServer.sendMessage("<<REMOVE COMPONENT>>" + doc.OuterXml);
        }
        /// <summary>
        /// The sender is the output connector whose value changed, but the whole owning component
        /// is serialized and sent as &lt;&lt;UPDATE COMPONENT&gt;&gt;, not just that connector.
        /// </summary>
        public static void connector_Change(object sender, PropertyChangeEventArgs ca)
        {
            Connector c = (Connector)sender;

            Console.WriteLine("proprietà cambiata in " + c.component.name + " " + c.component.outputs[0].getValue().ToString());

            //Inviamo l'informazione a chi è in ascolto...
            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateElement("Logic");
            doc.AppendChild(docNode);
            c.component.AddToXML(doc, docNode);


            string xmlMess = doc.OuterXml;

            Console.WriteLine("Messagggggio spedito");
            TcpServer.sendMessage("<<UPDATE COMPONENT>>" + xmlMess);

        }

        /// <summary>
        /// Builds a &lt;Logic&gt; root with one &lt;plugin name=... UID=...&gt; child per
        /// registered plugin, in repository order; ClientRequest sends it as the answer to GET
        /// PLUGINS.
        /// </summary>
        public static XmlDocument pluginToXML()
        {

            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateElement("Logic");
            doc.AppendChild(docNode);
            XmlNode plugNode;
            XmlAttribute nameAtt;
            XmlAttribute uidAtt;
            foreach (PlugIn plug in PluginRepository.PlugINs)
            {
                plugNode = doc.CreateElement("plugin");

                nameAtt = doc.CreateAttribute("name");
                nameAtt.Value = plug.name;
                plugNode.Attributes.Append(nameAtt);
                uidAtt = doc.CreateAttribute("UID");
                uidAtt.Value = plug.UID;
                plugNode.Attributes.Append(uidAtt);

                docNode.AppendChild(plugNode);
            }

            return doc;
        }


        public override string ToString()
        {
            return (componentList.toXML("")).ToString();
        }


        /// <summary>
        /// Writes only the logic list, in the form produced by toXMLSave; ClientRequest passes a
        /// path already checked by logicFilePath.
        /// </summary>
        public static void Save(string fileName)
        {
            componentListForLogic.toXMLSave().Save(fileName);
        }
        //Restituisce il percorso del file .rl nella cartella corrente, oppure null se il nome esce dalla cartella
        private static string logicFilePath(string name)
        {
            try
            {
                // Example: with the working directory /srv/logic and name "plant", full is
                // /srv/logic/plant.rl, which starts with /srv/logic/ and is returned; the name
                // "../x" gives /srv/x.rl, which fails the prefix test and yields null.
                string baseDir = Path.GetFullPath(".");
                // The separator is appended so that a sibling folder such as /srv/logic2 does not
                // pass the prefix test for /srv/logic.
                string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(baseDir, name + ".rl"));
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch (Exception)
            {
                // Names that GetFullPath rejects, such as ones with invalid path characters, are
                // treated like names outside the folder.
                return null;
            }
        }
        /// <summary>
        /// Pending connections are cleared before each logic component is stopped, so the
        /// connections must be read again by updateLogic before a later START LOGIC can attach
        /// anything.
        /// </summary>
        public static void stopLogic()
        {
            connections.Clear();

            foreach (Component ic in componentListForLogic.toList())
            {
                ic.stop();
            }
        }
        //Carica una logica salvata
        public static void Load(string fileName)
        {


            // The running logic is stopped first, but its components stay in
            // componentListForLogic, so updateLogic updates those with matching UIDs instead of
            // creating new ones.
            stopLogic();

            try
            {
                // The file text is uppercased only for the reply sent after loading; the document
                // handed to updateLogic is parsed from the file as written.
                string allDocu = File.ReadAllText(fileName).ToUpper();

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                // With XmlResolver set to null, external entities and DTDs named in the file are
                // not fetched.
                doc.Load(fileName);

                updateLogic(doc);

                // Starting goes through ClientRequest so the connections just read are attached
                // before startLogic runs.
                ClientRequest("<<START LOGIC>>");
                TcpServer.sendMessage("<<LOAD COMPLETE>>" + allDocu);

            }
            catch (Exception e)
            {
                // A failure in reading, parsing, updating or starting is only printed, and LOAD
                // COMPLETE is then not sent.
                Console.WriteLine(e.Message);
            }
        }

        //Aggiorna un componente
        public static void updateComponentFromClient(string info)
        {
            // Empty input is ignored; XML that fails to parse is logged together with the text and
            // dropped.
            if (info == "") return;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(info);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + "  -" + info + "-");
                return;
            }

            foreach (XmlElement nodo in doc.ChildNodes)
            {

                string UID = nodo.GetAttribute("uid");

                // Three cases: a logic component gets new info from its info attribute; an
                // available component gets the uppercased value attribute and a Changed
                // notification; an unknown UID creates a new logic component from the plugin of
                // the available component whose originalUID matches.
                Component comp = componentListForLogic.searchUID(UID);

                if (comp == null)
                {
                    comp = componentList.searchUID(UID);
                    if (comp != null)
                    {
                        string value = nodo.GetAttribute("value").ToUpper();


                        // sendChange with "Changed" comes after updateValue, so listeners see the
                        // new value.
                        comp.updateValue(value);
                        comp.sendChange("Changed", comp);
                    }
                    else
                    {
                        Console.WriteLine("Component not found: UID=" + UID);

                        Component referencedComp = componentList.searchOriginalUID(nodo.GetAttribute("originalUID"));

                        // The new component takes the referenced component's originalUID and the
                        // client's UID; its setupView and update text come from the same element.
                        Component newComp = referencedComp.plugin.newComponent(referencedComp.originalUID, UID, "", "");
                        newComp.setupView = Convert.ToBoolean(nodo.GetAttribute("setupView"));
                        newComp.updateInfo(nodo.GetAttribute("update"));

                        componentListForLogic.Add(newComp);
                    }
                }
                else
                {
                    comp.updateInfo(nodo.GetAttribute("info"));
                }

            }
        }

        //tipo del connettore che il componente aveva in quella posizione prima di essere ricostruito dall'XML
        static string connectorType(List<Connector> old, int index)
        {
            // Example: if the component had inputs of types A and B, rebuilding three inputs gives
            // A, B and then "" for the third; the XML itself carries no connector type.
            return index < old.Count ? old[index].type : "";
        }

        /// <summary>
        /// Reads each child of the root as a component described with uppercase attribute names,
        /// creates it from its plugin when its UID is not yet in the logic list, then overwrites
        /// position, type, version, parameter link and connectors from the element and queues its
        /// connections.
        /// </summary>
        public static void updateLogic(XmlDocument doc)
        {
            Console.WriteLine("Reading confic file");

            XmlElement root = doc.DocumentElement;

            foreach (XmlElement nodo in root.ChildNodes)
            {

                string UID = nodo.GetAttribute("UID");

                Component comp = null;
                PlugIn plug = null;

                // Only the logic list is searched here, so an element whose UID matches an
                // available component still gets a new instance from its plugin.
                comp = componentListForLogic.searchUID(UID);
                if (comp == null)
                {
                    //se non troviamo il componente vuol dire che è un 
                    //nuovo elemento, per cui lo andiamo a creare.

                    string originalUID = nodo.GetAttribute("ORIGINALUID");
                    string pluginUID = nodo.GetAttribute("PLUGINUID");
                    string componentUID = nodo.GetAttribute("UID");

                    // getFromUID compares case-insensitively, which matters because UPDATE LOGIC
                    // uppercases the whole XML before parsing.
                    plug = PluginRepository.getFromUID(pluginUID);
                    if (plug != null)
                    {
                        comp = plug.newComponent(originalUID, componentUID, "", "");
                    }

                }

                // comp is null only when the plugin UID is unknown; such elements are just
                // reported as Missing.
                if (comp != null)
                {
                    comp.originalUID = (nodo.GetAttribute("ORIGINALUID"));
                    comp.type = (nodo.GetAttribute("TYPE"));
                    comp.version = (nodo.GetAttribute("VERSION"));
                    comp.x = (nodo.GetAttribute("X"));
                    comp.y = (nodo.GetAttribute("Y"));
                    // Convert.ToBoolean accepts "true" and "false" in any letter case, so the
                    // uppercased TRUE works; an absent attribute yields "", for which it throws
                    // FormatException.
                    comp.setupView = Convert.ToBoolean(nodo.GetAttribute("SETUPVIEW"));


                    string parameter = nodo.GetAttribute("PARAMETER");
                    if (parameter != "")
                    {
                        // The parameter UID is looked up among logic components first, then among
                        // available ones; if neither has it, no link is made.
                        Component CompParameter = componentListForLogic.searchUID(parameter);
                        if (CompParameter == null)
                        {
                            CompParameter = componentList.searchUID(parameter);
                        }

                        if (CompParameter != null)
                        {
                            comp.parameterComponent = CompParameter;
                            CompParameter.isParameterOf.Add(comp);
                        }

                    }


                    foreach (XmlElement nodoAttributi in nodo.ChildNodes)
                    {
                        if (nodoAttributi.Name == "INPUTS")
                        {
                            // The old connectors are copied before Clear so their types can be
                            // reused by position: the k-th new input takes the type of the k-th
                            // old one.
                            List<Connector> oldInputs = new List<Connector>(comp.inputs);
                            comp.inputs.Clear();
                            foreach (XmlElement conns in nodoAttributi.ChildNodes)
                            {
                                // comp.inputs.Count before the call is the index of the input
                                // being added, 0 for the first.
                                comp.addInput(conns.Attributes["X"].Value, conns.Attributes["Y"].Value, connectorType(oldInputs, comp.inputs.Count), conns.Attributes["NAME"].Value, "", conns.Attributes["UID"].Value);
                            }
                        }

                        if (nodoAttributi.Name == "OUTPUTS")
                        {
                            List<Connector> oldOutputs = new List<Connector>(comp.outputs);
                            comp.outputs.Clear();
                            foreach (XmlElement conns in nodoAttributi.ChildNodes)
                            {
                                //le uscite ricostruite di un componente gia' nella logica restano ascoltate dall'editor
                                comp.addOutput(conns.Attributes["X"].Value, conns.Attributes["Y"].Value, connectorType(oldOutputs, comp.outputs.Count), conns.Attributes["NAME"].Value, "", conns.Attributes["UID"].Value).Change += connector_Change;
                                // Example: with two old outputs and three rebuilt ones, the count
                                // after each add is 1, 2 and 3; the first two take the old values
                                // at index 0 and 1, and the third keeps its initial value.
                                if (comp.outputs.Count <= oldOutputs.Count) comp.outputs[comp.outputs.Count - 1].setValue(oldOutputs[comp.outputs.Count - 1].getValue());
                            }
                        }

                        if (nodoAttributi.Name == "CONNECTIONS")
                        {
                            foreach (XmlElement conns in nodoAttributi.ChildNodes)
                            {
                                // Connections are recorded only as UID pairs that are checked at
                                // START LOGIC; each read appends to the list, which only stopLogic
                                // clears.
                                ConnectionOutIn conn = new ConnectionOutIn();

                                conn.outComponent = conns.Attributes["COMPONENTSTART"].Value;
                                conn.outConnector = conns.Attributes["CONNECTORSTART"].Value;
                                conn.inComponent = conns.Attributes["COMPONENTSTOP"].Value;
                                conn.inConnector = conns.Attributes["CONNECTORSTOP"].Value;

                                connections.Add(conn);
                            }
                        }
                    }

                    //inseriamo il componente tra quelli che poi dovremo far partire. Lo inseriamo a questo punto per evitare 
                    //che entrino token mentre stiamo ancora caricando i dati
                    componentListForLogic.Add(comp);

                    //if we are reading a security component we have to populate its infos (UPDATE LOGIC brings the names in upper case)
                    string containedInfo = nodo.HasAttribute("containedInfo") ? nodo.GetAttribute("containedInfo") : nodo.GetAttribute("CONTAINEDINFO");
                    // Applied after the Add, so the component is already in the logic list when
                    // updateInfo runs; an empty or absent attribute leaves its info unchanged.
                    if (containedInfo != null && containedInfo != "") comp.updateInfo(containedInfo);

                }
                else
                {
                    Console.WriteLine("------------------------------------------------------");
                    Console.WriteLine("Missing:" + nodo.GetAttribute("ORIGINALUID"));
                    Console.WriteLine("------------------------------------------------------");
                }
            }
        }

        //Questa funzione prende la stringa XML dal client con la lista
        //dei componenti da inserire nella logica !!!!
        public static void ClientRequest(string txt)
        {
            Console.WriteLine(txt.IndexOf(">>"));
            // Text without ">>" is ignored. The command is the text between the first two
            // characters and the first ">>", so "<<GET PLUGINS>>" gives "GET PLUGINS"; the opening
            // "<<" itself is not checked.
            if (txt.IndexOf(">>") >= 0)
            {
                //tirara fuori la richiesta fra due <>
                string funzione = txt.Substring(2, txt.IndexOf(">>") - 2);

                string xml = "";


                // Example: "<<LOAD FILES>>" has length 14 = 10 + 4, so xml stays "";
                // "<<LOAD>><a/>" has length 12, not 4 + 4, so xml becomes "<a/>".
                if (txt.Length != funzione.Length + 4) xml = txt.Substring(txt.IndexOf(">>") + 2, txt.Length - (txt.IndexOf(">>") + 2));

                //Questa è la funzione che inizializza la logica in server !!!!!!
                if (funzione == "UPDATE LOGIC")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;

                    if (xml != "")
                    {
                        try
                        {
                            // The payload may hold several component elements, so it is wrapped in
                            // one <Logic> root; uppercasing makes attribute names match
                            // updateLogic but also uppercases every value. On a parse error the
                            // document stays empty and updateLogic is skipped.
                            xml = "<Logic>" + xml + "</Logic>";
                            doc.LoadXml(xml.ToUpper());
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("-----------XML WRONG---------------------" + exc.ToString());
                            Console.WriteLine(xml);
                        }
                    }

                    if (doc.DocumentElement != null) updateLogic(doc);
                }

                //restituisce la lista dei plugin registrati
                if (funzione == "GET PLUGINS")
                {
                    string xmlPlugin = pluginToXML().OuterXml;
                    Console.WriteLine(xmlPlugin);
                    TcpServer.sendMessage("<<" + funzione + ">>" + xmlPlugin);
                }



                //Salva su file la logica appena approntata
                if (funzione == "SAVE AS")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    if (xml != "")
                    {
                        // SAVE AS and LOAD expect a root whose child elements each carry a name
                        // attribute; each name becomes a .rl file in the working folder, and names
                        // resolving outside it are skipped. A parse error here is not caught in
                        // this method.
                        doc.LoadXml(xml);

                        XmlNode node = doc.ChildNodes[0];

                        foreach (XmlElement nodo in node)
                        {
                            string file = nodo.GetAttribute("name");
                            string path = logicFilePath(file);
                            if (path == null)
                            {
                                Console.WriteLine("Invalid file name: " + file);
                                continue;
                            }
                            Save(path);
                        }
                    }
                }
                //Carica da file una logica salvata
                if (funzione == "LOAD")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;

                    if (xml != "")
                    {
                        // Each named file is loaded in turn, and each Load stops, updates and
                        // restarts the logic.
                        doc.LoadXml(xml);

                        XmlNode node = doc.ChildNodes[0];

                        foreach (XmlElement nodo in node)
                        {
                            string file = nodo.GetAttribute("name");
                            string path = logicFilePath(file);
                            if (path == null)
                            {
                                Console.WriteLine("Invalid file name: " + file);
                                continue;
                            }
                            Load(path);
                        }
                    }
                }

                if (funzione == "LOAD FILES")
                {

                    string[] fileEntries = Directory.GetFiles(".", "*.rl");

                    XmlDocument doc = new XmlDocument();
                    XmlNode docNode = doc.CreateElement("Logic");
                    doc.AppendChild(docNode);

                    foreach (string file in fileEntries)
                    {
                        XmlNode nodo = doc.CreateElement("Files");

                        XmlAttribute attr = doc.CreateAttribute("name");
                        // Example: "./plant.rl" (length 10) gives Substring(2, 5) = "plant",
                        // dropping the two-character folder prefix that GetFiles keeps from the
                        // "." argument and the ".rl" suffix.
                        attr.Value = file.Substring(2, file.Length - 5);
                        nodo.Attributes.Append(attr);

                        docNode.AppendChild(nodo);
                    }

                    TcpServer.sendMessage("<<LOAD FILES>>" + doc.OuterXml);
                }



                if (funzione == "GET COMPONENTS")
                {
                    // Two replies are sent, first the available list, then the logic list, each
                    // under its own tag.
                    string xmlComponents = componentList.toXML("").OuterXml;

                    TcpServer.sendMessage("<<GET COMPONENTS>>" + xmlComponents);

                    string xmlLogicComponents = componentListForLogic.toXML("").OuterXml;

                    TcpServer.sendMessage("<<GET LOGIC COMPONENTS>>" + xmlLogicComponents);
                }

                if (funzione == "UPDATE COMPONENT")
                {
                    Console.WriteLine(funzione);
                    updateComponentFromClient(xml);
                }

                if (funzione == "REMOVE COMPONENT")
                {

                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    Console.WriteLine(funzione);

                    doc.LoadXml(xml);

                    // Only UIDs found in the logic list are removed; unknown UIDs are ignored.
                    foreach (XmlElement nodo in doc.ChildNodes)
                    {
                        string UID = nodo.GetAttribute("uid");
                        Component comp = componentListForLogic.searchUID(UID);

                        if (comp != null)
                        {
                            componentListForLogic.Remove(comp);
                        }
                    }

                }

                if (funzione == "UPDATE PLUGIN CONFIG")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;

                    if (xml != "")
                    {
                        doc.LoadXml(xml);

                        foreach (XmlElement nodo in doc.ChildNodes)
                        {

                            string UID = nodo.GetAttribute("uid");

                            // Logic components are searched before available ones; an unknown UID
                            // creates a new logic component from the plugin of the available
                            // component with the matching originalUID, as in
                            // updateComponentFromClient.
                            Component comp = componentListForLogic.searchUID(UID) ?? componentList.searchUID(UID);

                            if (comp != null)
                            {
                                comp.updateInfo(nodo.GetAttribute("update"));
                            }
                            else
                            {
                                Console.WriteLine("Component not found: UID=" + UID);

                                Component referencedComp = componentList.searchOriginalUID(nodo.GetAttribute("originalUID"));

                                Component newComp = referencedComp.plugin.newComponent(referencedComp.originalUID, UID, "", "");
                                newComp.setupView = Convert.ToBoolean(nodo.GetAttribute("setupView"));
                                newComp.updateInfo(nodo.GetAttribute("update"));

                                componentListForLogic.Add(newComp);
                            }


                        }
                    }
                }


                //informazioni e dati di una base di plugin, chiesti dall'editor
                if (funzione == "GET INFO" || funzione == "GET DATA")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(xml);

                    foreach (XmlElement nodo in doc.ChildNodes)
                    {
                        string UID = nodo.GetAttribute("uid");
                        Component comp = componentListForLogic.searchUID(UID) ?? componentList.searchUID(UID);
                        if (comp == null)
                        {
                            Console.WriteLine("Component not found: UID=" + UID);
                            continue;
                        }
                        // GET INFO answers with getInfo, GET DATA with getData given the element's
                        // parameters attribute; one reply is sent per element, tagged with the
                        // same command.
                        string result = funzione == "GET INFO" ? comp.getInfo() : comp.getData(nodo.GetAttribute("parameters"));
                        TcpServer.sendMessage("<<" + funzione + ">>" + result);
                    }
                }

                if (funzione == "CLEAR LOGIC")
                {
                    // Stopping first drops the pending connections, then the logic list is
                    // emptied.
                    stopLogic();
                    componentListForLogic.Clear();
                }

                if (funzione == "START LOGIC")
                {

                    //Mettiamo a posto le connessioni
                    foreach (ConnectionOutIn conn in connections)
                    {
                        // Both ends must be logic components; connOut is found by connector UID on
                        // the output component and attached to the input named by inConnector on
                        // the input component.
                        Component compOut = componentListForLogic.searchUID(conn.outComponent);
                        Component compIn = componentListForLogic.searchUID(conn.inComponent);

                        if (compIn != null && compOut != null)
                        {
                            if (compOut == null) compOut = componentListForLogic.searchUID(conn.outComponent);
                            Connector connOut = compOut.findConnector(conn.outConnector);
                            if (connOut != null)
                                compIn.setOutToInUID(connOut, conn.inConnector);
                            else
                                Console.WriteLine("Problem: outCOnnector missing");

                        }
                        else
                        {
                            if (compIn == null) Console.WriteLine("Component missing: UID=" + conn.inComponent);
                            if (compOut == null) Console.WriteLine("Component missing: UID=" + conn.outComponent);
                        }


                    }
                    // Components are started even when some connections could not be attached; the
                    // pending list is not cleared here, only by stopLogic.
                    startLogic();
                }



            }


        }
    }
}
