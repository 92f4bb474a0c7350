using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// A class that stores a log type as an enum value and as a string. A list of these values can be used to populate a combo box.
    /// </summary>
    public class LoggingOption : EnumValueSelection<LogType>
    {
        /// <summary>
        /// A Tool tip that describes this logging option.
        /// </summary>
        public string ToolTip => Value.GetLocalizedDisplayString(true, DisplayStringType.Tooltip);

        /// <summary>
        /// The log level.
        /// </summary>
        public EnumValueSelection<LogLevel> Level { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">The type of log that this represents.</param>
        public LoggingOption(LogType type) : base(type)
        {
        }
    }
}
