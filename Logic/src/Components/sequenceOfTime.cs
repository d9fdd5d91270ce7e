/*
 * Data holders only: sequenceItem pairs a time with destination and message text, and
 * sequenceOfTime groups items with macro, mode (initially RESTART), started flag and repeat count.
 */
using System;
using System.Collections.Generic;

namespace Logic.Components
{
    public class sequenceItem
    {
        public DateTime timeValue;
        public string dest;
        public string msg;
        public sequenceItem() { }
    }
    public class sequenceOfTime
    {
        public string macro;
        public string mode = "RESTART";
        public bool started = false;
        public string message="";
        public int repeat = 0;
        public List<sequenceItem> items = new List<sequenceItem>();
        public sequenceOfTime() { }
    }
}
