using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Lordalix.Xml
{
    /// <summary>
    /// One channel's value in the sensor's result.
    /// </summary>
    public class Result
    {
        public Result(int channel, long value)
        {
            Channel = channel;
            Value = value;
        }

        public int Channel { get; }
        public long Value { get; }
        public bool Warning { get; set; }
    }

    /// <summary>
    /// The run's result as the monitoring server reads it: the channels and a text, or an error
    /// with its message.
    /// </summary>
    public class Prtg
    {
        public Prtg(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
        public bool Error { get; set; }
        public List<Result> Results { get; } = new List<Result>();

        /// <summary>
        /// Writes the XML document to the writer, or to standard output when it is null. An error
        /// leaves the channels out, so the server shows the message alone.
        /// </summary>
        public void Print(TextWriter writer)
        {
            var document = new XElement("prtg");
            if (Error)
            {
                document.Add(new XElement("error", 1));
            }
            else
            {
                foreach (var result in Results)
                {
                    document.Add(new XElement("result",
                        new XElement("channel", result.Channel),
                        new XElement("value", result.Value),
                        result.Warning ? new XElement("warning", 1) : null));
                }
            }

            document.Add(new XElement("text", Text));
            (writer ?? Console.Out).WriteLine(document);
        }
    }
}
