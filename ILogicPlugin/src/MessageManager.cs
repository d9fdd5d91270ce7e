/*
 * Queues bus value changes and delivers them to components on a single background thread.
 * busChangeEvent and the following "Changed" notification therefore run in queue order, off the
 * caller's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ILogicPlugin.Objects.Messages
{
    //coda dei cambiamenti arrivati dal bus: un thread li consegna ai componenti
    public static class MessageManager
    {
        static readonly BlockingCollection<Tuple<Component, object>> queue = new BlockingCollection<Tuple<Component, object>>();

        static MessageManager()
        {
            // A background thread does not keep the process alive. An exception is printed and the
            // loop continues with the next item.
            new Thread(() =>
            {
                foreach (var m in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        m.Item1.busChangeEvent(m.Item2);
                        m.Item1.sendChange("Changed");
                    }
                    catch (Exception ex) { Console.WriteLine("MessageManager: " + ex.Message); }
                }
            }) { IsBackground = true }.Start();
        }

        public static void add(Component source, Component comp, object value)
        {
            // The queue is unbounded, so adding never waits for the consumer.
            queue.Add(Tuple.Create(comp, value));
        }
    }
}
