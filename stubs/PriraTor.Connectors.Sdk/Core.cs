/*
 * Stand-in for the host application's SDK: the pieces that the Client and the Service SDK share.
 */
using System;

namespace PriraTor.Connectors.Sdk.Core
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 8,
        Verbose = 16,
        Debug = 32,
        Trace = 64
    }

    [Flags]
    public enum DocumentReferenceTypes
    {
        None = 0,
        IsInitialPath = 1
    }

    public interface ILogger
    {
        void LogDebugMessage(LogLevel log_level, string message, params object[] args);

        void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);
    }

    /// <summary>
    /// What the Client's and the Service's ActionDescriptor share: the action's id and name.
    /// </summary>
    public abstract class ActionDescriptorBaseAttribute : Attribute
    {
        protected ActionDescriptorBaseAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
    }

    public interface IContextBase : ILogger
    {
    }

    public interface IDocumentReferenceCollection
    {
        void Add(string id, string name, string value, string display_value, string path, DocumentReferenceTypes reference_type);
    }
}

namespace PriraTor.Connectors.Sdk.Extensions
{
    using System.Collections.Generic;
    using System.Linq;

    public static class EnumerableExtensions
    {
        /// <summary>
        /// The items that are not null; nothing for a null sequence.
        /// </summary>
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> items) where T : class
        {
            return (items ?? Enumerable.Empty<T>()).Where(x => x != null);
        }
    }
}
