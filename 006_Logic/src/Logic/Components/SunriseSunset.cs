using System;
using System.Xml;
using System.Net;

using System.Timers;

namespace Logic.Components
{
    class SunriseSunset : ILogicPlugin.Component
    {
        System.Timers.Timer aTimer = new System.Timers.Timer();
        public String longitude = "";
        public String lat = "";

        public override string execute(string info = null)
        {
            using (var client = new WebClient())
            {
                var htmlCode = client.DownloadString("http://www.earthtools.org/sun/40.71417/11.00639/" + DateTime.Now.Day.ToString() + "/" + DateTime.Now.Month.ToString() + "/+1/0");

                XmlDocument sunriseSunset = new XmlDocument();
                sunriseSunset.XmlResolver = null;
                sunriseSunset.LoadXml(htmlCode);
                XmlNodeList sunriseSted = sunriseSunset.SelectNodes("sun/morning/sunrise");
                String sunrise = "";
                foreach (XmlNode s in sunriseSted)
                {
                    sunrise = s.InnerText;
                }
                XmlNodeList sunsetSted = sunriseSunset.SelectNodes("sun/evening/sunset");
                String sunset = "";
                foreach (XmlNode s in sunsetSted)
                {
                    sunset = s.InnerText;
                }
                DateTime dt1 = Convert.ToDateTime(sunrise);
                DateTime dt2 = Convert.ToDateTime(sunset);
                DateTime now = System.DateTime.Now;
                bool light = false;
                if (now > dt1 & now < dt2)
                {
                    light = true;
                }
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
