/*
 * Polls a web sun-times service every five seconds and drives one bool output that is true between
 * today's sunrise and sunset. init attaches the timer handler and registers the output. Each timer
 * tick calls execute, which builds the request from the configured coordinates, today's date, the
 * local UTC offset and the daylight flag. It then reads the sunrise and sunset times from the XML
 * reply and writes the output only when the new value differs from the current one. start and stop
 * resume and pause the timer.
 */
using System;
using System.Xml;
using System.Net;

using System.Timers;

namespace Logic.Components
{
    class SunriseSunset : ILogicPlugin.Component
    {
        /// <summary>
        /// Once started, it raises Elapsed on a thread-pool thread every Interval milliseconds;
        /// init attaches the handler.
        /// </summary>
        System.Timers.Timer aTimer = new System.Timers.Timer();
        public String longitude = "11.00639";
        public String lat = "40.71417";

        public override string execute(string info = null)
        {
            using (var client = new WebClient())
            {
                // The times come in this server's time zone, as they are compared with its clock.
                TimeZoneInfo zone = TimeZoneInfo.Local;
                // Offset in hours with an explicit sign. One hour ahead gives "+1", five and a
                // half hours behind gives "-5.5", and zero gives "+0".
                String timeZone = zone.BaseUtcOffset.TotalHours.ToString("+0.##;-0.##", System.Globalization.CultureInfo.InvariantCulture);
                String dst = zone.IsDaylightSavingTime(DateTime.Now) ? "1" : "0";
                var htmlCode = client.DownloadString("http://www.earthtools.org/sun/" + lat + "/" + longitude + "/" + DateTime.Now.Day.ToString() + "/" + DateTime.Now.Month.ToString() + "/" + timeZone + "/" + dst);

                XmlDocument sunriseSunset = new XmlDocument();
                // With no resolver, DTD and external references in the reply are not fetched.
                sunriseSunset.XmlResolver = null;
                sunriseSunset.LoadXml(htmlCode);
                XmlNodeList sunriseNodes = sunriseSunset.SelectNodes("sun/morning/sunrise");
                String sunrise = "";
                // If several nodes match, the last one wins; if none match, the value stays the
                // empty string.
                foreach (XmlNode s in sunriseNodes)
                {
                    sunrise = s.InnerText;
                }
                XmlNodeList sunsetNodes = sunriseSunset.SelectNodes("sun/evening/sunset");
                String sunset = "";
                foreach (XmlNode s in sunsetNodes)
                {
                    sunset = s.InnerText;
                }
                // Text that holds only a time parses onto today's date, so the test below compares
                // against today's instants.
                DateTime sunriseTime = Convert.ToDateTime(sunrise);
                DateTime sunsetTime = Convert.ToDateTime(sunset);
                DateTime now = System.DateTime.Now;
                bool light = false;
                // The bounds are strict, so the exact sunrise or sunset instant counts as dark.
                if (now > sunriseTime & now < sunsetTime)
                {
                    light = true;
                }
                // The output is written only on a change, so ticks that give the same result leave
                // it untouched.
                if(light!=(bool)outputs[0].getValue())
                    outputs[0].setValue(light);
                Console.WriteLine("Light :" + light);
            }
            return "";
        }

        public override int init(ILogicPlugin.PlugIn p)
        {
            aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            aTimer.Interval = 5000;
            aTimer.Start();
            aTimer.Enabled = true;

            addOutput("0", "0", "bool", "", "OUT1");
            return base.init(p);
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            execute();
        }
        override public void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
        }
        override public int start()
        {
            Console.WriteLine("SunriseSunset Start");
            aTimer.Start();
            return 0;
        }
        override public int stop()
        {
            aTimer.Stop();
            return 0;
        }
    }
}
