/*
 * Sends timed messages to named output connectors, following a text program held in the val
 * attribute of the XML info string. updateInfo parses the program into sequences of timed items.
 * Rows before the first M row form a sequence that starts at once, and each M row opens a sequence
 * that waits for a message of that name. newMessage starts such a sequence by rebuilding its items
 * from its stored rows, and it also handles RESTART and STOPALL for every sequence. A one-second
 * timer calls OnTimedEvent, which sends each item of a started sequence whose time falls between
 * the previous tick and the current one.
 */
using System;
using System.Collections.Generic;
using ILogicPlugin;
using System.Text.RegularExpressions;
using System.Xml;

namespace Logic.Components
{
    public class MultiTimer : ILogicPlugin.Component
    {
        /// <summary>
        /// Raises Elapsed on a thread-pool thread about once a second after init or start; stop
        /// pauses it.
        /// </summary>
        System.Timers.Timer everySecond = new System.Timers.Timer();
        /// <summary>
        /// After a full parse, the first entry is the sequence that runs at once and each later
        /// entry belongs to one M row.
        /// </summary>
        List<sequenceOfTime> sequences = new List<sequenceOfTime>();
        // The previous tick's whole second; at first, when the timer was made.
        DateTime lastTick = DateTime.Now;

        ~MultiTimer()
        {
        }

        public override string execute(string info = null)
        {
            // Mirrors input 0 onto output 0; the info argument is not read.
            this.value = inputs[0].getValue();

            /* Set the value of the outputs */
            outputs[0].setValue(this.value);
            System.Console.WriteLine("Switch changed" + this.value.ToString());

            return "";
        }

        public override int init(ILogicPlugin.PlugIn p)
        {
            /* This name is used to find the instance of the component.
             * Do NOT change the name of an component once it is created */
            this.originalUID = "MultiTimer";

            /* Human readable name */
            this.name = "MultiTimer";

            /* Name of the component creator */
            this.company = "RENDAVO";

            /* Version of the component */
            this.version = "1.0";

            /* Creation date of the component */
            this.data = "22/12/2012";

            // Re-parses the last stored info so that a repeated init rebuilds every sequence;
            // updateInfo ignores a null string.
            newMessage("RESTART", null);
            everySecond.Interval = 1000;

            // Removing before adding keeps a repeated init from attaching the handler twice, since
            // delegates compare equal by target and method.
            everySecond.Elapsed -= new System.Timers.ElapsedEventHandler(OnTimedEvent);
            everySecond.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            everySecond.Start();

            return base.init(p);
        }

        private static DateTime RoundToSecond(DateTime dt)
        {
            // Keeps the date and time down to the whole second; the fraction is dropped and the
            // Kind of the result is Unspecified.
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }

        // A FIXED or OFFSET row has six fields and its time in whole numbers. Other rows are
        // passed over.
        private static bool isTimedRow(string[] cmd)
        {
            short n;
            // When these checks pass, the later Convert.ToInt16 calls on fields 1 to 3 cannot fail
            // and fields 4 and 5 exist.
            return cmd.Length >= 6 && Int16.TryParse(cmd[1], out n) && Int16.TryParse(cmd[2], out n) && Int16.TryParse(cmd[3], out n);
        }

        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        { 
            DateTime now = new DateTime();

            now = DateTime.Now;
            // Drops the milliseconds so that each tick is compared as a whole second even when the
            // timer drifts.
            now = now.AddMilliseconds(-now.Millisecond);
            DateTime last = lastTick;
            // Stored before the loop so that the next tick's window starts here. After stop and
            // start, the first tick's window covers the whole pause, so every entry due during the
            // pause is sent on that tick.
            lastTick = now;

            int counter = 0;
            foreach (sequenceOfTime st in sequences)
            {
                if (st.started)
                {
                    foreach(sequenceItem si in st.items)
                    {
                        DateTime check = si.timeValue;

                        // Convert.ToInt32 rounds to the nearest second, so an entry fires on the
                        // first tick that lands within half a second of it or later. With now at
                        // 12:00:05 and an entry at 12:00:04.6, the difference 0.4 rounds to 0 and
                        // the message is sent. A late tick that skips a second sends the entries
                        // of that second too. Entries already past on the previous tick are not
                        // sent.
                        int secDiff = Convert.ToInt32((now - check).TotalSeconds);
                        int lastDiff = Convert.ToInt32((last - check).TotalSeconds);

                        if (secDiff >= 0 && lastDiff < 0)
                        {
                            // An entry whose output name matches no connector is dropped without
                            // notice.
                            Connector con = searchOutputByName(si.dest);
                            if (con != null)
                                con.sendMessage(si.msg);
                        }
                    counter++;
                    }

                }
            }
            Console.WriteLine(now);

        }

        public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
            // Any change on an input re-runs execute; the sender must be a Connector or the cast
            // throws.
            ILogicPlugin.Connector con = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component c = con.component;

            System.Console.WriteLine("COMPONENT Switch inChanged: " + c.uid + " " + con.name);
            execute("");
        }

        public override int start()
        {
            System.Console.WriteLine("MultiTimer Start");
            everySecond.Start();
            return 0;
        }

        /**
         * Invoked when the output connector change value
         */
        public override void updateValue(Object newValue, ILogicPlugin.Component comp, long msDelay = 0)
        {
            string currentValue = newValue.ToString().ToUpper();
            // The values are compared as upper-case text, so "on" and "ON" count as equal and the
            // output is not set again.
            if (currentValue != this.value.ToString().ToUpper())
            {
                this.value = newValue;
                this.outputs[0].setValue(this.value);
            }
        }

        public override string updateInfo(String newInfo)
        {
            if (newInfo != null)
            {
                // Stored before parsing so that a later RESTART message re-parses this same text.
                this.lastInfoReceived = newInfo;
                XmlDocument xd = new XmlDocument();
                try
                {

                    xd.LoadXml(newInfo);
                    sequenceOfTime st = new sequenceOfTime();
                    st.started = true;
                    // The root element carries the program; sequences is cleared here, so only
                    // what this element yields survives.
                    foreach (XmlElement xn in xd.ChildNodes)
                    {
                        sequences.Clear();
                        string valueString = xn.GetAttribute("val");

                        // Rows are separated by carriage returns, and a timed row reads "kind
                        // hours minutes seconds output message".
                        string[] rows = Regex.Split(valueString, "\r");
                        int index = 0;                      
                        // Rows before the first row starting with M, or all rows when there is
                        // none, form a sequence that runs at once.
                        while (index < rows.Length && !rows[index].ToUpper().StartsWith("M"))
                        {
                            string row = rows[index];
                            string[] cmd = Regex.Split(row, " ");
                            cmd[0] = cmd[0].ToUpper();

                            if (cmd.Length >= 2)
                            {
                                if ((cmd[0] == "F" || cmd[0] == "FIXED") && isTimedRow(cmd))   // tempo 
                                {
                                    // A FIXED time counts from midnight today. With "F 8 30 0 lamp
                                    // ON" parsed at 09:00, the entry is 08:30 today, already
                                    // behind the last tick, so it is never sent.
                                    DateTime dt = new DateTime(DateTime.Today.Ticks);
                                    int h = (System.Convert.ToInt16(cmd[1]));
                                    int m = (System.Convert.ToInt16(cmd[2]));
                                    int s = (System.Convert.ToInt16(cmd[3]));
                                    dt = dt.AddHours(h);
                                    dt = dt.AddMinutes(m);
                                    dt = dt.AddSeconds(s);
                                    sequenceItem si = new sequenceItem();
                                    si.timeValue = dt;
                                    si.dest = cmd[4];
                                    si.msg = cmd[5];
                                    st.items.Add(si);



                                }
                                if ((cmd[0] == "O" || cmd[0] == "OFFSET") && isTimedRow(cmd))   // tempo 
                                {
                                    DateTime dt;
                                    // An OFFSET time counts from the previous entry, or from the
                                    // current time when it is the first entry. After "F 12 0 0",
                                    // the row "O 0 1 30" gives 12:01:30.
                                    if (st.items.Count == 0)
                                        dt = DateTime.Now;
                                    else
                                        dt = st.items[st.items.Count - 1].timeValue;
                                    int h = (System.Convert.ToInt16(cmd[1]));
                                    int m = (System.Convert.ToInt16(cmd[2]));
                                    int s = (System.Convert.ToInt16(cmd[3]));
                                    dt = dt.AddHours(h);
                                    dt = dt.AddMinutes(m);
                                    dt = dt.AddSeconds(s);
                                    sequenceItem si = new sequenceItem();
                                    si.timeValue = dt;
                                    si.dest = cmd[4];
                                    si.msg = cmd[5];
                                    st.items.Add(si);



                                }
                            }

                            index++;
                        }

                        // From the first M row onward nothing is parsed into items here; the rows
                        // are only stored as text for newMessage.
                        while (index < rows.Length)
                        {
                            string row = rows[index];
                            string[] cmd = Regex.Split(row, " ");
                            cmd[0] = cmd[0].ToUpper();
                            
                            if (cmd[0] == "M" || cmd[0] == "MESSAGE")
                            {
                                // Closes the sequence being built before opening the next one. The
                                // first close stores the immediate sequence, even when it has no
                                // items.
                                sequences.Add(st);
                                st = new sequenceOfTime();
                                st.message = cmd[1];
                                st.started = false;

                            }

                            // Each macro begins with its own M row, which newMessage reads as
                            // rows[0]; the trailing carriage return leaves an empty last row that
                            // the parser skips.
                            st.macro += row + "\r";

                            index++;
                            
                        }

                        sequences.Add(st);
                        
                    }
                    Console.WriteLine(newInfo);
                }
                catch (Exception ex)
                {
                    // On malformed XML or rows, the message is written to the console and
                    // sequences keeps whatever was built before the failure.
                    Console.Write(ex.Message);
                }
            }

            return "";
        }

        public override int stop()
        {
            // Only the timer stops; the sequences and lastTick stay as they are, so start resumes
            // them.
            everySecond.Stop();
            return 0;
        }

        public override void newMessage(string s, Connector con, long msDelay = 0)
        {
            if (s == "RESTART")
            {
                // Rebuilds every sequence from the stored info. This drops running items, restarts
                // the immediate sequence with fresh OFFSET times and leaves every M sequence
                // waiting.
                updateInfo(this.lastInfoReceived);
            }
            if (s == "STOPALL")
            {
                // Stopped sequences are skipped by OnTimedEvent, and clearing their items also
                // drops any entries still pending.
                foreach (sequenceOfTime st in sequences)
                {
                    st.started = false;
                    st.items.Clear();
                }
            }
            // Every message, RESTART and STOPALL included, is also matched against the sequence
            // names.
            foreach (sequenceOfTime st in sequences)
            {
                if (st.message == s)
                {
                    // The mode from the previous trigger decides this. An IGNORE sequence stays
                    // started until STOPALL or a RESTART re-parse, so triggers in between do
                    // nothing. A RESTART sequence rebuilds its items from the current time.
                    if ( (st.started == false) || (st.mode == "RESTART"))
                    {
                        st.started = true;
                        string[] rows = Regex.Split(st.macro, "\r");
                        string[] cmds = Regex.Split(rows[0], " ");
                        // An M row with only two fields leaves the mode unchanged; any third field
                        // other than IGNORE selects RESTART, so "M go X" restarts.
                        if (cmds.Length > 2)
                        {
                            st.mode = "RESTART";
                            if (cmds[2] == "RESTART")
                                st.mode = "RESTART";
                            if (cmds[2] == "IGNORE")
                                st.mode = "IGNORE";
                        }

                        bool canRepeat = false;
                        // Starts at 1 to skip the M row.
                        int index = 1;
                        st.items.Clear();
                        while (index < rows.Length)
                        {
                            string row = rows[index];
                            string[] cmd = Regex.Split(row, " ");
                            cmd[0] = cmd[0].ToUpper();

                            if (cmd.Length >= 2)
                            {
                                if ((cmd[0] == "F" || cmd[0] == "FIXED") && isTimedRow(cmd))   
                                {
                                    DateTime dt = new DateTime(DateTime.Today.Ticks);
                                    int h = (System.Convert.ToInt16(cmd[1]));
                                    int m = (System.Convert.ToInt16(cmd[2]));
                                    int sec = (System.Convert.ToInt16(cmd[3]));
                                    dt = dt.AddHours(h);
                                    dt = dt.AddMinutes(m);
                                    dt = dt.AddSeconds(sec);
                                    sequenceItem si = new sequenceItem();
                                    si.timeValue = dt;
                                    si.dest = cmd[4];
                                    si.msg = cmd[5];
                                    st.items.Add(si);


                                }
                                if ((cmd[0] == "O" || cmd[0] == "OFFSET") && isTimedRow(cmd))   
                                {
                                    DateTime dt;
                                    if (st.items.Count == 0)
                                        dt = DateTime.Now;
                                    else
                                        dt = st.items[st.items.Count - 1].timeValue;
                                    int h = (System.Convert.ToInt16(cmd[1]));
                                    int m = (System.Convert.ToInt16(cmd[2]));
                                    int sec = (System.Convert.ToInt16(cmd[3]));
                                    dt = dt.AddHours(h);
                                    dt = dt.AddMinutes(m);
                                    dt = dt.AddSeconds(sec);
                                    sequenceItem si = new sequenceItem();
                                    si.timeValue = dt;
                                    si.dest = cmd[4];
                                    si.msg = cmd[5];
                                    st.items.Add(si);



                                }


                                // A repeat count is read only when the R row comes straight after
                                // the M row.
                                if (canRepeat == false)
                                {


                                    if (index == 1)
                                    {
                                        if (cmd[0] == "R" || cmd[0] == "REPEAT")
                                        {
                                            st.repeat = 0;
                                            int runs = 0;
                                            Int32.TryParse(cmd[1], out runs);
                                            // "R 3" stores 2, the number of extra passes; a count
                                            // that will not parse gives -1, and then nothing
                                            // repeats.
                                            st.repeat = runs - 1;
                                            canRepeat = true;
                                        }
                                    
                                    }
                                }
                            }

                            index++;
                            // Jumps back to the row after the R row, and OFFSET rows chain on from
                            // the last entry. With "M go", "R 3" and "O 0 0 5 lamp ON" triggered
                            // at 10:00:00, the entries are 10:00:05, 10:00:10 and 10:00:15.
                            if (index == rows.Length)
                            {
                                if (st.repeat > 0)
                                {
                                    st.repeat--;
                                    index = 2;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
