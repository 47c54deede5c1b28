using System.Collections.Generic;
using MovieMaker.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MovieMaker.Communication
{
    /// <summary>
    /// One request to the engine: its flags and its commands, sent as one JSON line.
    /// </summary>
    public class CommandModel
    {
        public bool IsPlayControl { get; set; }
        public bool IsBatchUpdate { get; set; }
        public bool IsTimeControl { get; set; }

        /// <summary>
        /// Whether the command is handed to the usage data's command collection.
        /// </summary>
        public bool RecodeCommand { get; set; } = true;

        public List<CommandItem> Commands { get; } = new List<CommandItem>();

        public void Add(MovieCommand command, object content)
        {
            Commands.Add(new CommandItem { Command = command, Content = content });
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        public class CommandItem
        {
            [JsonConverter(typeof(StringEnumConverter))]
            public MovieCommand Command { get; set; }

            public object Content { get; set; }
        }
    }
}
