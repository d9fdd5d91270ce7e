/*
 * Keeps an observable list of Component objects and turns collection and component events into its
 * own ComponentAdded, ComponentRemoved and ComponentChanged events. Add wires a component's
 * Change, its subComponents' events and its output connectors' Change to this list's handlers
 * before inserting it. Add skips a component whose uid already matches, ignoring case, a top-level
 * component or one of their direct subcomponents. Removal through Remove, Clear or Clear(uids)
 * goes through the ObservableCollection, so each removed item raises ComponentRemoved via
 * listChanged. The static sync lock is shared by every instance and guards Add and the snapshot
 * taken by toList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ILogicPlugin
{
    public class ComponentList
    {
        //lista dei componenti
        public ObservableCollection<Component> components { get; set; }

        //evento di cambiamento dell'oggetto
        public delegate void ChangingHandler(object sender, ComponentChangeEventArgs ca);
        /// <summary>
        /// Raised by OnComponentChanged with fresh "Changed" arguments and by component_changed
        /// with the subcomponent list's arguments passed on unchanged.
        /// </summary>
        public event ChangingHandler ComponentChanged;

        //evento di aggiunta di un componente
        public event ChangingHandler ComponentAdded;

        //evento di rimozione di un componente
        public event ChangingHandler ComponentRemoved;

        public string listName = "";

        //il thread del bus aggiunge componenti mentre l'editor legge le liste
        static readonly object sync = new object();

        public ComponentList()
        {
            //inizializzazione componentList
            components = new ObservableCollection<Component>();

            // Because of this subscription every Add, Remove or RemoveAt on components raises
            // ComponentAdded or ComponentRemoved; a collection assigned later through the public
            // setter carries no such handler.
            components.CollectionChanged += this.listChanged;
        }

        /// <summary>
        /// Added items raise ComponentAdded and removed items raise ComponentRemoved, so a Replace
        /// raises both; a Reset carries neither list and raises nothing.
        /// </summary>
        private void listChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Component c;
            if (e.NewItems != null)
                foreach (var it in e.NewItems)
                {
                    c = (Component)it;
                    if (ComponentAdded != null) ComponentAdded(this, new ComponentChangeEventArgs("Added", c));

                }
            if (e.OldItems != null)
                foreach (var it in e.OldItems)
                {
                    c = (Component)it;
                    if (ComponentRemoved != null) ComponentRemoved(this, new ComponentChangeEventArgs("Removed", c));
                }
        }


        /// <summary>
        /// Hooked by Add to a component's subComponents.ComponentAdded, it re-raises the event with
        /// this list as sender, so top-level listeners also see added subcomponents; handler
        /// exceptions are only written to the console.
        /// </summary>
        public void component_added(object sender, ComponentChangeEventArgs ca)
        {
            try
            {
                Component c = ca.comp;
                if(ComponentAdded != null)
                {
                    ComponentAdded(this, new ComponentChangeEventArgs("Added", c));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("errore1111  " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike OnComponentChanged, it passes the incoming arguments through unchanged, including
        /// their label.
        /// </summary>
        public void component_changed(object sender, ComponentChangeEventArgs ca)
        {
            try
            {
                if (ComponentChanged != null)
                {
                    ComponentChanged(this, ca);
                }
                else {
                    Console.WriteLine("Component Changed not set");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("errore1112 " + ex.Message);
            }
        }

        /// <summary>
        /// Looks one level deep: each top-level component, then its direct subcomponents, returning
        /// the first match or null; comparison ignores case, so "ab1" finds "AB1", and a null uid
        /// throws on ToUpper.
        /// </summary>
        public Component searchUID(string uid)
        {

            // cerca uid di un nodo
            for (int i = 0; i < components.Count; i++)
            {
                if (uid.ToUpper() == components[i].uid.ToUpper())
                {
                    return components[i];
                }

                foreach (var c in components[i].subComponents.toList())
                {
                    if (uid.ToUpper() == c.uid.ToUpper())
                    {
                        return c;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same depth and order as searchUID, but it compares originalUID instead of uid.
        /// </summary>
        public Component searchOriginalUID(string uid)
        {
            uid = uid.ToUpper();

            // cerca uid di un nodo
            for (int i = 0; i < components.Count; i++)
            {
                if (uid == components[i].originalUID.ToUpper())
                {
                    return components[i];
                }

                foreach (var c in components[i].subComponents.toList())
                {
                    if (uid.ToUpper() == c.originalUID.ToUpper())
                    {
                        return c;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Counts only top-level components; subcomponents are not considered.
        /// </summary>
        public bool Empty()
        {
            if (components.Count == 0)
                return true;
            else
                return false;

        }

        public void Remove(Component c)
        {

            components.Remove(c);

        }

        /// <summary>
        /// A null component, or one whose uid searchUID already finds, is ignored without any event
        /// or error.
        /// </summary>
        public void Add(Component component)
        {

            if (component != null)
                if (searchUID(component.uid) == null)
                {
                    //registrazione degli handler dei subcomponenti
                    component.subComponents.ComponentAdded += component_added;
                    component.subComponents.ComponentChanged += component_changed;

                    //registrazione dell'evento di cambiamento del componente
                    component.Change -= OnComponentChanged;
                    // Detaching before attaching keeps one subscription per handler even when the
                    // same component is added again after a removal.
                    component.Change += OnComponentChanged;

                    //tutti gli eventi output del componente
                    foreach (Connector con in component.outputs)
                    {
                        con.Change -= OnConnectorChanged;
                        con.Change += OnConnectorChanged;
                    }

                    // Changes on a parameter component also raise ComponentChanged, carrying that
                    // parameter component as comp.
                    if (component.parameterComponent != null)
                    {
                        component.parameterComponent.Change -= OnComponentChanged;
                        component.parameterComponent.Change += OnComponentChanged;

                        foreach (Connector con in component.outputs)
                        {
                            con.Change -= OnConnectorChanged;
                            con.Change += OnConnectorChanged;
                        }
                    }

                    // ObservableCollection raises CollectionChanged inside this Add, so
                    // ComponentAdded handlers run while sync is held.
                    lock (sync) components.Add(component);
                }
        }

        /// <summary>
        /// Detaches each component's and its outputs' handlers first, so removed components no
        /// longer raise events into this list.
        /// </summary>
        public void Clear()
        {

            //rimozione degli handler degli eventi
            foreach (Component c in components)
            {
                //rimozione dell'evento di cambiamento dalla connessione del componenti e dagli eventuali subcomponenti
                c.removeEventsHandlers();
                //tutti gli eventi output del componenti
                foreach (Connector con in c.outputs)
                {
                    con.removeEventsHandlers();
                }
            }

            //uno alla volta, perché ogni rimozione arrivi a ComponentRemoved
            for (int i = components.Count - 1; i > -1; i--)
                components.RemoveAt(i);


        }



        //rimuove componenti, tranne quelli nell'array uids[]
        public void Clear(string[] uids)
        {

            //rimozione degli handler degli eventi di tutti i componenti
            foreach (Component c in components)
            {
                //non fare se ha questo uid
                bool foundUid = false;
                // Kept uids are compared ignoring case, so "Abc" in uids protects a component with
                // uid "ABC".
                foreach (string uid in uids)
                {
                    if (uid.ToLower() == c.uid.ToLower())
                    {
                        foundUid = true;
                        break;
                    }
                }
                if (foundUid)
                    continue;
                //rimozione dell'evento di cambiamento dalla connessione del componenti e dagli eventuali subcomponenti
                c.removeEventsHandlers();
                //tutti gli eventi output del componenti
                foreach (Connector con in c.outputs)
                {
                    con.removeEventsHandlers();
                }
            }

            //rimozione dei componenti standard
            for (int i = components.Count - 1; i > -1; i--)
            {

                // Walking from the last index down keeps the positions of items not yet visited
                // valid after each RemoveAt.
                Component c = components.ElementAt(i);

                bool foundUid = false;
                foreach (string uid in uids)
                {
                    if (uid.ToLower() == c.uid.ToLower())
                    {
                        foundUid = true;
                        break;
                    }
                }
                if (foundUid)
                    continue;

                // Components named in uids keep their handlers and their place in the list.
                components.RemoveAt(i);

            }
        }

        // overriding, for modifying kind of events and payload. 
        public void OnComponentChanged(object sender, ComponentChangeEventArgs e)
        {
            // The sender becomes this list and the label is always "Changed", whatever the
            // component sent.
            if (ComponentChanged != null)
            {
                ComponentChanged(this, new ComponentChangeEventArgs("Changed", e.comp));
            }
        }

        public void OnConnectorChanged(object sender, PropertyChangeEventArgs e)
        {
        }

        /// <summary>
        /// Writes under a single "Logic" root, placing each top-level component followed by its
        /// direct subcomponents as flat siblings, taken from a locked snapshot.
        /// </summary>
        public XmlDocument toXML(string typeOfComponent = "")
        {
            XmlDocument doc = new XmlDocument();

            XmlNode root = doc.CreateElement("Logic");
            doc.AppendChild(root);


            foreach (Component component in toList())
            {
                component.AddToXML(doc, root);

                foreach (Component subComponent in component.subComponents.toList())
                {

                    subComponent.AddToXML(doc, root);

                }
            }

            return doc;

        }

        public XmlDocument toXMLSave()
        {
            XmlDocument doc = new XmlDocument();

            XmlNode root = doc.CreateElement("Logic");
            doc.AppendChild(root);

            foreach (Component component in components)
            {
                // Enumerates components directly without the snapshot, leaves out components whose
                // type is "Parameter", and writes no subcomponents.
                if (component.type != "Parameter")
                    component.AddToXML(doc, root);
            }

            return doc;

        }

        public List<Component> toList()
        {
            List<Component> objects;
            // The copy is made under sync so callers can enumerate it while another thread adds;
            // the list is new but holds the same Component references.
            lock (sync) objects = (from component in components select component).ToList();
            return objects;

        }
    }
}
