/*
 * Stand-in for the host application's SDK: the server-side (Service) actions a connector can
 * provide, and their results.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Service.Actions.Browse;
using PriraTor.Connectors.Sdk.Service.Actions.Download;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Sdk.Service.Actions
{
    public enum NodePropertyTypes
    {
        String
    }

    public class NodeProperty
    {
        public NodeProperty(string id, string name, NodePropertyTypes type)
        {
            Id = id;
            Name = name;
            Type = type;
        }

        public string Id { get; }
        public string Name { get; }
        public NodePropertyTypes Type { get; }
    }

    public interface IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings action_settings);
    }

    public interface IBrowse : IActionProvider
    {
        Task<GetNodeResult> GetNodeAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings browse_settings, string node_id, CancellationToken cancellation_token);
        Task<GetChildrenResult> GetChildrenAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings browse_settings, string node_id, CancellationToken cancellation_token);
    }

    public interface IDownload : IActionProvider
    {
        Task<GetContentStreamResult> GetContentStreamAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings download_settings, string node_id, CancellationToken cancellation_token);
    }

    public interface IUpload : IActionProvider
    {
        Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, Upload.IFieldSetDefinition upload_field_set, CancellationToken cancellation_token);
        Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, Upload.IFieldSet current_field_set, Upload.ICustomFields custom_fields, CancellationToken cancellation_token);
        Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, Upload.IFieldSet upload_field_set, string document_path, string index_file_path, Core.IDocumentReferenceCollection document_references, CancellationToken cancellation_token);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Browse
{
    public class BrowseNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool CanSelect { get; set; }
        public bool IsContainer { get; set; }
        public bool HasChildren { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }

    public class GetNodeResult : ActionResult
    {
        public GetNodeResult(StatusCodes status, string error) : base(status, error)
        {
        }

        public GetNodeResult(StatusCodes status, IEnumerable<string> errors) : base(status, errors)
        {
        }

        public GetNodeResult(StatusCodes status, List<NodeProperty> properties, BrowseNode node) : base(status)
        {
            Properties = properties;
            Node = node;
        }

        public List<NodeProperty> Properties { get; }
        public BrowseNode Node { get; }
    }

    public class GetChildrenResult : ActionResult
    {
        public GetChildrenResult(StatusCodes status, string error) : base(status, error)
        {
        }

        public GetChildrenResult(StatusCodes status, IEnumerable<string> errors) : base(status, errors)
        {
        }

        public GetChildrenResult(StatusCodes status, List<NodeProperty> properties, List<BrowseNode> nodes) : base(status)
        {
            Properties = properties;
            Nodes = nodes;
        }

        public List<NodeProperty> Properties { get; }
        public List<BrowseNode> Nodes { get; }
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Download
{
    public class GetContentStreamResult : ActionResult
    {
        public GetContentStreamResult()
        {
        }

        public GetContentStreamResult(StatusCodes status, string error) : base(status, error)
        {
        }

        public GetContentStreamResult(StatusCodes status, IEnumerable<string> errors) : base(status, errors)
        {
        }

        public string FileName { get; set; }
        public long ContentLength { get; set; }
        public Stream ContentStream { get; set; }
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Upload
{
    public interface IField
    {
        string Value { get; }
    }

    public interface IFieldSet
    {
        IReadOnlyDictionary<string, IField> Fields { get; }
    }

    public interface IFieldSetDefinition
    {
        string[] AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }

        void AddField(string name, string default_value, bool is_static, string[] field_types, string field_type);
    }

    public interface ICustomFields
    {
    }
}
