/*
 * Looks up plugins in the static PlugINs sequence, marked with ImportMany for composition; each
 * entry is cast to PlugIn and matched by exact name or by UID ignoring case, and null is returned
 * when none matches.
 */
using System;
using ILogicPlugin;
using System.Collections.Generic;
using System.ComponentModel.Composition;


namespace Logic
{
    class PluginRepository
    {
        [ImportMany(typeof(ILogicPlugin.ILogicPlugin))]
        public static IEnumerable<ILogicPlugin.ILogicPlugin> PlugINs { get; set; }

        public static PlugIn getFromName(String s)
        {
            foreach (ILogicPlugin.ILogicPlugin f in PlugINs)
            {
                var pl = (PlugIn)f;
                if (pl.name == s)
                {
                    return pl;
                }
            }
            return null;
        }


        /// <summary>
        /// updateLogic uses this to create components from the PLUGINUID attribute.
        /// </summary>
        public static PlugIn getFromUID(String s)
        {
            foreach (ILogicPlugin.ILogicPlugin f in PlugINs)
            {
                var pl = (PlugIn)f;
                if (pl.UID.ToUpper() == s.ToUpper())
                {
                    return pl;
                }
            }
            return null;
        }
    }
}
