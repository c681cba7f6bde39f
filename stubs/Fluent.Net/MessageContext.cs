// Replacement for the Fluent.Net library, which no registry serves: the part of it that the plug-in
// needs. It parses FTL messages written on one line as `id = text`, with `{ $var }` placeables and
// `#` comments, and formats them with the arguments given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Fluent.Net
{
    public class MessageContextOptions
    {
        // Wraps each placeable in Unicode isolation marks (FSI ... PDI).
        public bool UseIsolating { get; set; } = true;
    }

    public class ParseException : Exception
    {
        public ParseException(string message) : base(message)
        {
        }
    }

    public class Message
    {
        // Text parts at even positions, variable names at odd positions.
        internal Message(List<string> parts)
        {
            Parts = parts;
        }

        internal List<string> Parts { get; }
    }

    public class MessageContext
    {
        static readonly Regex MessageLine = new Regex(@"^([A-Za-z][A-Za-z0-9_-]*)\s*=\s*(.*)$");
        static readonly Regex Placeable = new Regex(@"\{\s*\$([A-Za-z][A-Za-z0-9_-]*)\s*\}");

        readonly Dictionary<string, Message> messages = new Dictionary<string, Message>();
        readonly string locale;
        readonly MessageContextOptions options;

        public MessageContext(string locale, MessageContextOptions options)
        {
            this.locale = locale;
            this.options = options ?? new MessageContextOptions();
        }

        public IList<ParseException> AddMessages(TextReader reader)
        {
            var errors = new List<ParseException>();
            string line;
            for (int number = 1; (line = reader.ReadLine()) != null; number++)
            {
                line = line.TrimEnd();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                // Only one-line `id = text` messages with `{ $var }` placeables are read here,
                // unlike Fluent.Net, which also parses terms, attributes, select expressions,
                // message references and multiline values; any of those makes its line a
                // ParseException in this stub.
                var match = MessageLine.Match(line);
                var parts = match.Success ? ParsePattern(match.Groups[2].Value) : null;
                if (parts == null)
                    errors.Add(new ParseException($"{locale}: line {number} can't be parsed: {line}"));
                else
                    messages[match.Groups[1].Value] = new Message(parts);
            }
            return errors;
        }

        static List<string> ParsePattern(string text)
        {
            var parts = new List<string>();
            int at = 0;
            foreach (Match placeable in Placeable.Matches(text))
            {
                parts.Add(text.Substring(at, placeable.Index - at));
                parts.Add(placeable.Groups[1].Value);
                at = placeable.Index + placeable.Length;
            }
            parts.Add(text.Substring(at));
            // A brace left outside a placeable is a syntax error.
            for (int i = 0; i < parts.Count; i += 2)
                if (parts[i].IndexOfAny(new[] { '{', '}' }) >= 0)
                    return null;
            return parts;
        }

        public Message GetMessage(string id)
        {
            return messages.TryGetValue(id, out var message) ? message : null;
        }

        public string Format(Message message, IDictionary<string, object> args)
        {
            var result = new StringBuilder();
            for (int i = 0; i < message.Parts.Count; i++)
            {
                if (i % 2 == 0)
                {
                    result.Append(message.Parts[i]);
                    continue;
                }
                object value = null;
                string text = args != null && args.TryGetValue(message.Parts[i], out value)
                    ? Convert.ToString(value) : "{$" + message.Parts[i] + "}";
                result.Append(options.UseIsolating ? "\u2068" + text + "\u2069" : text);
            }
            return result.ToString();
        }
    }
}
