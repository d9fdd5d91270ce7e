using System;
using ILogicPlugin;

namespace Logic.Components.EVE
{
    //the "EVE Base" component: owns the connection to the EVE bus
    public class EVEBase : ComponentBase
    {
        public eve.syvelinEdenTcpClientEve oEve;
        public int parameterID = -1;
        public bool sendToEditor;
        public event EventHandler EVEReady;

        public virtual int parameterChanged(eve.syvelinEdenFrame frame)
        {
            return 0;
        }

        public void debug(string s, Component c)
        {
        }
    }
}
