// Stand-in for System.Diagnostics.Eventing.Reader, which Mono lacks: only what Check() uses.
// The log "Security" is the file Security.xml in the folder named by EVENTLOG_DIR (the current
// folder when unset), one Windows event XML per line, oldest first. No file is an empty log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path; Query = query;
        }

        public string Path { get; }
        public string Query { get; }
        public bool ReverseDirection { get; set; }
    }

    public class EventRecord : IDisposable
    {
        readonly string xml;

        public EventRecord(string xml)
        {
            this.xml = xml;
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Id = int.Parse(doc.GetElementsByTagName("EventID")[0].InnerText);
            var time = doc.GetElementsByTagName("TimeCreated")[0].Attributes["SystemTime"];
            if (time != null) TimeCreated = DateTime.Parse(time.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToLocalTime();
        }

        public int Id { get; }
        public DateTime? TimeCreated { get; }
        public string ToXml() { return xml; }
        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        readonly Queue<EventRecord> events;

        public EventLogReader(EventLogQuery q)
        {
            string file = System.IO.Path.Combine(Environment.GetEnvironmentVariable("EVENTLOG_DIR") ?? ".", q.Path + ".xml");
            var all = File.Exists(file)
                ? File.ReadAllLines(file).Where(l => l.Trim() != "").Select(l => new EventRecord(l)).ToList()
                : new List<EventRecord>();
            // The query's terms: EventID=N and timediff(@SystemTime) <= MS, both optional.
            Match id = Regex.Match(q.Query, @"EventID=(\d+)");
            Match age = Regex.Match(q.Query, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
            var fit = all.Where(e => (!id.Success || e.Id == int.Parse(id.Groups[1].Value)) &&
                (!age.Success || (e.TimeCreated.HasValue && (DateTime.Now - e.TimeCreated.Value).TotalMilliseconds <= long.Parse(age.Groups[1].Value))));
            events = new Queue<EventRecord>(q.ReverseDirection ? fit.Reverse() : fit);
        }

        public EventRecord ReadEvent() { return events.Count > 0 ? events.Dequeue() : null; }
        public void Dispose() { }
    }
}
