/*
 * Defines message payloads exchanged between components: a Message has a numeric type, a value,
 * and source and destination components. Measure extends Message with a MeasureItem holding a
 * type, unit string and integer value.
 */
using System;

namespace ILogicPlugin
{
    public class Message
    {
        //messages for command set as parameter

        //0 STRING 
        //1 VALUE
        //2 MEASURE
        public int type;

        public object value;
        public Component source;
        public Component destination;
        
        public Message()
        {
            value = "";
        }


        public virtual object getValue()
        {
            return value;
        }
        public virtual void setValue(object newVal)
        {
            // The cast makes any non-string value throw InvalidCastException; Measure overrides
            // this method so that setting a value does nothing.
            value = (string)newVal;
        }

        public virtual string toXML()
        {
            return "";
        }
    }

    public class Measure : Message
    {
        public MeasureItem item;

        public Measure()
        {
        }

        public override void setValue(object newVal)
        {
        }
    }

    public class MeasureItem
    {
        public int type;
        public String unity;
        public int value;
        public MeasureItem()
        {

        }
    }

    internal enum messageType
    {
        String = 0,
        Value = 1,
        Measure = 2
    }

}
